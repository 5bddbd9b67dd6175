/*
 * Exposes the connection state of an IOMessagingController to the view as status text, a button
 * caption and a connected flag. All three are computed on each read from the controller's
 * IOManConnStatus. The constructor subscribes to the controller's status-change event. That
 * event's handler refreshes the main title and raises change notifications so bindings re-read
 * those properties. ToggleIOConnect passes the configured IO address and port to the controller.
 */
using System;

using EZMetrology.MVVM;

using PellaRen.Common.Models;
using PellaRen.Common.ViewModels;
using GalaSoft.MvvmLight.CommandWpf;

using IO.MotionCommLib;

using System.Threading.Tasks;
using PellaRen.Common.ViewModels.IOSetup;
using PellaRen.Common.Managers;

namespace PellaRen.Common.ViewModels
{
    public class IOViewModel : BindableBase
    {
        public AppSettingsViewModel AppSettingsViewModel { get; set; }
        public IOSettingsViewModel IOSettingsViewModel { get; set; }
        public IOMessagingController MessagingController { get; set; }

        /// <summary>
        /// Read straight from the controller on every get; with no backing field, its change
        /// notification comes only from the status-changed handler.
        /// </summary>
        public IOManConnStatus IOManConnStatus => MessagingController.IOManConnStatus;

        public string ConnectStatusText
        {
            get
            {
                // Any status outside the four handled cases returns null, so a bound label shows
                // nothing.
                switch (MessagingController.IOManConnStatus)
                {
                    case IOManConnStatus.Disconnected:
                        return "Disconnected";
                    case IOManConnStatus.Connecting:
                        return "Connecting...";
                    case IOManConnStatus.Connected:
                        return "Connected";
                    case IOManConnStatus.Cancelling:
                        return "Cancelling...";

                    default:
                        return null;
                }
            }
        }
        public string ConnectBtnText
        {
            get
            {
                // Cancelling has no case here and falls to the default, so the button reads
                // Connect; while Connecting it offers Cancel.
                switch (MessagingController.IOManConnStatus)
                {
                    case IOManConnStatus.Disconnected:
                        return "Connect";
                    case IOManConnStatus.Connecting:
                        return "Cancel";
                    case IOManConnStatus.Connected:
                        return "Disconnect";
                    default:
                        return "Connect";
                }
            }
        }
        public bool ConnectedToIOMan
        {
            get
            {
                // Only Connected gives true; Cancelling and any other status fall to the default
                // false.
                switch (MessagingController.IOManConnStatus)
                {
                    case IOManConnStatus.Disconnected:
                        return false;
                    case IOManConnStatus.Connecting:
                        return false;
                    case IOManConnStatus.Connected:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public IOViewModel(App app, IOMessagingController messagingController)
        {
            // The address and port are read back through IOSettingsViewModel.IOSettings when
            // ToggleIOConnect runs, so values edited there are used on the next toggle.
            AppSettingsViewModel = new AppSettingsViewModel(app);
            IOSettingsViewModel = new IOSettingsViewModel(app.IOSettings);
            MessagingController = messagingController;

            // The controller is dereferenced here and in every getter, so messagingController must
            // not be null.
            MessagingController.IOConnStatusChanged += MessagingController_IOConnStatusChanged;
        }

        public async Task ToggleIOConnect()
        {
            // Only the endpoint is supplied here; choosing between connecting and disconnecting is
            // left to the controller's ToggleIOConnect.
            await MessagingController.ToggleIOConnect(IOSettingsViewModel.IOSettings.IOManIPAddr, IOSettingsViewModel.IOSettings.IOManPortNum);
        }

        private void MessagingController_IOConnStatusChanged(object sender, IOConnStatChangedEventArgs e)
        {
            // The title refresh goes through the static MainViewModel.Current, which must be set
            // before any status change arrives. Each name raised below matches a getter that reads
            // the controller's status.
            MainViewModel.Current.UpdateMainTitle();
            OnPropertyChanged("ConnectStatusText");
            OnPropertyChanged("ConnectBtnText");
            OnPropertyChanged("ConnectedToIOMan");
            OnPropertyChanged("IOManConnStatus");
        }
    }
}
