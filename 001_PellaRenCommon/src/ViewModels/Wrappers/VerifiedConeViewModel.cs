/*
 * Wraps a VerifiedCone for display, formatting its errors as two-decimal millimetre strings.
 * Changes must go through ConeNumber's setter or SetImageError and SetUncertainty, which write to
 * the model and raise the matching notification.
 */
using PellaRen.Common.Models;
using EZMetrology.MVVM;

namespace PellaRen.Common.ViewModels.Wrappers
{
    public class VerifiedConeViewModel : BindableBase
    {
        public VerifiedCone VerifiedCone { get; set; }

        public int ConeNumber
        {
            get { return VerifiedCone.ConeNumber; }
            set
            {
                // Only a different number is written and notified; ConeName is not re-announced
                // when the number changes.
                if (VerifiedCone.ConeNumber != value)
                {
                    VerifiedCone.ConeNumber = value;
                    OnPropertyChanged("ConeNumber");
                }
            }
        }
        public string ConeName
        {
            get { return string.Format("Cone {0}",VerifiedCone.ConeNumber); }
        }

        public string ImageError
        {
            // N2 uses group separators and the current culture, so 1234.5 shows as "1,234.50 mm"
            // in English.
            get { return VerifiedCone.ImageError.ToString("N2") + " mm"; }
        }

        public string Uncertainty
        {
            get { return VerifiedCone.Uncertainty.ToString("N2") + " mm"; }
        }

        public VerifiedConeViewModel(VerifiedCone verifiedCone)
        {
            VerifiedCone = verifiedCone;
        }

        public void SetImageError(double imageError)
        {
            VerifiedCone.ImageError = imageError;
            OnPropertyChanged("ImageError");
        }

        public void SetUncertainty(double uncertainty)
        {
            VerifiedCone.Uncertainty = uncertainty;
            OnPropertyChanged("Uncertainty");
        }
    }
}
