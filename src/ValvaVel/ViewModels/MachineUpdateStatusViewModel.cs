/*
 * Builds the title, message, button labels and link for an update-status dialog from a Machine's
 * update flags. The text properties share one branch: if the software is up to date or no software
 * update is available, they report either an available licence upgrade or the up-to-date state;
 * otherwise they offer the new software version. The constructor subscribes to the machine before
 * calling CheckUpdates, and Machine_PropertyChanged re-raises the dependent properties when the
 * relevant flags change.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using ValvaVel.Models;

namespace ValvaVel.ViewModels
{
    public class MachineUpdateStatusViewModel : ObservableObject
    {
        public readonly IGarveraServiceProxy GarveraService = Ioc.Default.GetRequiredService<IGarveraServiceProxy>();

        Machine _machine;

        /// <summary>
        /// Example: UpToDate false and Available true gives the new-software title whatever the
        /// licence flag is. UpToDate true with LicenceUpgradeAvailable true gives the licence
        /// title.
        /// </summary>
        public string Title => 
            _machine.IsSoftwareUpdateUpToDate || !_machine.IsSoftwareUpdateAvailable ? (
                _machine.IsLicenceUpgradeAvailable ? "A new Licence upgrade is available!" : "Your Garvera is up to date!"
            ) : "A new version of machine Software is available!";
        public string Message =>
            _machine.IsSoftwareUpdateUpToDate || !_machine.IsSoftwareUpdateAvailable ? (
                _machine.IsLicenceUpgradeAvailable ? $"New Licence upgrade is now available!" : $"Machine  software {_machine.NewSoftwareVersion} is currently the newest version available. (Your Garvera currently running version {_machine.DisplayVersion})"
            ) : $"Machine  software {_machine.NewSoftwareVersion} is now available. (Your Garvera currently running version {_machine.DisplayVersion}). Would you like to install update now?";
        /// <summary>
        /// In the software branch, the label also depends on IsSoftwareUpdateDownloaded: "Download
        /// and Install" until the update is downloaded, then "Install".
        /// </summary>
        public string OK_label => 
            _machine.IsSoftwareUpdateUpToDate || !_machine.IsSoftwareUpdateAvailable ? (
                _machine.IsLicenceUpgradeAvailable ? "Upgrade" : "OK"
            ) : (
                !_machine.IsSoftwareUpdateDownloaded ? "Download and Install" : "Install"
            );
        public string Cancel_label => "Cancel";
        public bool OK_Display => true;
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, cancel shows when a software update is pending
        /// or a licence upgrade is available. For example, up to date with no licence upgrade gives
        /// false, so only OK is shown.
        /// </summary>
        public bool Cancel_Display =>
            !_machine.IsSoftwareUpdateUpToDate && _machine.IsSoftwareUpdateAvailable || _machine.IsLicenceUpgradeAvailable;
        /// <summary>
        /// The release-notes URL is offered only in the new-software branch.
        /// </summary>
        public string? Link => _machine.IsSoftwareUpdateUpToDate || !_machine.IsSoftwareUpdateAvailable ? null : _machine.NewSoftwareVersionReleaseNotesUrl;

        public Machine Machine => _machine;

        public MachineUpdateStatusViewModel(Machine machine)
        {
            this._machine = machine;
            this._machine.PropertyChanged += Machine_PropertyChanged;

            // Subscribing before this call means any flag changes the check raises on the machine
            // reach the handler.
            GarveraService.CheckUpdates(machine);
        }

        private void Machine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (
                   e.PropertyName == nameof(Machine.IsSoftwareUpdateUpToDate)
                || e.PropertyName == nameof(Machine.IsSoftwareUpdateAvailable)
                || e.PropertyName == nameof(Machine.IsLicenceUpgradeAvailable)
                )
            {
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Title)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Message)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(OK_label)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Cancel_label)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(OK_Display)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Cancel_Display)));
            }
        }
    }
}
