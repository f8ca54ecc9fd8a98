/*
 * Supplies the fixed wording and button setup for a confirmation dialog that warns of an
 * irreversible reset requiring a reboot. Every display property returns a constant, whatever the
 * machine's state, so the dialog always shows both buttons and no link.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using ValvaVel.Models;

namespace ValvaVel.ViewModels
{
    public class MachineUpdateResetLicenceViewModel : ObservableObject
    {
        public readonly IGarveraServiceProxy GarveraService = Ioc.Default.GetRequiredService<IGarveraServiceProxy>();

        Machine _machine;

        public string Title => "Warning!";
        public string Message => $"You're about to perform a non-reversible action! Are you sure you want to continue? (reboot required)";
        public string OK_label => "RESET";
        public string Cancel_label => "Cancel";
        public bool OK_Display => true;
        public bool Cancel_Display => true;
        public string? Link => null;

        public Machine Machine => _machine;

        /// <summary>
        /// The machine is stored and exposed through Machine, so code holding this view model can
        /// reach the machine the reset applies to.
        /// </summary>
        public MachineUpdateResetLicenceViewModel(Machine machine)
        {
            this._machine = machine;
            this._machine.PropertyChanged += Machine_PropertyChanged;
        }

        private void Machine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

    }
}
