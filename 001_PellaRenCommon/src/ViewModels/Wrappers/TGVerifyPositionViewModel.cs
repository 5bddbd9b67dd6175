/*
 * Wraps a TGVerifyPosition for display: the name, translation X/Y/Z taken straight from its
 * transform, and rotations Rx/Ry/Rz from intrinsic Euler angles. The degree strings convert those
 * radians to degrees with two decimals. All values are read on each access, so no change
 * notifications are raised here.
 */
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using DevExpress.Mvvm;
using SMR.CV;
using System;

namespace PellaRen.Common.ViewModels.Wrappers
{
    public class TGVerifyPositionViewModel : BindableBase
    {
        public TGVerifyPosition TGVerifyPosition { get; set; }

        public string TrackerGroupName
        {
            get { return TGVerifyPosition.TrackerGroupName; }
        }

        public string TrackedObjectName //Tracker Group/Start/Tip Name       
        {
            get
            {
                string priorityName;
                // A priority name registered for the tracker group id wins; otherwise the group's
                // own name is shown.
                if (PellaRen.Common.Models.TrackedObjectName.TryGetPriority(TGVerifyPosition.TrackerGroupId, out priorityName))
                    return priorityName;
                else
                    return TGVerifyPosition.TrackerGroupName;
            }
        }
        public double X
        {
            get { return TGVerifyPosition.Transform.Translation.X; }
        }

        public double Y
        {
            get { return TGVerifyPosition.Transform.Translation.Y; }
        }

        public double Z
        {
            get { return TGVerifyPosition.Transform.Translation.Z; }
        }

        public double Rx
        {
            get 
            {
                // The Euler angles are recomputed on each read of Rx, Ry and Rz, and RxDegrees
                // reads Rx twice.
                return TGVerifyPosition.Transform.GetEulerAngles(AngleConvention.Intrinsic).X;
            }
        }

        public double Ry
        {
            get 
            {                
                return TGVerifyPosition.Transform.GetEulerAngles(AngleConvention.Intrinsic).Y;
            }
        }

        public double Rz
        {
            get 
            {                
                return TGVerifyPosition.Transform.GetEulerAngles(AngleConvention.Intrinsic).Z;
            }
        }

        public string RxDegrees
        {
            get{
                // An exact zero returns "0.00" directly; other values are multiplied by 180/π, so
                // 0.5 rad gives "28.65".
                if (Rx == 0)
                {
                    return "0.00";
                }
                else
                    return (Rx * (180 / Math.PI)).ToString("0.00");
            }
        }

        public string RyDegrees
        {
            get
            {
                // Same zero shortcut and conversion as RxDegrees, here for Ry.
                if (Ry == 0)
                {
                    return "0.00";
                }
                else
                    return (Ry * (180 / Math.PI)).ToString("0.00");
                
            }
        }

        public string RzDegrees
        {
            get
            {
                if (Rz == 0)
                {
                    return "0.00";
                }
                else
                    return (Rz * (180 / Math.PI)).ToString("0.00");
            }
        }

        public TGVerifyPositionViewModel(TGVerifyPosition tgVerifyPosition)
        {
            // Every getter dereferences the wrapped position and its transform, so a position with
            // a transform is expected here.
            TGVerifyPosition = tgVerifyPosition;
        }
    }
}
