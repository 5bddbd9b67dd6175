/*
 * Holds the progress value and message that a splash screen binds to while the application starts.
 * StartupRoutine passes ProgressChanged to AppManager.InitializeApplication as its progress
 * callback; each report adds its increment to LoadProgress and replaces LoadMessage.
 */
using PellaRen.Common.Models;
using EZMetrology.MVVM;

namespace PellaRen.Common.ViewModels
{
    public class SplashScreenViewModel : BindableBase
    {
        #region Members
        private int loadProgress;
        public int LoadProgress
        {
            get
            {
                return loadProgress;
            }
            set
            {
                SetValue(ref loadProgress, value);
            }
        }

        private string loadMessage;
        public string LoadMessage
        {
            get
            {
                return loadMessage;
            }
            set
            {
                SetValue(ref loadMessage, value);
            }
        }
        #endregion

        public SplashScreenViewModel()
        {
            // Progress starts at zero because reports are increments added to it.
            LoadProgress = 0;
            LoadMessage = "Loading data...";
        }

        #region Public Methods
        /// <summary>
        /// Executes the StartApplication routine to startup the application until it finally runs.
        /// </summary>
        public void StartupRoutine(App app, AppManager appManager)
        {
            appManager.InitializeApplication(app, ProgressChanged);
        }

        public delegate void UpdateProgress(ProgressEventParams progressEventParams);

        public class ProgressEventParams
        {
            /// <summary>
            /// Added to the running total rather than replacing it.
            /// </summary>
            public int ProgressInc { get; set; }
            public string ProgressMessage { get; set; }
        }
        #endregion

        #region Private Methods
        private void ProgressChanged(ProgressEventParams progParams)
        {
            // Reports accumulate: starting from 0, reports of 10 and then 15 leave LoadProgress at
            // 25, with the message from the last report shown.
            LoadProgress += progParams.ProgressInc;
            LoadMessage = progParams.ProgressMessage;
        }
        #endregion
    }
}
