/*
 * A remote control window for one machine. Its buttons send volume step, volume reference, and
 * mute, dim and bypass commands through the service exposed by RemoteCommandViewModel, and
 * selecting an item in a list loads a preset or profile or sets the listening format.
 */
using System.Windows;
using System.Windows.Controls;
using ValvaVel.Models;
using ValvaVel.ViewModels;

namespace ValvaVel.Views
{
    public partial class RemoteCommandView : Window
    {
        private readonly RemoteCommandViewModel _viewModel;

        public RemoteCommandView(Machine machine)
        {
            InitializeComponent();
            _viewModel = new RemoteCommandViewModel(machine);
            DataContext = _viewModel;
        }

        private IGarveraServiceProxy GarveraService => _viewModel.GarveraService;

        private void VolumeDown_Click(object sender, RoutedEventArgs e) => GarveraService.SetVolumeStepDown();
        private void VolumeUp_Click(object sender, RoutedEventArgs e) => GarveraService.SetVolumeStepUp();
        private void VolumeRef_Click(object sender, RoutedEventArgs e) => GarveraService.SetVolumeRef();
        /// <summary>
        /// The value sent is the inverse of the view model's current flag, so the service receives
        /// a target state rather than a toggle. The same applies to Dim and Bypass.
        /// </summary>
        private void Mute_Click(object sender, RoutedEventArgs e) => GarveraService.SetMute(!_viewModel.IsMuted);
        private void Dim_Click(object sender, RoutedEventArgs e) => GarveraService.SetDim(!_viewModel.IsDimed);
        private void Bypass_Click(object sender, RoutedEventArgs e) => GarveraService.SetBypass(!_viewModel.IsBypassed);

        /// <summary>
        /// The type pattern skips a cleared selection, where SelectedItem is null, so deselecting
        /// sends nothing. The same holds in the two handlers below.
        /// </summary>
        private void Presets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ListBox)sender).SelectedItem is KeyValueObject preset)
            {
                GarveraService.LoadPreset(preset.Id);
            }
        }

        private void Profils_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ListBox)sender).SelectedItem is KeyValueObject profil)
            {
                GarveraService.LoadProfile(profil.Id);
            }
        }

        /// <summary>
        /// Only UnsignedKeyValueObject items match here, so a KeyValueObject in this list would be
        /// ignored.
        /// </summary>
        private void ListeningFormats_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ListBox)sender).SelectedItem is UnsignedKeyValueObject format)
            {
                GarveraService.SetListeningFormat(format.Id);
            }
        }
    }
}
