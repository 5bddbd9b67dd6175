/*
 * Holds one bindable pass/fail flag for each workflow stage, from session setup through results,
 * each stored through BindableBase.SetValue. The static Current exposes the instance that was
 * constructed last, so other code can reach it without having it passed in.
 */
using EZMetrology.MVVM;


namespace PellaRen.Common.Validation
{
    public class PellaRenValidation:BindableBase
    {
        /// <summary>
        /// All flags start false until code for a stage sets them.
        /// </summary>
        private bool sessionSetupValid;
        private bool manageHardwareValid;
        private bool verifyValid;
        private bool trackerConfigurationValid;
        private bool referencingValid;
        private bool measurementValid;
        private bool resultsValid;
        public bool SessionSetupValid
        {
            get { return sessionSetupValid; }
            set { SetValue(ref sessionSetupValid, value); }
        }
        public bool ManageHardwareValid
        {
            get { return manageHardwareValid; }
            set { SetValue(ref manageHardwareValid, value); }
        }
        public bool VerifyValid
        {
            get { return verifyValid; }
            set { SetValue(ref verifyValid, value); }
        }
        public bool TrackerConfigurationValid
        {
            get { return trackerConfigurationValid; }
            set { SetValue(ref trackerConfigurationValid, value); }
        }
        public bool ReferencingValid
        {
            get { return referencingValid; }
            set { SetValue(ref referencingValid, value); }
        }
        public bool MeasurementValid
        {
            get { return measurementValid; }
            set { SetValue(ref measurementValid, value); }
        }
        public bool ResultsValid
        {
            get { return resultsValid; }
            set { SetValue(ref resultsValid, value); }
        }

        /// <summary>
        /// Every construction replaces this, so creating a second instance redirects all readers of
        /// Current to the new one.
        /// </summary>
        public static PellaRenValidation Current { get; private set; }
        public PellaRenValidation()
        {
            Current = this;
        }
        public void ValidateViews(int view)
        {

        }
    }
}
