/*
 * Fills the manual IP connection form from the last machine saved as JSON in the application
 * settings, and reports whether the typed address passes Machine.ValidateIPv4. AutoConnect reads
 * and writes a settings flag directly.
 */
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using ValvaVel.Models;

namespace ValvaVel.ViewModels
{
    public class IpConnectionViewModel : ObservableRecipient
    {
        public readonly IGarveraServiceProxy GarveraService = Ioc.Default.GetRequiredService<IGarveraServiceProxy>();
        private string _targetMachineIp;
        private bool _legacyMode = false;

        public IpConnectionViewModel()
        {
            string lastMachineJson = Properties.Settings.Default.lastMachine;
            // Any exception while deserializing or reading the saved machine, such as malformed
            // JSON, is swallowed, and the form then starts with no address.
            try
            {
                Machine lastMachine = JsonConvert.DeserializeObject<Machine>(lastMachineJson);

                if (lastMachine != null)
                {
                    string lastMachineIp = lastMachine.Ip;
                    if (lastMachineIp.Contains(string.Format(":{0}", 44100)))
                    {
                        lastMachineIp = lastMachineIp.Split(':')[0];
                        LegacyMode = true;
                    }
                    TargetMachineIp = lastMachineIp;
                }
            }
            catch (Exception)
            {
            }
        }

        public string TargetMachineIp
        {
            get => _targetMachineIp;
            set
            {
                // Validity is derived from the address, so it is raised on every assignment.
                SetProperty(ref _targetMachineIp, value);
                OnPropertyChanged(new PropertyChangedEventArgs("TargetMachineIpIsValid"));
            }
        }

        public bool TargetMachineIpIsValid
        {
            get => Machine.ValidateIPv4(TargetMachineIp);
        }

        public bool AutoConnect
        {
            get
            {
                return Properties.Settings.Default.autoConnect;
            }
            set
            {
                // Saved at once, so the choice survives a restart.
                Properties.Settings.Default.autoConnect = value;
                Properties.Settings.Default.Save();
            }
        }

        public bool LegacyMode
        {
            get => _legacyMode;
            set => SetProperty(ref _legacyMode, value);
        }
    }
}
