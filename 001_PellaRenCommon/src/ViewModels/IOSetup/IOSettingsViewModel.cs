/*
 * Wraps an IOSettings object for binding and exposes its I/O manager flag, start/stop trigger
 * flag, address and port as properties that write straight through to that object. Each setter
 * acts only when the new value differs from the stored one. The manager flag, address and port are
 * saved with App.Current.Save(), but the trigger flag is changed in memory only. The address and
 * port must pass IPAddressUtilities checks first; a rejected value shows a warning box, keeps the
 * old setting and raises no change notification.
 */
using DevExpress.Mvvm.Native;
using DevExpress.Xpf.Core;
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using GalaSoft.MvvmLight.Command;
using System.Windows;

namespace PellaRen.Common.ViewModels.IOSetup
{
    public class IOSettingsViewModel: BindableBase
    {
        /// <summary>
        /// Backing model for every property below, assigned by the constructor; each getter
        /// dereferences it, so it must be non-null before any binding reads.
        /// </summary>
        public IOSettings IOSettings
        {
            get;
            set;
        }

        public bool UseIOManager
        {
            get
            {
                return IOSettings.UseIOManager;
            }
            set
            {
                if(IOSettings.UseIOManager != value)
                {
                    IOSettings.UseIOManager = value;
                    // Saves first, then refreshes the main window title through
                    // MainViewModel.Current, and only then notifies the binding.
                    App.Current.Save();
                    MainViewModel.Current.UpdateMainTitle();
                    OnPropertyChanged(nameof(UseIOManager));
                }
            }
        }

        public bool EnableStartStopTrigg
        {
            get
            {
                return IOSettings.EnableStartStopTrigg;
            }
            set
            {
                // No Save call is made here, unlike the other setters.
                if(IOSettings.EnableStartStopTrigg != value)
                {
                    IOSettings.EnableStartStopTrigg = value;
                    OnPropertyChanged(nameof(EnableStartStopTrigg));
                }
            }
        }

        public string IOManIPAddr
        {
            get
            {
                return IOSettings.IOManIPAddr;
            }
            set
            {
                if(IOSettings.IOManIPAddr != value)
                {
                    // On failure the stored address stays as it was, so a bound text box may still
                    // show the rejected text.
                    bool isValidIP = IPAddressUtilities.ValidateIP(value);
                    if(isValidIP)
                    {
                        IOSettings.IOManIPAddr = value;
                        App.Current.Save();
                        OnPropertyChanged(nameof(IOManIPAddr));
                    }
                    else
                    {
                        DXMessageBox.Show(value + " is an invalid IP Address", "Invalid IP Address", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        public int IOManPortNum
        {
            get
            {
                return IOSettings.IOManPortNum;
            }
            set
            {
                if(IOSettings.IOManPortNum != value){
                    // Same pattern as the address: only a port that ValidatePort accepts is stored
                    // and saved.
                    bool isValidPort = IPAddressUtilities.ValidatePort(value);
                    if(isValidPort)
                    {
                        IOSettings.IOManPortNum = value;
                        App.Current.Save();
                        OnPropertyChanged(nameof(IOManPortNum));
                    }
                    else
                    {
                        DXMessageBox.Show(value.ToString() + " is an invalid Port Number", "Invalid Port Number", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

            }
        }
        public IOSettingsViewModel(IOSettings ioSettings) 
        {
            this.IOSettings = ioSettings;
        }

    }

}
