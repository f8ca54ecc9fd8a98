using ValvaVel.Models;
using Microsoft.Toolkit.Mvvm.Input;
using Microsoft.Toolkit.Mvvm.DependencyInjection;
using Microsoft.Toolkit.Mvvm.ComponentModel;
namespace ValvaVel.ViewModels
{
    public class VNCViewModel : ObservableRecipient
    {
        public string Link
        {
            get
            {
                if (!ReferenceEquals(GarveraService.ConnectedWith, Machine.DEFAULT))
                {
                    return "http://" + GarveraService.ConnectedWith.Ip + "/vnc.html";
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
