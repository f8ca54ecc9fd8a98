/*
 * Builds the URL of the remote setup page on the connected machine for a view to bind to, reading
 * the shared service proxy's ConnectedWith on every get.
 */
using ValvaVel.Models;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
namespace ValvaVel.ViewModels
{
    public class USBRemoteViewModel : ObservableRecipient
    {
        public string Link
        {
            get
            {
                // Reference comparison: only the Machine.DEFAULT instance itself yields an empty
                // string.
                if (!ReferenceEquals(GarveraService.ConnectedWith, Machine.DEFAULT))
                {
                    return "http://" + GarveraService.ConnectedWith.Ip + "/remote/setup.html";
                }
                else
                {
                    return "";
                }
            }
        }

        private readonly IGarveraServiceProxy GarveraService = Ioc.Default.GetRequiredService<IGarveraServiceProxy>();
    }
}
