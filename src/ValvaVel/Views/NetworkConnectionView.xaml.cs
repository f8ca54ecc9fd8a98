/*
 * A window for choosing a discovered machine. The search runs from Loaded until Closed. The
 * buttons check updates on all machines, start the update flow for the selected machine, or
 * connect to it and close the window.
 */
using System;
using System.Windows;
using ValvaVel.ViewModels;

namespace ValvaVel.Views
{
    public partial class NetworkConnectionView : Window
    {
        private readonly NetworkConnectionViewModel _viewModel = new NetworkConnectionViewModel();

        public NetworkConnectionView()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) => _viewModel.SearchGarveraMachines();
        private void Window_Closed(object sender, EventArgs e) => _viewModel.CloseSearchGarveraMachines();
        private void CheckUpdates_Click(object sender, RoutedEventArgs e) => _viewModel.GarveraService.CheckAllUpdates();
        private void Update_Click(object sender, RoutedEventArgs e) => MachineUpdateView.Open(_viewModel.SelectedMachine, this);

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.GarveraService.Connect(_viewModel.SelectedMachine);
            // Closing raises Closed, which stops the machine search started on Loaded.
            Close();
        }
    }
}
