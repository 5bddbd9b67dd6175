/*
 * Exposes one reference verification result to the UI by reading each value from the wrapped
 * ReferenceVerifyResults and writing changes back through that model's setter methods. Getters
 * fall back to 0 or false while no result is attached. Every setter that changes a value calls
 * Save on the active session before raising the property change, so listeners are only notified
 * after the save call. The constructor also wraps the model's verify positions in
 * TGVerifyPositionViewModel objects for binding.
 */
using System.Collections.ObjectModel;
using System.Linq;
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.ViewModels.Wrappers;

namespace PellaRen.Common.ViewModels
{
    public class ReferenceResultsViewModel : BindableBase
    {
        /// <summary>
        /// Filled once in the constructor as a separate collection, so later changes to the model's
        /// own list do not appear here unless this property is replaced.
        /// </summary>
        private ObservableCollection<TGVerifyPositionViewModel> _verifyPositions;

        public ReferenceVerifyResults ReferenceVerifyResult { get; set; }

        public ObservableCollection<TGVerifyPositionViewModel> VerifyPositions
        {
            get => _verifyPositions;
            set => SetValue(ref _verifyPositions, value);
        }

        // Verification Results
        public double DefError
        {
            // Reads through to the model and yields 0 while no result is attached; every value
            // property below follows the same read, compare, set, save and notify pattern.
            get => ReferenceVerifyResult?.DefError ?? 0;
            set
            {
                // The comparison is exact, so an identical value returns early with no save and no
                // notification, while any different double, however small the difference, triggers
                // both.
                if (ReferenceVerifyResult.DefError == value) return;
                ReferenceVerifyResult.SetDefError(value);
                // Saving on each accepted change means editing several values in a row saves the
                // session once per value.
                App.ActiveSession.Save();
                OnPropertyChanged("DefError");
            }
        }

        public bool PassDef
        {
            get => ReferenceVerifyResult?.PassDef ?? false;
            set
            {
                if (ReferenceVerifyResult.PassDef == value) return;
                ReferenceVerifyResult.SetPassDef(value);
                App.ActiveSession.Save();
                OnPropertyChanged("PassDef");
            }
        }

        public bool IsVerified
        {
            get => ReferenceVerifyResult?.IsVerified ?? false;
            set
            {
                if (ReferenceVerifyResult.IsVerified == value) return;
                ReferenceVerifyResult.SetIsVerified(value);
                App.ActiveSession.Save();
                OnPropertyChanged("IsVerified");
            }
        }

        public double RefVerifX
        {
            get => ReferenceVerifyResult?.RefVerif_X ?? 0;
            set
            {
                if (ReferenceVerifyResult.RefVerif_X == value) return;
                ReferenceVerifyResult.SetRefVerifX(value);
                App.ActiveSession.Save();
                OnPropertyChanged("RefVerifX");
            }
        }

        public double RefVerifY
        {
            get => ReferenceVerifyResult?.RefVerif_Y ?? 0;
            set
            {
                if (ReferenceVerifyResult.RefVerif_Y == value) return;
                ReferenceVerifyResult.SetRefVerifY(value);
                App.ActiveSession.Save();
                OnPropertyChanged("RefVerifY");
            }
        }

        public double RefVerifZ
        {
            get => ReferenceVerifyResult?.RefVerif_Z ?? 0;
            set
            {
                if (ReferenceVerifyResult.RefVerif_Z == value) return;
                ReferenceVerifyResult.SetRefVerifZ(value);
                App.ActiveSession.Save();
                OnPropertyChanged("RefVerifZ");
            }
        }

        public double RefVerifRX
        {
            get => ReferenceVerifyResult?.RefVerif_RX ?? 0;
            set
            {
                if (ReferenceVerifyResult.RefVerif_RX == value) return;
                ReferenceVerifyResult.SetRefVerifRX(value);
                App.ActiveSession.Save();
                OnPropertyChanged("RefVerifRX");
            }
        }

        public double RefVerifRY
        {
            get => ReferenceVerifyResult?.RefVerif_RY ?? 0;
            set
            {
                if (ReferenceVerifyResult.RefVerif_RY == value) return;
                ReferenceVerifyResult.SetRefVerifRY(value);
                App.ActiveSession.Save();
                OnPropertyChanged("RefVerifRY");
            }
        }

        public double RefVerifRZ
        {
            get => ReferenceVerifyResult?.RefVerif_RZ ?? 0;
            set
            {
                if (ReferenceVerifyResult.RefVerif_RZ == value) return;
                ReferenceVerifyResult.SetRefVerifRZ(value);
                App.ActiveSession.Save();
                OnPropertyChanged("RefVerifRZ");
            }
        }

        public ReferenceResultsViewModel(ReferenceVerifyResults referenceVerifyResults)
        {
            // The argument must not be null, because its VerifyPositions is read next. Each
            // position gets its own TGVerifyPositionViewModel, kept in the model's order.
            ReferenceVerifyResult = referenceVerifyResults;

            var verifyResults = referenceVerifyResults.VerifyPositions.Select(vp => new TGVerifyPositionViewModel(vp));
            VerifyPositions = new ObservableCollection<TGVerifyPositionViewModel>(verifyResults);
        }
    }
}
