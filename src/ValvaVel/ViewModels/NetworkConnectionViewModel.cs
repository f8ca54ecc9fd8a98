/*
 * Backs the network discovery dialog. It lists the machines found by the proxy's scan, tracks the
 * selection and whether it can be connected to, and sets NotFound when a scan finds nothing within
 * five seconds. SearchGarveraMachines starts the scan and the timer, and OnTimedEvent checks once
 * when the timer fires. CloseSearchGarveraMachines stops both. Machine-list and scan-state changes
 * from the proxy are raised again for bindings.
 */
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using System.ComponentModel;
using System.Timers;
using ValvaVel.Models;

namespace ValvaVel.ViewModels
{
    public class NetworkConnectionViewModel : ObservableObject
    {
        public readonly IGarveraServiceProxy GarveraService = Ioc.Default.GetRequiredService<IGarveraServiceProxy>();
        private Machine _selectedMachine;
        private bool _notFound = false;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so OnTimedEvent, and with
        /// it the NotFound notification, runs off the UI thread.
        /// </summary>
        private Timer _timer;

        public NetworkConnectionViewModel()
        {
            GarveraService.PropertyChanged += GarveraService_PropertyChanged;
            this._timer = new Timer();
            this._timer.Elapsed += new ElapsedEventHandler(this.OnTimedEvent);
            // 5000 ms, the wait before a scan with no result counts as not found.
            this._timer.Interval = 5000;
        }

        ~NetworkConnectionViewModel()
        {
            this._timer?.Close();
        }

        public Machine[] Machines
        {
            get => GarveraService.Machines;
        }

        public Machine SelectedMachine
        {
            get => _selectedMachine;
            set
            {
                // SetProperty runs first, so the SelectedMachineIsValid notification that follows
                // reads the new selection. A null selection gets no subscription.
                SetProperty(ref _selectedMachine, value);
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedMachineIsValid"));
                if (_selectedMachine != null)
                {
                    _selectedMachine.PropertyChanged += SelectedMachine_PropertyChanged;
                }
            }
        }

        public bool SelectedMachineIsValid
        {
            // Valid only with a selection whose IP passes ValidateIPv4 and on which neither a
            // software update nor a licence upgrade is running.
            get => SelectedMachine != null && Machine.ValidateIPv4(SelectedMachine.Ip) && !SelectedMachine.IsSoftwareUpdateInProgress && !SelectedMachine.IsLicenceUpgradeInProgress;
        }

        public bool AutoConnect
        {
            get
            {
                return Properties.Settings.Default.autoConnect;
            }
            set
            {
                Properties.Settings.Default.autoConnect = value;
                Properties.Settings.Default.Save();
            }
        }

        public bool ScanLocalNetworkIsRunning
        {
            get => GarveraService.ScanLocalNetworkIsRunning;
        }

        public bool MachinesIsEmpty
        {
            get => GarveraService.Machines.Length == 0;
        }

        public bool NotFound
        {
            get => _notFound;
            set => SetProperty(ref _notFound, value);
        }

        private void GarveraService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Machines")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("Machines"));
                OnPropertyChanged(new PropertyChangedEventArgs("MachinesIsEmpty"));
            }
            else if (e.PropertyName == "ScanLocalNetworkIsRunning")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("ScanLocalNetworkIsRunning"));
            }
        }

        /// <summary>
        /// Keeps validity current when an update or upgrade starts or ends on the selected machine.
        /// </summary>
        private void SelectedMachine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSoftwareUpdateInProgress" || e.PropertyName == "IsLicenceUpgradeInProgress")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedMachineIsValid"));
            }
        }

        public void SearchGarveraMachines()
        {
            // Cleared before scanning, so the result of an earlier search does not remain visible
            // during a new one.
            NotFound = false;
            GarveraService.ScanLocalNetwork();
            _timer.Start();
        }

        public void CloseSearchGarveraMachines()
        {
            GarveraService.StopLocalNetwork();
            _timer.Stop();
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // Stopped first, so each start yields exactly one check even though the timer would
            // otherwise repeat.
            _timer.Stop();
            // For example, five seconds after a search begins, a scan that is still running with
            // zero machines is stopped and NotFound becomes true. If any machine was found, or the
            // scan has already ended, nothing changes.
            if (GarveraService.ScanLocalNetworkIsRunning && GarveraService.Machines.Length == 0)
            {
                GarveraService.StopLocalNetwork();
                NotFound = true;
            }
        }
    }
}
