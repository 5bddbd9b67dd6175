/*
 * Wraps a WheelCalibVerifResult as read-only display strings with two decimals; it raises no
 * change notifications of its own.
 */
using PellaRen.Common.Models;
using EZMetrology.MVVM;

namespace PellaRen.Common.ViewModels.Wrappers
{
    public class WheelCalibVerifResultViewModel : BindableBase
    {
        public WheelCalibVerifResult WheelCalibVerifResult { get; set; }

        public string CalibrationError
        {
            get { return WheelCalibVerifResult.CalibrationError.ToString("N2"); }
        }

        public string ImageError
        {
            get { return WheelCalibVerifResult.ImageError.ToString("N2"); }
        }

        public bool IsVerified
        {
            // Passes the model's flag through unformatted.
            get { return WheelCalibVerifResult.IsVerified; }
        }

        public string VerifyPosition
        {
            get 
            {
                var x = WheelCalibVerifResult.VerifyPosition.X.ToString("N2");
                var y = WheelCalibVerifResult.VerifyPosition.Y.ToString("N2");
                var z = WheelCalibVerifResult.VerifyPosition.Z.ToString("N2");
                // Joins the three coordinates with spaces and one trailing unit, so 1.5, -2 and 10
                // give "1.50 -2.00 10.00 mm".
                return  x + " " + y + " " + z + " mm"; 
            }
        }                

        public WheelCalibVerifResultViewModel(WheelCalibVerifResult wheelCalibVerifResult)
        {
            WheelCalibVerifResult = wheelCalibVerifResult;
        }
    }
}
