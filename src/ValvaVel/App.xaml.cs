/*
 * Registers one GarveraServiceProxy instance as the IGarveraServiceProxy singleton in Ioc.Default
 * before any window is created, then shows MainWindow and starts both automatic connections on
 * that same instance.
 */
using System.Windows;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using ValvaVel.Models;
using ValvaVel.Views;

namespace ValvaVel
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            GarveraServiceProxy garveraService = new GarveraServiceProxy();
            Ioc.Default.ConfigureServices(new ServiceCollection()
                .AddSingleton<IGarveraServiceProxy>(garveraService)
                .BuildServiceProvider());

            new MainWindow().Show();

            // Both auto-connect calls run on the instance registered above, so whatever resolves
            // IGarveraServiceProxy sees their results.
            garveraService.AutoConnect();
            garveraService.AutoConnectEuCon();
        }
    }
}
