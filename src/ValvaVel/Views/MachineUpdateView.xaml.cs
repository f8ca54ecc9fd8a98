/*
 * Open shows the status dialog and proceeds only if it is confirmed and a software update or
 * licence upgrade is available. When a CMK refresh is required, the licence reset dialog must be
 * confirmed too. It then starts the updates, and for a machine other than the connected one it
 * also shows a cancellable progress window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using ValvaVel.Models;
using ValvaVel.ViewModels;

namespace ValvaVel.Views
{
    // Shows MachineUpdateStatusViewModel or MachineUpdateResetLicenceViewModel: OK closes it with true.
    public partial class MachineUpdateView : Window
    {
        public MachineUpdateView()
        {
            InitializeComponent();
        }

        public static void Open(Machine machine, Window owner)
        {
            MachineUpdateStatusViewModel status = new MachineUpdateStatusViewModel(machine);
            if (new MachineUpdateView { Owner = owner, DataContext = status }.ShowDialog() != true)
            {
                return;
            }
            // A software update counts only if the machine is not already up to date, while an
            // available licence upgrade counts on its own.
            bool available = (!machine.IsSoftwareUpdateUpToDate && machine.IsSoftwareUpdateAvailable) || machine.IsLicenceUpgradeAvailable;
            // Short-circuiting means the reset dialog is shown only when updates are available and
            // a CMK refresh is required. Closing it without OK returns before PerformUpdates.
            if (!available || (machine.IsCMKRefreshRequired
                && new MachineUpdateView { Owner = owner, DataContext = new MachineUpdateResetLicenceViewModel(machine) }.ShowDialog() != true))
            {
                return;
            }
            status.GarveraService.PerformUpdates(machine);
            if (machine.Srpid == status.GarveraService.ConnectedWith.Srpid)
            {
                return; // MainWindow shows the connected machine's progress.
            }
            MachineUpdateProgressViewModel progress = new MachineUpdateProgressViewModel(machine);
            ProgressBarView progressView = new ProgressBarView { Owner = owner, DataContext = progress };
            // Cancel asks the service to cancel updates for this specific machine, not for the
            // connected one.
            progressView.OnCancel += sender => progress.GarveraService.CancelUpdates(machine);
            progressView.OnClose += sender => progressView.Close();
            progressView.Show();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
