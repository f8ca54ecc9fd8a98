/*
 * Code-behind of the main window. It binds the window to a MainViewModel and its status panel to a
 * GatewayStatusViewModel, then turns their property changes, a messenger request and menu clicks
 * into new windows and service calls. Property-change handlers hand their work to
 * Dispatcher.Invoke, so it runs on the window's thread whichever thread raised the event. The
 * progress window opens and closes as DisplayProgressView changes, and it stays in a field until
 * its Closed event clears it. Live meters are polled: a 100 ms timer copies the service's
 * AudioMeters into the list while the check box is on.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using ValvaVel.ViewModels;

namespace ValvaVel.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _main = new MainViewModel();
        private readonly GatewayStatusViewModel _status = new GatewayStatusViewModel();
        private readonly MonitoringViewModel _monitoring = new MonitoringViewModel();
        /// <summary>
        /// Ticks on the UI thread every 100 ms, but only between the live-meters check box turning
        /// on and turning off.
        /// </summary>
        private readonly DispatcherTimer _metersTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        /// <summary>
        /// Null while no progress window is open; the window's Closed handler sets it back to null.
        /// </summary>
        private ProgressBarView _progressView;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _main;
            StatusPanel.DataContext = _status;
            _status.PropertyChanged += Status_PropertyChanged;
            _monitoring.PropertyChanged += Monitoring_PropertyChanged;
            // ItemsSource is reassigned on every tick, so the list always shows the service's
            // latest AudioMeters.
            _metersTimer.Tick += (sender, e) => MetersList.ItemsSource = _main.GarveraService.AudioMeters;
            // The weak messenger does not keep this window alive through the registration. Each
            // OpenRemoteCommandViewMessage opens a new remote-command window.
            WeakReferenceMessenger.Default.Register<OpenRemoteCommandViewMessage>(this, (recipient, message) => OpenRemoteCommand());
        }

        private void Monitoring_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty Link gives nothing to show, so the browser keeps its current page.
            if (e.PropertyName == nameof(MonitoringViewModel.Link) && _monitoring.Link != "")
            {
                Dispatcher.Invoke(() => Browser.Navigate(_monitoring.Link));
            }
        }

        private void Status_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GatewayStatusViewModel.DisplayProgressView))
            {
                Dispatcher.Invoke(ShowProgressView);
            }
        }

        private void ShowProgressView()
        {
            // The null check stops repeated true notifications from opening a second window while
            // one is already open.
            if (_status.DisplayProgressView && _progressView == null)
            {
                _status.AvoidToCloseProgressView = true;
                _progressView = new ProgressBarView { Owner = this, DataContext = new UpdatesProgressViewModel() };
                _progressView.OnCancel += sender => _status.PerformUpdatesProgressCancel();
                _progressView.OnClose += sender => _status.PerformUpdatesProgressClose();
                // The field is cleared however the window closes, so the next true notification
                // can open a new one.
                _progressView.Closed += (sender, e) => _progressView = null;
                _progressView.Show();
            }
            else if (!_status.DisplayProgressView)
            {
                // Close raises Closed, and the handler registered above then clears the field.
                _progressView?.Close();
            }
        }

        private void OpenRemoteCommand()
        {
            // Each request opens a new modeless window for whichever machine is connected at that
            // moment.
            new RemoteCommandView(_main.GarveraService.ConnectedWith) { Owner = this }.Show();
        }

        private static void OpenLink(string link)
        {
            // An empty link opens nothing; the VNC and USB remote view models give an empty link
            // when no machine is connected.
            if (link != "")
            {
                // UseShellExecute lets the system open the URL with its default handler. Without
                // it, Process.Start would try to run the link as a program.
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// The connection windows are modal: ShowDialog blocks until they close.
        /// </summary>
        private void NetworkConnection_Click(object sender, RoutedEventArgs e) => new NetworkConnectionView { Owner = this }.ShowDialog();
        private void IpConnection_Click(object sender, RoutedEventArgs e) => new IpConnectionView { Owner = this }.ShowDialog();
        private void Disconnect_Click(object sender, RoutedEventArgs e) => _main.GarveraService.Disconnect();
        private void RemoteCommand_Click(object sender, RoutedEventArgs e) => OpenRemoteCommand();
        private void CheckUpdates_Click(object sender, RoutedEventArgs e) => MachineUpdateView.Open(_main.GarveraService.ConnectedWith, this);
        private void ClearCache_Click(object sender, RoutedEventArgs e) => _main.GarveraService.ClearCache();
        private void Backup_Click(object sender, RoutedEventArgs e) => _main.GarveraService.Backup(_main.GarveraService.ConnectedWith);
        private void CancelBackups_Click(object sender, RoutedEventArgs e) => _main.GarveraService.CancelAllBackups();
        private void VNC_Click(object sender, RoutedEventArgs e) => OpenLink(new VNCViewModel().Link);
        private void USBRemote_Click(object sender, RoutedEventArgs e) => OpenLink(new USBRemoteViewModel().Link);

        private void LiveMeters_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and only true counts as on.
            bool listen = ((CheckBox)sender).IsChecked == true;
            // The service is told to start or stop sending meters first, and then the polling
            // timer is switched to match.
            _main.GarveraService.ListenAudioMeters(listen, false);
            if (listen)
            {
                _metersTimer.Start();
            }
            else
            {
                _metersTimer.Stop();
            }
        }
    }
}
