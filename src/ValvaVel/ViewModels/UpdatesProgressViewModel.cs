/*
 * Exposes the update message, progress and button visibility of the connected machine, reading
 * ConnectedWith afresh on each get. The constructor subscribes to that machine's PropertyChanged,
 * and the handler maps each machine property to the view-model properties derived from it, so
 * bound views refresh while this class stores no state of its own.
 */
using System;
using ValvaVel.Models;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;

namespace ValvaVel.ViewModels
{
    public class UpdatesProgressViewModel : ObservableObject
    {
        public string Message
        {
            get
            {
                return GarveraService.ConnectedWith.UpdatesMessage;
            }
        }

        public float Progress
        {
            get
            {
                return GarveraService.ConnectedWith.UpdatesProgress;
            }
        }

        public bool DisplayCancelButton
        {
            get
            {
                // Cancel shows only while a software update or licence upgrade runs and the
                // machine reports it cancellable; with both flags false it stays hidden even if
                // cancellable.
                return (GarveraService.ConnectedWith.IsSoftwareUpdateInProgress || GarveraService.ConnectedWith.IsLicenceUpgradeInProgress) && GarveraService.ConnectedWith.IsUpdatesCancellable;
            }
        }

        public bool DisplayCloseButton
        {
            get
            {
                // Close shows once neither operation runs, whatever the cancellable flag says.
                return !GarveraService.ConnectedWith.IsSoftwareUpdateInProgress && !GarveraService.ConnectedWith.IsLicenceUpgradeInProgress;
            }
        }

        public readonly IGarveraServiceProxy GarveraService = Ioc.Default.GetRequiredService<IGarveraServiceProxy>();

        public UpdatesProgressViewModel()
        {
            // Subscribes to the machine instance ConnectedWith returns at construction time.
            GarveraService.ConnectedWith.PropertyChanged += ConnectedWith_PropertyChanged;
        }

        private void ConnectedWith_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Machine.UpdatesMessage))
            {
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Message)));
            }
            else if (e.PropertyName == nameof(Machine.UpdatesProgress))
            {
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Progress)));
            }
            else if (e.PropertyName == nameof(Machine.IsSoftwareUpdateInProgress) || e.PropertyName == nameof(Machine.IsLicenceUpgradeInProgress) || e.PropertyName == nameof(Machine.IsUpdatesCancellable))
            {
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(DisplayCancelButton)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(DisplayCloseButton)));
            }
        }
    }
}
