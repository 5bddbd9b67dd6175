/*
 * Holds wheel alignment and tracker check results and turns them into pass flags and arrow image
 * paths for display. WheelAlignmentResults takes offsets and rotations and compares them with
 * tolerances read from MainViewModel.Current.App in its constructor. It later fills its shim and
 * twister image paths through CalculateShimThickness and CalculateTwisters. StoreStaticShims and
 * NormalizeShimThickness then derive StaticShims from the numeric values in Shims. The verify
 * result classes apply similar tolerance checks in their constructors, and only DataMember
 * properties take part in data contract serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using EZMetrology.MVVM;
using PellaRen.Common.ViewModels;

namespace PellaRen.Common.Models
{
    /// <summary>
    /// Rotations arrive in radians and are kept both raw and in degrees. The Def flags are fixed at
    /// construction and are not recomputed if the app tolerances change later.
    /// </summary>
    [DataContract(Namespace = "")]
    public class WheelAlignmentResults : BindableBase
    {

        /// <summary>
        /// The four error values stay 0 unless the constructor gets a nonzero xe. They are then
        /// stored as given, not derived from X, Z, Rx or Rz.
        /// </summary>
        [DataMember()]
        public double XError { get; private set; }

        [DataMember()]
        public double ZError { get; private set; }

        [DataMember()]

        public double RzError { get; private set; }

        [DataMember()]
        public double RxError { get; private set; }

        [DataMember()]
        public double X { get; private set; }

        [DataMember()]
        public double Z { get; private set; }

        [DataMember()]
        public double Rz { get; private set; }

        [DataMember()]
        public double Rx { get; private set; }
        /// <summary>
        /// Degrees are radians * 180 / π, so Rx = 0.01 gives about 0.573.
        /// </summary>
        [DataMember()]
        public double RzDegree { get; private set; }

        [DataMember()]
        public double RxDegree { get; private set; }
        [DataMember()]
        public double RzErrorDegree { get; private set; }

        [DataMember()]
        public double RxErrorDegree { get; private set; }
        [DataMember()]
        public double Diameter { get; private set; }
        /// <summary>
        /// Each Def flag is true when its value lies within tolerance: X and Z against OriginTol,
        /// RxDegree and RzDegree against ImbalanceTol. A value exactly equal to the tolerance still
        /// counts as true.
        /// </summary>
        [DataMember()]
        public bool XDef { get; private set; }
        [DataMember()]
        public bool ZDef { get; private set; }
        [DataMember()]
        public bool RxDef { get; private set; }
        [DataMember()]
        public bool RzDef { get; private set; }
        /// <summary>
        /// Shims, StaticShims and Twister have no DataMember attribute, so the data contract
        /// serializer does not write them. A deserialized instance has them null until
        /// CalculateShimThickness or CalculateTwisters assigns them.
        /// </summary>
        public ShimValues Shims { get; private set; }

        public ShimValues StaticShims { get; private set; }
        public TwisterValues Twister { get; private set; }

        /// <summary>
        /// Plain public label strings, not serialized as data members.
        /// </summary>
        public string ShimTopBlock = "Shim Top";

        public string ShimLeftBlock = "Shim Left";

        public string ShimRightBlock = "Shim Right";

        /// <summary>
        /// Leaves Shims, StaticShims and Twister null. CalculateShimThickness must run before
        /// StoreStaticShims or NormalizeShimThickness, because both read Shims without a null
        /// check. boltPattern is stored as Diameter, which CalculateShimThickness halves into the
        /// bolt circle radius.
        /// </summary>
        public WheelAlignmentResults(double x, double z, double rx, double rz, double xe, double ze, double rxe, double rze, double boltPattern)
        {
            this.X = x;
            this.Z = z;
            this.Rx = rx;
            this.Rz = rz;

            // xe alone gates all four errors. A zero xe with a nonzero ze, rxe or rze leaves every
            // error at 0.
            if (xe != 0)
            {
                this.XError = xe;
                this.ZError = ze;
                this.RxError = rxe;
                this.RzError = rze;
                this.RxErrorDegree = RxError * 180 / Math.PI;
                this.RzErrorDegree = RzError * 180 / Math.PI;
            }
            this.RxDegree = Rx * 180 / Math.PI;
            this.RzDegree = Rz * 180 / Math.PI;
            this.Diameter = boltPattern;

            // The tolerance is read through the static MainViewModel.Current, so that view model
            // and its App must exist before any result is built.
            if (Math.Abs(X) > MainViewModel.Current.App.OriginTol)
            {
                this.XDef = false;
            }
            else
            {
                this.XDef = true;
            }

            if (Math.Abs(Z) > MainViewModel.Current.App.OriginTol)
            {
                this.ZDef = false;
            }
            else
            {
                this.ZDef = true;
            }

            // Rotation flags compare degrees, not radians. If ImbalanceTol were 0.5, Rx = 0.01 rad
            // (0.573°) would set RxDef false.
            if (Math.Abs(RxDegree) > MainViewModel.Current.App.ImbalanceTol)
            {
                this.RxDef = false;
            }
            else
            {
                this.RxDef = true;
            }

            if (Math.Abs(RzDegree) > MainViewModel.Current.App.ImbalanceTol)
            {
                this.RzDef = false;
            }
            else
            {
                this.RzDef = true;
            }

        }
        /// <summary>
        /// Both shim and twister are dereferenced directly, so neither may be null. staticshim's
        /// members are read the same way.
        /// </summary>
        public WheelAlignmentResults(double x, double z, double rx, double rz, double xe, double ze, double rxe, double rze, ShimValues shim, ShimValues staticshim, TwisterValues twister, double diameter)
        {
            this.X = x;
            this.Z = z;
            this.Rx = rx;
            this.Rz = rz;
            this.RxDegree = Rx * 180 / Math.PI;
            this.RzDegree = Rz * 180 / Math.PI;

            if (xe != 0)
            {
                this.XError = xe;
                this.ZError = ze;
                this.RxError = rxe;
                this.RzError = rze;
                this.RxErrorDegree = RxError * 180 / Math.PI;
                this.RzErrorDegree = RzError * 180 / Math.PI;
            }
            // The new Shims is built from the three image strings of shim, while StaticShims below
            // is built from the numeric values of staticshim.
            this.Shims = new ShimValues(shim.ShimTop, shim.ShimLeft, shim.ShimRight); //Pass Existing Shims Through
            this.Twister = new TwisterValues(twister.TwisterTop, twister.TwisterLeft, twister.TwisterRight);

            this.StaticShims = new ShimValues(((staticshim.ShimTopValue)), ((staticshim.ShimLeftValue)), ((staticshim.ShimRightValue)));
            this.Diameter = diameter;

            if (Math.Abs(X) > MainViewModel.Current.App.OriginTol)
            {
                this.XDef = false;
            }
            else
            {
                this.XDef = true;
            }

            if (Math.Abs(Z) > MainViewModel.Current.App.OriginTol)
            {
                this.ZDef = false;
            }
            else
            {
                this.ZDef = true;
            }

            if (Math.Abs(RxDegree) > MainViewModel.Current.App.ImbalanceTol)
            {
                this.RxDef = false;
            }
            else
            {
                this.RxDef = true;
            }

            if (Math.Abs(RzDegree) > MainViewModel.Current.App.ImbalanceTol)
            {
                this.RzDef = false;
            }
            else
            {
                this.RzDef = true;
            }
        }
        /// <summary>
        /// Places two lug nuts on the bolt circle and turns the Rz and Rx rotations into offsets at
        /// those positions. It then maps the two offsets to arrow images. The offsets go to
        /// Shims.ShimLeftValue and ShimTopValue, ShimRightValue is set to 0, and StaticShims is
        /// reset to zeros.
        /// </summary>
        public void CalculateShimThickness(int numLugnuts, bool SetTargetShims = true, bool mirrorCalc = false)
        {
            int LugNuts = numLugnuts;
            /////////////////////////////////////////////////////////////////////
            int pins = LugNuts; //Number of Lug Nuts
            double R = Diameter / 2; //Bolt Pattern Radius
            // This uses integer arithmetic, so 5 lugs give 180*3/5 = 108. A numLugnuts of 0 throws
            // DivideByZeroException here.
            double theta = 180 * (LugNuts - 2) / LugNuts; //Angle between lug nuts
            ////////////////////////////////////////////////////////////////////
            double y1 = 0;
            double y3 = 0;
            double x1 = 0;
            double x3 = 0;
            double shimTop = 0;
            double shimLeft = 0;
            double shimRight = 0;
            // Both shim objects are replaced on every call, so values from an earlier call or from
            // the second constructor are discarded.
            this.Shims = new ShimValues("", "", "");//Initialize Results Shims
            this.StaticShims = new ShimValues(((0)), ((0)), ((0)));
            // Define which two planes to calculate the Delta from. Which plane(s) are there to spin the corners on without lifting the Hub?
            // Essentially define what rotation means for each LugNuts #.

            if (LugNuts == 3)
            {
                // Angles are measured from the +y axis (the π/2 term). Index 0 is the lug at the
                // top, and index k sits k*2π/pins further counterclockwise.
                x1 = R * Math.Cos(2 * Math.PI / pins + Math.PI / 2);
                y1 = R * Math.Sin(2 * Math.PI / pins + Math.PI / 2);
                //Calculate first LugNuts position relative to the mating hub
                x3 = R * Math.Cos(4 * Math.PI / pins + Math.PI / 2);
                y3 = R * Math.Sin(4 * Math.PI / pins + Math.PI / 2);
            }
            else if (LugNuts == 4 || LugNuts == 5) // Identify first LugNuts position
            {
                // Take 5 lugs and Diameter 100, so R is 50. Index 2 at 234° gives x1 ≈ -29.39 and
                // y1 ≈ -40.45. Index 3 at 306° gives x3 ≈ 29.39 and y3 ≈ -40.45.
                x1 = R * Math.Cos(4 * Math.PI / pins + Math.PI / 2);
                y1 = R * Math.Sin(4 * Math.PI / pins + Math.PI / 2);
                x3 = R * Math.Cos(6 * Math.PI / pins + Math.PI / 2);
                y3 = R * Math.Sin(6 * Math.PI / pins + Math.PI / 2);
            }
            else if (LugNuts == 6 || LugNuts == 7)
            {
                x1 = R * Math.Cos(4 * Math.PI / pins + Math.PI / 2);
                y1 = R * Math.Sin(4 * Math.PI / pins + Math.PI / 2);
                // The second point uses index LugNuts - 2, so 6 lugs use index 4 and 7 lugs use
                // index 5.
                x3 = R * Math.Cos((2 * (LugNuts - 2) * Math.PI) / pins + Math.PI / 2);
                y3 = R * Math.Sin((2 * (LugNuts - 2) * Math.PI) / pins + Math.PI / 2);
            }
            else if (LugNuts == 8)
            {
                x1 = R * Math.Cos(6 * Math.PI / pins + Math.PI / 2);
                y1 = R * Math.Sin(6 * Math.PI / pins + Math.PI / 2);
                x3 = R * Math.Cos(10 * Math.PI / pins + Math.PI / 2);
                y3 = R * Math.Sin(10 * Math.PI / pins + Math.PI / 2);
            }
            //Identifying the first and third LugNuts based on Theta

            shimTop = x3 - x1; //Distance between left and center lugnuts in x
            // A lug count outside 3 to 8 leaves all four coordinates at 0, so both offsets come
            // out 0 and every arrow shows centre. shimTop is reused as scratch here. It holds the
            // lever arm x3 - x1, which is 58.78 in the 5-lug example, giving shimRight = 58.78 *
            // tan(Rz).
            shimRight = shimTop * Math.Tan(Rz); //LugNuts position y due to Rx rotation on top lugnut.
            shimTop = x3;
            // shimLeft starts from x3 alone, which is 29.39 * tan(Rz) in the 5-lug example.
            shimLeft = shimTop * Math.Tan(Rz);
            // mirrorCalc only flips the sign of the Rx contribution to both offsets; the
            // arithmetic is otherwise the same.
            if (mirrorCalc)
            {
                shimTop = R - y3; //Distance from top pin to middle pin in y
                shimLeft += shimTop * Math.Tan(Rx); //Distance the top lugnut is off in y from Rx rotation. 
                shimTop = Math.Abs(y3) - Math.Abs(y1);  //Distance from top to middle lugnut in y
                shimRight += shimTop * Math.Tan(Rx); //Distance the middle pin is off in x from Rz rotation.
            }
            else
            {
                // In the 5-lug example, R - y3 = 90.45, so 90.45 * tan(-Rx) is added to shimLeft.
                // Since |y3| - |y1| = 0, shimRight keeps only its Rz part.
                shimTop = R - y3; //Distance from top pin to middle pin in y
                shimLeft += shimTop * Math.Tan(-Rx); //Distance the top lugnut is off in y from Rx rotation. 
                shimTop = Math.Abs(y3) - Math.Abs(y1);  //Distance from top to middle lugnut in y
                shimRight += shimTop * Math.Tan(-Rx); //Distance the middle pin is off in x from Rz rotation.
            }


            // The offset named shimRight is stored as ShimLeftValue, and shimLeft as ShimTopValue.
            // The images below use the same pairing: shimLeft chooses ShimTop, and shimRight
            // chooses ShimLeft.
            this.Shims.ShimLeftValue = shimRight; //Applied values in each lugnut
            this.Shims.ShimTopValue = shimLeft;
            this.Shims.ShimRightValue = 0;

            // The bands are on the absolute offset: below 0.1 gives centre, below 0.3 green, below
            // 0.5 yellow, and anything else red. A negative value gives a CW arrow and a positive
            // one CCW. For example, shimLeft = -0.35 gives a yellow CW top arrow and a grey CCW
            // ShimRight.
            if (Math.Abs(shimLeft) < 0.1)
            {
                this.Shims.ShimTop = "pack://application:,,,/resources/Arrow_Center.png";
                this.Shims.ShimRight = "pack://application:,,,/resources/Arrow_Center.png";
            }
            else if (Math.Abs(shimLeft) < 0.3)
            {
                if (shimLeft < 0)
                {
                    this.Shims.ShimTop = "pack://application:,,,/resources/Arrow_CW_Green.png";
                    this.Shims.ShimRight = "pack://application:,,,/resources/Arrow_CCW_Grey.png";
                }
                else
                {
                    this.Shims.ShimTop = "pack://application:,,,/resources/Arrow_CCW_Green.png";
                    this.Shims.ShimRight = "pack://application:,,,/resources/Arrow_Center.png";
                }
            }
            else if (Math.Abs(shimLeft) < 0.5)
            {
                if (shimLeft < 0)
                {
                    this.Shims.ShimTop = "pack://application:,,,/resources/Arrow_CW_Yellow.png";
                    this.Shims.ShimRight = "pack://application:,,,/resources/Arrow_CCW_Grey.png";
                }
                else
                {
                    this.Shims.ShimTop = "pack://application:,,,/resources/Arrow_CCW_Yellow.png";
                    this.Shims.ShimRight = "pack://application:,,,/resources/Arrow_Center.png";
                }
            }
            else
            {
                if (shimLeft < 0)
                {
                    this.Shims.ShimTop = "pack://application:,,,/resources/Arrow_CW_Red.png";
                    this.Shims.ShimRight = "pack://application:,,,/resources/Arrow_CCW_Grey.png";
                }
                else
                {
                    this.Shims.ShimTop = "pack://application:,,,/resources/Arrow_CCW_Red.png";
                    this.Shims.ShimRight = "pack://application:,,,/resources/Arrow_Center.png";
                }
            }

            // This block runs after the first, so a negative shimRight replaces the ShimRight
            // image chosen above with the grey CCW arrow. A centre-band or positive shimRight
            // leaves ShimRight as the first block set it.
            if (Math.Abs(shimRight) < 0.1)
            {
                this.Shims.ShimLeft = "pack://application:,,,/resources/Arrow_Center.png";
            }
            else if (Math.Abs(shimRight) < 0.3)
            {
                if (shimRight < 0)
                {
                    this.Shims.ShimLeft = "pack://application:,,,/resources/Arrow_CW_Green.png";
                    this.Shims.ShimRight = "pack://application:,,,/resources/Arrow_CCW_Grey.png";
                }
                else
                {
                    this.Shims.ShimLeft = "pack://application:,,,/resources/Arrow_CCW_Green.png";
                }
            }
            else if (Math.Abs(shimRight) < 0.5)
            {
                if (shimRight < 0)
                {
                    this.Shims.ShimLeft = "pack://application:,,,/resources/Arrow_CW_Yellow.png";
                    this.Shims.ShimRight = "pack://application:,,,/resources/Arrow_CCW_Grey.png";
                }
                else
                {
                    this.Shims.ShimLeft = "pack://application:,,,/resources/Arrow_CCW_Yellow.png";
                }
            }
            else
            {
                if (shimRight < 0)
                {
                    this.Shims.ShimLeft = "pack://application:,,,/resources/Arrow_CW_Red.png";
                    this.Shims.ShimRight = "pack://application:,,,/resources/Arrow_CCW_Grey.png";
                }
                else
                {
                    this.Shims.ShimLeft = "pack://application:,,,/resources/Arrow_CCW_Red.png";
                }
            }
        }

        /// <summary>
        /// Replaces Twister on every call and reads only X, Z and OriginTol. Its bands sit at half,
        /// one and two times the tolerance.
        /// </summary>
        public void CalculateTwisters()
        {
            this.Twister = new TwisterValues("", "", "");
            var tol = MainViewModel.Current.App.OriginTol; //Lateral Tolerance within Tol can Not Twist
            // TwisterTop is banded on |X|: under tol/2 gives centre, above 2·tol red, above tol
            // yellow, and green from tol/2 to tol inclusive. X > 0 gives CCW, otherwise CW. With
            // tol 1, X = -1.5 gives a yellow CW arrow.
            if (Math.Abs(X) < tol / 2)
            {
                this.Twister.TwisterTop = "pack://application:,,,/resources/Arrow_Center.png";
            }
            else if (Math.Abs(X) > 2 * tol)
            {
                if (X > 0)
                {
                    this.Twister.TwisterTop = "pack://application:,,,/resources/Arrow_CCW_Red.png";
                }
                else
                {
                    this.Twister.TwisterTop = "pack://application:,,,/resources/Arrow_CW_Red.png";
                }
            }
            else if (Math.Abs(X) > tol)
            {
                if (X > 0)
                {
                    this.Twister.TwisterTop = "pack://application:,,,/resources/Arrow_CCW_Yellow.png";
                }
                else
                {
                    this.Twister.TwisterTop = "pack://application:,,,/resources/Arrow_CW_Yellow.png";
                }
            }
            else
            {
                if (X > 0)
                {
                    this.Twister.TwisterTop = "pack://application:,,,/resources/Arrow_CCW_Green.png";
                }
                else
                {
                    this.Twister.TwisterTop = "pack://application:,,,/resources/Arrow_CW_Green.png";
                }
            }

            // Both side arrows default to centre, and at most one of them changes below. A |Z| at
            // or under tol/2 leaves both centred.
            this.Twister.TwisterRight = "pack://application:,,,/resources/Arrow_Center.png";
            this.Twister.TwisterLeft = "pack://application:,,,/resources/Arrow_Center.png";
            // The side and direction follow the signs of Z and X. Z > 0 with X > 0 turns
            // TwisterLeft CW, and Z > 0 with X ≤ 0 turns TwisterRight CCW. Z < 0 with X > 0 turns
            // TwisterRight CW, and Z < 0 with X ≤ 0 turns TwisterLeft CCW. The colour uses the
            // same red, yellow and green bands as X.
            if (Math.Abs(Z) > 2 * tol)
            {
                if (Z > 0) //We need to pull hub towards driver, positive z offset 
                {
                    if (X > 0)
                    {
                        this.Twister.TwisterLeft = "pack://application:,,,/resources/Arrow_CW_Red.png";
                    }
                    else
                    {
                        this.Twister.TwisterRight = "pack://application:,,,/resources/Arrow_CCW_Red.png";
                    }
                }
                else
                {
                    if (X > 0)
                    {
                        this.Twister.TwisterRight = "pack://application:,,,/resources/Arrow_CW_Red.png";
                    }
                    else
                    {
                        this.Twister.TwisterLeft = "pack://application:,,,/resources/Arrow_CCW_Red.png";
                    }
                }
            }
            else if (Math.Abs(Z) > tol)
            {
                if (Z > 0) //We need to pull hub towards driver, positive z offset 
                {
                    if (X > 0)
                    {
                        this.Twister.TwisterLeft = "pack://application:,,,/resources/Arrow_CW_Yellow.png";
                    }
                    else
                    {
                        this.Twister.TwisterRight = "pack://application:,,,/resources/Arrow_CCW_Yellow.png";
                    }
                }
                else
                {
                    if (X > 0)
                    {
                        this.Twister.TwisterRight = "pack://application:,,,/resources/Arrow_CW_Yellow.png";
                    }
                    else
                    {
                        this.Twister.TwisterLeft = "pack://application:,,,/resources/Arrow_CCW_Yellow.png";
                    }
                }
            }
            else if (Math.Abs(Z) > tol / 2)
            {
                if (Z > 0) //We need to pull hub towards driver, positive z offset 
                {
                    if (X > 0)
                    {
                        this.Twister.TwisterLeft = "pack://application:,,,/resources/Arrow_CW_Green.png";
                    }
                    else
                    {
                        this.Twister.TwisterRight = "pack://application:,,,/resources/Arrow_CCW_Green.png";
                    }
                }
                else
                {
                    if (X > 0)
                    {
                        this.Twister.TwisterRight = "pack://application:,,,/resources/Arrow_CW_Green.png";
                    }
                    else
                    {
                        this.Twister.TwisterLeft = "pack://application:,,,/resources/Arrow_CCW_Green.png";
                    }
                }
            }

        }

        /// <summary>
        /// Copies the three numeric shim values into a new StaticShims. Shims must already be set,
        /// either by CalculateShimThickness or by the second constructor.
        /// </summary>
        public void StoreStaticShims()
        {
            this.StaticShims = new ShimValues(this.Shims.ShimTopValue, this.Shims.ShimLeftValue, this.Shims.ShimRightValue);
        }

        /// <summary>
        /// Shared by all instances; it is the floor that NormalizeShimThickness lifts the smallest
        /// shim to.
        /// </summary>
        static double MIN_SHIM_THICKNES = 1.0;
        /// <summary>
        /// Acts only when some shim, rounded to one decimal, lies strictly between 0 and 1;
        /// otherwise StaticShims is left as it was. It then shifts all three values by one common
        /// amount so the smallest becomes 1.0, which keeps their differences. For example, top 0.4,
        /// left -0.2 and right 0 give an offset of 1.2 and static shims of 1.6, 1.0 and 1.2.
        /// </summary>
        public void NormalizeShimThickness()
        {
            // Because of the rounding, 0.04 becomes 0.0 and 0.96 becomes 1.0, so neither value
            // triggers normalisation on its own.
            if (Math.Round(Shims.ShimTopValue, 1) < MIN_SHIM_THICKNES && Math.Round(Shims.ShimTopValue, 1) > 0
                || Math.Round(Shims.ShimLeftValue, 1) < MIN_SHIM_THICKNES && Math.Round(Shims.ShimLeftValue, 1) > 0
                || Math.Round(Shims.ShimRightValue, 1) < MIN_SHIM_THICKNES && Math.Round(Shims.ShimRightValue, 1) > 0)
            {
                var List = new List<Double>(){Shims.ShimTopValue, Shims.ShimLeftValue, Shims.ShimRightValue};
                var distToNormal = 0.0;
                // The offset comes from the smallest of all three values, including negatives and
                // zeros, not only from the values inside the range.
                if(List.Any(a=>a>0 && a < MIN_SHIM_THICKNES))
                  distToNormal = MIN_SHIM_THICKNES - (List.Min());
                
                // The static shims take the current values, each raised by the offset.
                StaticShims = new ShimValues(Shims.ShimTopValue, Shims.ShimLeftValue, Shims.ShimRightValue);
                
                StaticShims.ShimTopValue += distToNormal;
                StaticShims.ShimLeftValue += distToNormal;
                StaticShims.ShimRightValue += distToNormal;
            }
        }
    }

    /// <summary>
    /// Name and the three 2Sig values have setters routed through BindableBase.SetValue and can
    /// change after construction. TrackerGUID is set only in the constructor.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TrackerNoiseResults : BindableBase
    {
        string _name;
        [DataMember()]
        public String Name { get => _name; set => SetValue(ref _name, value); }

        [DataMember()]
        public Guid TrackerGUID { get; private set; }
        double _x2Sig;
        [DataMember()]
        public double X2Sig { get => _x2Sig; set => SetValue(ref _x2Sig, value); }

        double _y2Sig;
        [DataMember()]
        public double Y2Sig { get => _y2Sig; set => SetValue(ref _y2Sig, value); }

        double _z2Sig;
        [DataMember()]
        public double Z2Sig { get => _z2Sig; set => SetValue(ref _z2Sig, value); }

        /// <summary>
        /// Assigns through the public setters, so initial values take the same SetValue path as
        /// later changes.
        /// </summary>
        public TrackerNoiseResults(double x2Sig, double y2Sig, double z2Sig, String name, Guid trackerGUID)
        {
            Name = name;
            this.TrackerGUID = trackerGUID;
            this.X2Sig = x2Sig;
            this.Y2Sig = y2Sig;
            this.Z2Sig = z2Sig;
        }

    }

    /// <summary>
    /// All fields are computed once in the constructor and cannot be changed afterwards.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TrackerGroupVerifyResults
    {

        [DataMember()]
        public double ImageError { get; private set; }

        [DataMember()]
        public double CalibError { get; private set; }

        [DataMember()]
        public double DefError { get; private set; }
        [DataMember()]
        public bool PassImage { get; private set; }
        [DataMember()]
        public bool PassCal { get; private set; }
        [DataMember()]
        public bool PassDef { get; private set; }
        [DataMember()]
        public bool IsVerified { get; private set; }



        /// <summary>
        /// fiterror is stored as ImageError. Each error passes only when it is above zero and at
        /// most its tolerance (ImageTol, CalibTol or DefTol); an exact 0 fails. IsVerified is true
        /// only if all three pass. If ImageTol were 0.3, then 0.2 passes, while 0.31 and 0 both
        /// fail.
        /// </summary>
        public TrackerGroupVerifyResults(double fiterror, double caliberror, double deferror)
        {

            double imageTol = MainViewModel.Current.App.ImageTol;
            double calibTol = MainViewModel.Current.App.CalibTol;
            double defTol = MainViewModel.Current.App.DefTol;
            double originTol = MainViewModel.Current.App.OriginTol;
            double imbalanceTol = MainViewModel.Current.App.ImbalanceTol;

            this.ImageError = fiterror;
            this.CalibError = caliberror;
            this.DefError = deferror;
            this.PassImage = true;
            this.PassCal = true;
            this.PassDef = true;
            this.IsVerified = false;

            if (this.ImageError > imageTol || this.ImageError == 0)
            {
                this.PassImage = false;

            }

            if (this.CalibError > calibTol || this.CalibError == 0)
            {
                this.PassCal = false;
            }


            if (this.DefError > defTol || this.DefError == 0)
            {
                this.PassDef = false;
            }


            if (this.PassImage && this.PassCal && this.PassDef)
            {
                this.IsVerified = true;
            }
        }
    }

    /// <summary>
    /// Unlike the other result classes, its values can be overwritten after construction through
    /// the Set methods, and VerifyPositions is a publicly settable list.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ReferenceVerifyResults
    {
        [DataMember()]
        public double RefVerif_X { get; private set; }
        [DataMember()]
        public double RefVerif_Y { get; private set; }
        [DataMember()]
        public double RefVerif_Z { get; private set; }
        [DataMember()]
        public double RefVerif_RX { get; private set; }
        [DataMember()]
        public double RefVerif_RY { get; private set; }
        [DataMember()]
        public double RefVerif_RZ { get; private set; }
        [DataMember()]
        public double DefError { get; private set; }
        [DataMember()]
        public bool PassDef { get; private set; }
        [DataMember()]
        public bool IsVerified { get; private set; }
        [DataMember()]
        public List<TGVerifyPosition> VerifyPositions { get; set; }

        /// <summary>
        /// These setters replace single values without rerunning the tolerance checks, so PassDef
        /// and IsVerified stay as last set.
        /// </summary>
        public void SetDefError(double defError) => this.DefError = defError;
        public void SetPassDef(bool passDef) => this.PassDef = passDef;
        public void SetIsVerified(bool isVerified) => this.IsVerified = isVerified;
        public void SetRefVerifX(double refVerifX) => this.RefVerif_X = refVerifX;
        public void SetRefVerifY(double refVerifY) => this.RefVerif_Y = refVerifY;
        public void SetRefVerifZ(double refVerifZ) => this.RefVerif_Z = refVerifZ;
        public void SetRefVerifRX(double refVerifRX) => this.RefVerif_RX = refVerifRX;
        public void SetRefVerifRY(double refVerifRY) => this.RefVerif_RY = refVerifRY;
        public void SetRefVerifRZ(double refVerifRZ) => this.RefVerif_RZ = refVerifRZ;


        /// <summary>
        /// Translations are stored as given, and the three rotations are converted from radians to
        /// degrees. PassDef fails when DefError exceeds DefTol, or when it is exactly 0 and
        /// zeroFails is true; passing false lets a zero DefError pass. IsVerified starts true and
        /// is cleared only when RefVerif_X is exactly 0, whatever PassDef is.
        /// </summary>
        public ReferenceVerifyResults(double refverif_x, double refverif_y, double refverif_z, double refverif_Rx, double refverif_Ry, double refverif_Rz, double deferror, bool zeroFails = true)
        {
            this.VerifyPositions = new List<TGVerifyPosition>();
            double defTol = MainViewModel.Current.App.DefTol;
            this.DefError = deferror;
            this.PassDef = true;
            this.IsVerified = true;
            this.RefVerif_X = refverif_x;
            this.RefVerif_Y = refverif_y;
            this.RefVerif_Z = refverif_z;
            this.RefVerif_RX = refverif_Rx * 180 / Math.PI;
            this.RefVerif_RY = refverif_Ry * 180 / Math.PI;
            this.RefVerif_RZ = refverif_Rz * 180 / Math.PI;
            if (this.DefError > defTol || (this.DefError == 0 && zeroFails))
            {
                this.PassDef = false;
            }
            if (this.RefVerif_X == 0)
            {
                this.IsVerified = false;
            }
        }

        /// <summary>
        /// Zeroes the pose and gives VerifyPositions a new empty list. DefError and PassDef keep
        /// their values.
        /// </summary>
        public void ClearVerify()
        {
            this.IsVerified = false;
            this.RefVerif_RX = 0;
            this.RefVerif_RY = 0;
            this.RefVerif_RZ = 0;
            this.RefVerif_X = 0;
            this.RefVerif_Y = 0;
            this.RefVerif_Z = 0;
            this.VerifyPositions = new List<TGVerifyPosition>();
        }

        /// <summary>
        /// The data contract serializer does not run constructors, so a file without
        /// VerifyPositions would leave the list null. This callback restores an empty list in that
        /// case.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext streamingContext)
        {
            this.VerifyPositions = this.VerifyPositions ?? new List<TGVerifyPosition>(); // for backward serialization compatibility
        }
    }

    /// <summary>
    /// Recorded result of one tracked object of a tracker group. The samples are saved apart in a
    /// DataModel file (matched by Id) and are not part of the measurement file.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TrackerGroupResult
    {
        /// <summary>
        /// The constructor generates a new Guid, while a deserialized object keeps the saved one.
        /// </summary>
        [DataMember()]
        public Guid Id { get; private set; }

        [DataMember()]
        public string Name { get; private set; }

        [DataMember()]
        public Guid TrackerGroupId { get; set; }

        /// <summary>
        /// SampleCount and MissedSampleCount are plain settable counters, and nothing here ties
        /// them to Results.Count.
        /// </summary>
        [DataMember()]
        public int SampleCount { get; set; }

        [DataMember()]
        public int MissedSampleCount { get; set; }

        [DataMember()]
        public Point3D PositionRange { get; set; }

        [DataMember()]
        public Orientation AngularRange { get; set; }

        /// <summary>
        /// Results and LastSampleTime have no DataMember attribute, and the constructor does not
        /// run on deserialization. A loaded object therefore has Results null until other code
        /// assigns it.
        /// </summary>
        public List<Sample> Results { get; set; }

        /// <summary>
        /// Ticks of the last found or counted missed sample.
        /// </summary>
        public double LastSampleTime { get; set; }

        public TrackerGroupResult(string name)
        {
            this.Id = Guid.NewGuid();
            this.Name = name;
            this.Results = new List<Sample>();
        }
    }
}
