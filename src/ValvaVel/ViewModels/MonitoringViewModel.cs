/*
 * Chooses the URL shown in the monitoring web view. The choice depends on whether the connected
 * machine is initialized, whether it has GUI access, and what the proxy's IsST2Hifi returns. The
 * view model subscribes to the proxy, and on each ConnectedWith change it subscribes to the new
 * machine. Link is recomputed only when that machine raises IsInitialized.
 */
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using ValvaVel.Models;
using ValvaVel.Views;

namespace ValvaVel.ViewModels
{
    public class MonitoringViewModel : ObservableRecipient
    {
        public readonly IGarveraServiceProxy GarveraService = Ioc.Default.GetRequiredService<IGarveraServiceProxy>();
        private string _link = "";

        public MonitoringViewModel()
        {
            GarveraService.PropertyChanged += GarveraService_PropertyChanged;
        }

        public string Link
        {
            get => _link;
            set => SetProperty(ref _link, value);
        }

        private void GarveraService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ConnectedWith")
            {
                GarveraService.ConnectedWith.PropertyChanged += ConnectedWith_PropertyChanged;
                OnPropertyChanged(new PropertyChangedEventArgs("IsInitialized"));
            }
        }

        private void ConnectedWith_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Initialized with GUI access gives the machine's /vnc.html on ST2Hifi, or its root
            // page otherwise. Initialized without GUI access gives a local no_webview page and
            // opens the remote command view on ST2Hifi, or /vnc.html otherwise. Not initialized
            // gives a local blank page.
            if (e.PropertyName == "IsInitialized")
            {
                if (GarveraService.ConnectedWith.IsInitialized)
                {
                    if (GarveraService.ConnectedWith.Has(Machine.Functionnality.GUI_Access))
                    {
                        if (GarveraService.IsST2Hifi())
                        {
                            Link = "http://" + GarveraService.ConnectedWith.Ip + "/vnc.html";
                        }
                        else
                        {
                            Link = "http://" + GarveraService.ConnectedWith.Ip;
                        }
                    }
                    else
                    {
                        if (GarveraService.IsST2Hifi())
                        {
                            // Local pages are built from the current working directory, so they
                            // resolve only when that directory contains Resources/Html.
                            string basePath = Directory.GetCurrentDirectory();
                            Link = string.Format("file:///{0}/Resources/Html/no_webview.htm", basePath);
                            // Dispatcher.Invoke runs the send on the UI thread and blocks until it
                            // returns, so recipients handle the message on the UI thread whatever
                            // thread raised the machine event.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                WeakReferenceMessenger.Default.Send(new OpenRemoteCommandViewMessage(default(OpenRemoteCommandViewData)));
                            }));
                        }
                        else
                        {
                            Link = "http://" + GarveraService.ConnectedWith.Ip + "/vnc.html";
                        }
                    }
                }
                else
                {
                    String basePath = Directory.GetCurrentDirectory();
                    Link = string.Format("file:///{0}/Resources/Html/blank.htm", basePath);
                }
            }
        }
    }
}
