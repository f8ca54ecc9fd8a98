/*
 * A dialog that takes a target IP. On Connect it builds a Machine with only the ip, name and
 * connection mode filled in, passes it to the service's Connect, and closes.
 */
using System.Windows;
using ValvaVel.Models;
using ValvaVel.ViewModels;

namespace ValvaVel.Views
{
    public partial class IpConnectionView : Window
    {
        private readonly IpConnectionViewModel _viewModel = new IpConnectionViewModel();

        public IpConnectionView()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Legacy machines answer in Telnet on port 44100, the form IpConnectionViewModel reads back.
            string ip = _viewModel.LegacyMode ? _viewModel.TargetMachineIp + ":44100" : _viewModel.TargetMachineIp;
            Machine.ConnexionMode mode = _viewModel.LegacyMode ? Machine.ConnexionMode.Telnet : Machine.ConnexionMode.WebSocket;
            // The name is the bare IP without the port suffix. Srpid and classId are 0, so Has
            // gives false for every functionality until those values are set.
            _viewModel.GarveraService.Connect(new Machine("", ip, _viewModel.TargetMachineIp, 0, mode, "", 0, 0, "", "", 0, "", ""));
            Close();
        }
    }
}
