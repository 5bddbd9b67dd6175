/*
 * Exposes a single IsRecording flag for binding and raises a change notification through SetValue
 * when it changes.
 */
using EZMetrology.MVVM;
using GalaSoft.MvvmLight.CommandWpf;

namespace PellaRen.Common.ViewModels
{
    public class RecordingStatusViewModel : BindableBase
    {
        private bool _isRecording;
        public bool IsRecording
        {
            get { return _isRecording; }
            set { SetValue(ref _isRecording, value); }
        }
        
        public RecordingStatusViewModel()
        {
        }
    }
}
