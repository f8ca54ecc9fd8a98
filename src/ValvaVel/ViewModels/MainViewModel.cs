/*
 * Backs the main window. It exposes the connection flags, the monitor controls (mute, dim,
 * talkback), EuCon enablement, feature availability and the cache-clearing menu text, all read
 * from the proxy and its connected machine. The monitor-control setters send a request to the
 * proxy and store nothing. The displayed value changes only when the machine raises its own
 * notification, which ConnectedWith_PropertyChanged passes on. Each time ConnectedWith is
 * replaced, the handler subscribes to the new machine and raises every machine-backed state
 * property again.
 */
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using System.ComponentModel;
using ValvaVel.Models;

namespace ValvaVel.ViewModels
{
    public class MainViewModel : ObservableRecipient
    {
        public readonly IGarveraServiceProxy GarveraService = Ioc.Default.GetRequiredService<IGarveraServiceProxy>();

        public MainViewModel()
        {
            GarveraService.PropertyChanged += GarveraService_PropertyChanged;
        }

        public bool IsConnected
        {
            get => GarveraService.ConnectedWith.IsConnected;
        }

        public bool IsConnecting
        {
            get => GarveraService.ConnectedWith.IsConnecting;
        }

        public bool IsInitialized
        {
            get => GarveraService.ConnectedWith.IsInitialized;
        }

        public bool IsMuted
        {
            get => GarveraService.ConnectedWith.IsMuted;
            // The getter keeps returning the machine's value until the machine reports IsMuted.
            // The binding then refreshes through the forwarded notification. The dim and talkback
            // setters below work the same way.
            set => GarveraService.SetMute(value);
        }

        public bool IsDimed
        {
            get => GarveraService.ConnectedWith.IsDimed;
            set => GarveraService.SetDim(value);
        }

        public bool IsTalkback
        {
            get => GarveraService.ConnectedWith.IsTalkback;
            set => GarveraService.SetTalkback(value);
        }

        public bool IsTalkback2
        {
            get => GarveraService.ConnectedWith.IsTalkback2;
            set => GarveraService.SetTalkback2(value);
        }

        public bool IsEuConLibraryExist
        {
            get => GarveraService.IsEuConLibraryExist;
        }

        /// <summary>
        /// The setting is saved first, and then EuCon is started on true or terminated on false.
        /// There is no equality check, so assigning the current value calls the proxy again.
        /// </summary>
        public bool EnableEuCon
        {
            get
            {
                return Properties.Settings.Default.enableEuCon;
            }
            set
            {
                Properties.Settings.Default.enableEuCon = value;
                Properties.Settings.Default.Save();

                if (value)
                {
                    GarveraService.InitializeEuCon();
                }
                else
                {
                    GarveraService.TerminateEuCon();
                }
            }
        }

        public bool AdvancedMonitoring
        {
            get
            {
                return GarveraService.ConnectedWith.AdvancedMonitoring;
            }
        }

        /// <summary>
        /// The three capability flags are raised only when the machine reports a change in
        /// IsConnected, not when ConnectedWith is replaced.
        /// </summary>
        public bool HasLiveMeters
        {
            get
            {
                return GarveraService.ConnectedWith.Has(Machine.Functionnality.LiveMeters);
            }
        }

        public bool HasGUIAccess
        {
            get
            {
                return GarveraService.ConnectedWith.Has(Machine.Functionnality.GUI_Access);
            }
        }

        public bool HasVNC
        {
            get
            {
                return GarveraService.ConnectedWith.Has(Machine.Functionnality.VNC);
            }
        }

        public string ClearCache
        {
            // The leading underscore marks the access key in a WPF header. When CacheSize is above
            // zero, the proxy's DisplayCacheSize is appended in parentheses. When it is zero, the
            // plain text is shown and IsClearCacheEnabled is false.
            get => IsClearCacheEnabled ? "_Clear software update cache (" + GarveraService.DisplayCacheSize + ")" : "_Clear software update cache";
        }

        public bool IsClearCacheEnabled
        {
            get => GarveraService.CacheSize > 0;
        }

        /// <summary>
        /// On a new machine, it subscribes and raises every machine-backed state property. On a
        /// cache size change, it refreshes both cache properties.
        /// </summary>
        private void GarveraService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ConnectedWith")
            {
                GarveraService.ConnectedWith.PropertyChanged += ConnectedWith_PropertyChanged;

                OnPropertyChanged(new PropertyChangedEventArgs("IsConnecting"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsConnected"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsInitialized"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsMuted"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsDimed"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsTalkback"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsTalkback2"));
                OnPropertyChanged(new PropertyChangedEventArgs("AdvancedMonitoring"));
            }
            else if (e.PropertyName == "CacheSize")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("ClearCache"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsClearCacheEnabled"));
            }
        }

        /// <summary>
        /// Each machine property is raised again under the same name, because the getters read
        /// through GarveraService.ConnectedWith.
        /// </summary>
        private void ConnectedWith_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsConnected")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsConnected"));
            }
            else if (e.PropertyName == "IsConnecting")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsConnecting"));
            }
            else if (e.PropertyName == "IsInitialized")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsInitialized"));
            }
            else if (e.PropertyName == "IsMuted")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsMuted"));
            }
            else if (e.PropertyName == "IsDimed")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsDimed"));
            }
            else if (e.PropertyName == "IsTalkback")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsTalkback"));
            }
            else if (e.PropertyName == "IsTalkback2")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsTalkback2"));
            }
            else if (e.PropertyName == "AdvancedMonitoring")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("AdvancedMonitoring"));
            }

            // This check stands apart from the chain above, so an IsConnected change raises
            // IsConnected and also has the capability flags re-read through Has.
            if (e.PropertyName == "IsConnected")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("HasLiveMeters"));
                OnPropertyChanged(new PropertyChangedEventArgs("HasGUIAccess"));
                OnPropertyChanged(new PropertyChangedEventArgs("HasVNC"));
            }
        }
    }
}
