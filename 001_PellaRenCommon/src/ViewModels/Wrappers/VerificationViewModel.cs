/*
 * Wraps a Verification and exposes its definition and results through two nested view models for
 * binding. Each property setter that takes a new value raises a change notification for every
 * public property of its class, found by reflection, so dependent getters refresh together.
 * Definition and Result build a new nested wrapper on every read, so state set on one instance is
 * not kept between reads.
 */
using PellaRen.Common.Models;
using EZMetrology.Extensions;
using EZMetrology.MVVM;

namespace PellaRen.Common.ViewModels.Wrappers
{
    public class VerificationViewModel : BindableBase
    {
        #region Members

        private Verification _verification;

        #endregion

        #region Properties

        public Verification Verification
        {
            get { return _verification; }
            set { 
                // SetValue returns true only when the value changed; then all properties,
                // including Definition and Result, are announced, which makes bindings fetch fresh
                // wrappers.
                if (SetValue(ref _verification, value))
                    GetType().GetProperties().ForEach(pi => OnPropertyChanged(pi.Name));
            }
        }

        public VerifDefinitionViewModel Definition
        {
            // Definition and Result read Verification.Definition and Verification.Results, so
            // Verification must be set before they are read.
            get { return new VerifDefinitionViewModel(Verification.Definition); }
        }

        public VerifResultsViewModel Result
        {
            get { return new VerifResultsViewModel(Verification.Results); }
        }
        #endregion

        #region Constructors

        public VerificationViewModel(Verification verification)
        {
            // The constructor assigns through the property, so a non-null verification sends the
            // full round of notifications at once.
            Verification = verification;
        }
        #endregion

        #region Nested Classes
        public class VerifDefinitionViewModel : BindableBase
        {
            #region Members

            private Verification.VerificationDefinition? _verificationDefinition;

            #endregion

            #region Properties

            public Verification.VerificationDefinition? VerificationDefinition
            {
                get { return _verificationDefinition; }
                set { 
                    if (SetValue(ref _verificationDefinition, value))
                        GetType().GetProperties().ForEach(pi => OnPropertyChanged(pi.Name));
                }
            }

            public double? NominalX
            {
                // When the definition is null all three nominal values are null; otherwise only
                // the first nominal position is shown, and the list must hold at least one entry.
                get { return VerificationDefinition?.ListOfNominalPositions[0].X; }
            }
            public double? NominalY
            {
                get { return VerificationDefinition?.ListOfNominalPositions[0].Y; }
            }
            public double? NominalZ
            {
                get { return VerificationDefinition?.ListOfNominalPositions[0].Z; }
            }
            #endregion

            #region Constructors

            public VerifDefinitionViewModel(Verification.VerificationDefinition? verificationDefinition)
            {
                VerificationDefinition = verificationDefinition;
            }
            #endregion
        }

        public class VerifResultsViewModel : BindableBase
        {
            #region Members

            private Verification.VerificationResults? _verificationResults;

            #endregion

            #region Properties

            public Verification.VerificationResults? VerificationResults
            {
                get { return _verificationResults; }
                set { 
                    if (SetValue(ref _verificationResults, value))
                        GetType().GetProperties().ForEach(pi => OnPropertyChanged(pi.Name));
                }
            }
            public double? AccuracyUncertainty
            {
                // Each result reads through ?. and is null when VerificationResults is null.
                get { return VerificationResults?.AccuracyUncertainty; }
            }
            public double? Accuracy
            {
                get { return VerificationResults?.Accuracy; }
            }
            public double? Precision
            {
                get { return VerificationResults?.Precision; }
            }
            public double? PrecisionUncertainty
            {
                get { return VerificationResults?.PrecisionUncertainty; }
            }
            #endregion

            #region Constructors

            public VerifResultsViewModel(Verification.VerificationResults? verificationResults)
            {
                VerificationResults = verificationResults;
            }
            #endregion

            /// <summary>
            /// Raises change notifications for the four result values without assigning
            /// VerificationResults, so bindings re-read them from the current value.
            /// </summary>
            public void UpdateValues()
            {
                OnPropertyChanged("PrecisionUncertainty");
                OnPropertyChanged("Precision");
                OnPropertyChanged("AccuracyUncertainty");
                OnPropertyChanged("Accuracy");
            }
        }
        #endregion
    }
}
