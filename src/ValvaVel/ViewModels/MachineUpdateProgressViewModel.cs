/*
 * Wraps a Machine and republishes its update progress as bindable properties for a progress
 * display. The constructor subscribes to the machine's PropertyChanged, and
 * Machine_PropertyChanged maps each changed machine property name to the view-model property names
 * that read it, so bound views re-query the getters. Every getter reads the machine directly, so
 * nothing is cached here.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using ValvaVel.Models;

namespace ValvaVel.ViewModels
{
    public class MachineUpdateProgressViewModel : ObservableObject
    {
        /// <summary>
        /// Resolved from the toolkit's Ioc.Default container when the object is constructed;
        /// GetRequiredService throws if no IGarveraServiceProxy is registered.
        /// </summary>
        public readonly IGarveraServiceProxy GarveraService = Ioc.Default.GetRequiredService<IGarveraServiceProxy>();

        Machine _machine;

        public string Message => _machine.UpdatesMessage;
        public float Progress => _machine.UpdatesProgress;
        /// <summary>
        /// Cancel and close visibility are exact complements. Cancel shows while either a software
        /// update or a licence upgrade is running, and close shows only when neither is. For
        /// example, software false and licence true gives cancel true and close false.
        /// </summary>
        public bool DisplayCancelButton => _machine.IsSoftwareUpdateInProgress || _machine.IsLicenceUpgradeInProgress;
        public bool DisplayCloseButton => !_machine.IsSoftwareUpdateInProgress && !_machine.IsLicenceUpgradeInProgress;
        public bool IsUpdatesCancellable => _machine.IsUpdatesCancellable;

        public Machine Machine => _machine;

        public MachineUpdateProgressViewModel(Machine machine)
        {
            this._machine = machine;
            this._machine.PropertyChanged += Machine_PropertyChanged;
        }

        private void Machine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Update Progress UI
            if (e.PropertyName == nameof(Machine.UpdatesMessage))
            {
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Message)));
            }
            if (e.PropertyName == nameof(Machine.UpdatesProgress))
            {
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Progress)));
            }
            // Both running flags feed both button properties, so a change to either one raises
            // notifications for both.
            if (e.PropertyName == nameof(Machine.IsSoftwareUpdateInProgress) 
                || e.PropertyName == nameof(Machine.IsLicenceUpgradeInProgress))
            {
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(DisplayCancelButton)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(DisplayCloseButton)));
            }
            if (e.PropertyName == nameof(Machine.IsUpdatesCancellable))
            {
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsUpdatesCancellable)));
            }
        }

    }
}
