/*
 * Presents the connected machine's connection, EuCon and software-update state to a status view,
 * and decides when the update progress view is shown. Nearly every getter reads live through the
 * IGarveraServiceProxy, so the only state stored here is the flag that holds the progress view
 * open. The constructor subscribes to the proxy's PropertyChanged. Each time ConnectedWith is
 * replaced, the handler also subscribes to the new machine, so machine-level changes come in
 * through ConnectedWith_PropertyChanged and are raised again under the names of the properties
 * that depend on them. PerformUpdatesProgressCancel cancels and then closes, and that close also
 * clears the hold flag.
 */
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using System.ComponentModel;
using ValvaVel.Models;

namespace ValvaVel.ViewModels
{
    public class GatewayStatusViewModel : ObservableObject
    {
        /// <summary>
        /// Resolved from Ioc.Default while each instance is constructed. GetRequiredService throws
        /// if no IGarveraServiceProxy is registered, so the container must be configured before
        /// this view model is created.
        /// </summary>
        public readonly IGarveraServiceProxy GarveraService = Ioc.Default.GetRequiredService<IGarveraServiceProxy>();
        /// <summary>
        /// Keeps the progress view open after both in-progress flags of the machine have turned
        /// false. It is cleared when a new machine is connected or when the view is closed.
        /// </summary>
        private bool _avoidToCloseProgressView = false;

        public GatewayStatusViewModel()
        {
            GarveraService.PropertyChanged += GarveraService_PropertyChanged;
        }

        public bool AvoidToCloseProgressView
        {
            get => _avoidToCloseProgressView;
            set => SetProperty(ref _avoidToCloseProgressView, value);
        }

        /// <summary>
        /// True while a software update or a licence upgrade is running, or while the hold flag is
        /// set. For example, when an update ends, IsSoftwareUpdateInProgress becomes false, but the
        /// view stays open if AvoidToCloseProgressView is still true.
        /// </summary>
        public bool DisplayProgressView
        {
            get => GarveraService.ConnectedWith.IsSoftwareUpdateInProgress || GarveraService.ConnectedWith.IsLicenceUpgradeInProgress || _avoidToCloseProgressView;
        }

        public string UpdatesStatusText
        {
            // When the software is up to date, the licence upgrade message is shown. Otherwise the
            // software update message and the new version are joined by one space, so "Update
            // available" and "2.1" give "Update available 2.1".
            get => GarveraService.ConnectedWith.IsSoftwareUpdateUpToDate ? GarveraService.ConnectedWith.LicenceUpgradeMessage: GarveraService.ConnectedWith.SoftwareUpdateMessage + " " + GarveraService.ConnectedWith.NewSoftwareVersion;
        }

        public Machine ConnectedWith
        {
            get => GarveraService.ConnectedWith;
        }

        public bool IsConnecting
        {
            get => GarveraService.ConnectedWith.IsConnecting;
        }

        public bool IsConnected
        {
            get => GarveraService.ConnectedWith.IsConnected;
        }

        public bool IsInitialized
        {
            get => GarveraService.ConnectedWith.IsInitialized;
        }

        public string Message
        {
            get => GarveraService.Message;
        }

        public bool IsEuConLoading
        {
            get => GarveraService.IsEuConLoading;
        }

        public bool IsEuConLoaded
        {
            get => GarveraService.IsEuConLoaded;
        }

        public string EuConStatusText
        {
            // When EuCon is loaded, the text has two lines, "EuCon" and then "Version: " followed
            // by the version. Otherwise it is just "EuCon".
            get => GarveraService.IsEuConLoaded ? "EuCon\nVersion: " + GarveraService.EuConVersion : "EuCon";
        }

        public string ConnectionStatusText
        {
            // When connected, the text has two lines: the machine name and then its IP address.
            get => GarveraService.ConnectedWith.IsConnected ? "Connected to: " + GarveraService.ConnectedWith.Name + "\nIp Address: " + GarveraService.ConnectedWith.Ip : "Disconnected";
        }

        /// <summary>
        /// Proxy-level changes are raised again under the same names, because the getters above
        /// read through the proxy and bindings only refresh when this object raises the name.
        /// </summary>
        private void GarveraService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsEuConLoading")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsEuConLoading"));
            }
            else if (e.PropertyName == "IsEuConLoaded")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsEuConLoaded"));
                OnPropertyChanged(new PropertyChangedEventArgs("EuConStatusText"));
            }
            else if (e.PropertyName == "Message")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("Message"));
            }
            else if (e.PropertyName == "ConnectedWith")
            {
                // Subscribes to the newly connected machine so that its own property changes reach
                // ConnectedWith_PropertyChanged.
                GarveraService.ConnectedWith.PropertyChanged += ConnectedWith_PropertyChanged;
                // The hold flag is reset before DisplayProgressView is raised below, so bindings
                // read the cleared value and a progress view left open for the previous machine
                // closes.
                AvoidToCloseProgressView = false;
                OnPropertyChanged(new PropertyChangedEventArgs("ConnectedWith"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsConnecting"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsConnected"));
                OnPropertyChanged(new PropertyChangedEventArgs("IsInitialized"));
                OnPropertyChanged(new PropertyChangedEventArgs("Message"));
                OnPropertyChanged(new PropertyChangedEventArgs("DisplayProgressView"));
                OnPropertyChanged(new PropertyChangedEventArgs("UpdatesStatusText"));
            }
        }

        /// <summary>
        /// Each machine property is mapped to every view-model property derived from it.
        /// IsConnected also refreshes ConnectionStatusText, and either in-progress flag refreshes
        /// DisplayProgressView. The three update-availability flags also raise ConnectedWith, so
        /// bindings that read through the machine object re-read it.
        /// </summary>
        private void ConnectedWith_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsConnecting")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsConnecting"));
            }
            else if (e.PropertyName == "IsConnected")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsConnected"));
                OnPropertyChanged(new PropertyChangedEventArgs("ConnectionStatusText"));
            }
            else if (e.PropertyName == "IsInitialized")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsInitialized"));
            }
            else if (e.PropertyName == "IsSoftwareUpdateInProgress")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("DisplayProgressView"));
            }
            else if (e.PropertyName == "IsLicenceUpgradeInProgress")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("DisplayProgressView"));
            }
            else if (e.PropertyName == "IsSoftwareUpdateUpToDate")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("ConnectedWith"));
                OnPropertyChanged(new PropertyChangedEventArgs("UpdatesStatusText"));
            }
            else if (e.PropertyName == "IsSoftwareUpdateAvailable")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("ConnectedWith"));
                OnPropertyChanged(new PropertyChangedEventArgs("UpdatesStatusText"));
            }
            else if (e.PropertyName == "IsLicenceUpgradeAvailable")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("ConnectedWith"));
                OnPropertyChanged(new PropertyChangedEventArgs("UpdatesStatusText"));
            }
            else if (e.PropertyName == "UpdatesMessage" || e.PropertyName == "NewSoftwareVersion")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("UpdatesStatusText"));
            }
        }

        public void PerformUpdatesProgressCancel()
        {
            // Cancels the updates of the machine that is connected at the moment of the call, then
            // closes the view, which also clears the hold flag.
            GarveraService.CancelUpdates(GarveraService.ConnectedWith);
            PerformUpdatesProgressClose();
        }

        public void PerformUpdatesProgressClose()
        {
            // The field is written directly, not through the setter, so only DisplayProgressView
            // is raised and no AvoidToCloseProgressView notification is sent.
            _avoidToCloseProgressView = false;
            OnPropertyChanged(new PropertyChangedEventArgs("DisplayProgressView"));
        }
    }
}
