/*
 * End-to-end tests. Each one drives view models and the shared GarveraServiceProxy against the
 * machines listed in GarveraNetwork.json, then checks what the program would show. Answers arrive
 * asynchronously, so a test usually acts and then calls Garvera.Wait for the expected state rather
 * than asserting at once. Tests that need a machine connect to it themselves, because an earlier
 * test may have left another machine connected. Several tests set back the settings, mute, meters
 * and EuCon state they change.
 */
using System.Collections.Generic;
using System.Linq;
using ValvaVel.Models;
using ValvaVel.Properties;
using ValvaVel.ViewModels;
using Xunit;

namespace ValvaVel.Tests
{
    // One test a job of the program, through its view models, GarveraServiceProxy and the bridge stand-in.
    public class JobTests
    {
        private static readonly GarveraServiceProxy Proxy = Garvera.Proxy;

        private static NetworkConnectionViewModel Search()
        {
            // ValvaVelBridging reports the machines one at a time, about 100 ms apart, and each
            // report carries the list found so far. That is why the wait is for all three.
            NetworkConnectionViewModel search = new NetworkConnectionViewModel();
            search.SearchGarveraMachines();
            Garvera.Wait(() => search.Machines.Length == 3, "the three machines of the network");
            return search;
        }

        private static void Disconnect()
        {
            Proxy.Disconnect();
            // ConnectedWith returns to the Machine.DEFAULT instance once the disconnection is
            // reported, so the wait compares by reference.
            Garvera.Wait(() => ReferenceEquals(Proxy.ConnectedWith, Machine.DEFAULT), "the disconnection");
        }

        [Fact]
        public void FindsTheMachinesOfTheNetworkSortedByName()
        {
            NetworkConnectionViewModel search = Search();

            // The expected list is in name order whatever order the scan reports, so sorting is
            // checked here.
            Assert.Equal(new[] { "D-Mon-22", "Nova-16", "Nova-64" }, search.Machines.Select(machine => machine.Name));
            Assert.False(search.MachinesIsEmpty);
            // In that sorted order, index 2 is Nova-64.
            search.SelectedMachine = search.Machines[2];
            Assert.True(search.SelectedMachineIsValid);
            search.CloseSearchGarveraMachines();
            Assert.False(search.ScanLocalNetworkIsRunning);

            // Closing stops the scan and a new search starts it again. The last close leaves no
            // scan running for later tests.
            search.SearchGarveraMachines();
            Assert.True(search.ScanLocalNetworkIsRunning);
            search.CloseSearchGarveraMachines();
        }

        [Fact]
        public void SaysWhenNoMachineIsFoundOrNoDnsSdServiceRuns()
        {
            // With an empty machine list the scan succeeds but finds nothing. NotFound gets up to
            // 8 s instead of the default 5 s.
            Garvera.WithNetwork("{ \"machines\": [] }", () =>
            {
                NetworkConnectionViewModel search = new NetworkConnectionViewModel();
                search.SearchGarveraMachines();
                Garvera.Wait(() => search.NotFound, "NotFound", 8000);
                Assert.True(search.MachinesIsEmpty);
                Assert.False(Proxy.ScanLocalNetworkIsRunning);
                search.CloseSearchGarveraMachines();
            });
            // With the file removed, the scan request fails during the call, so the message is
            // checked without waiting.
            Garvera.WithNetwork(null, () =>
            {
                NetworkConnectionViewModel search = new NetworkConnectionViewModel();
                search.SearchGarveraMachines();
                Assert.StartsWith("Failed to browse network: Bonjour service not running.", Proxy.Message);
                search.CloseSearchGarveraMachines();
            });
        }

        [Fact]
        public void ConnectsByIpInWebSocketOrLegacyTelnet()
        {
            Settings.Default.lastMachine = "";
            IpConnectionViewModel byIp = new IpConnectionViewModel { TargetMachineIp = "127.0.0.3" };
            Assert.True(byIp.TargetMachineIpIsValid);

            Garvera.Connect(byIp.TargetMachineIp);
            Assert.Equal("Connected with 127.0.0.3", Proxy.Message);

            // ValvaVelBridging matches only the part before the colon, so ":44100" still finds the
            // D-Mon-22 at 127.0.0.4.
            Machine legacy = Garvera.NewMachine("127.0.0.4:44100", Machine.ConnexionMode.Telnet, "D-Mon-22");
            Proxy.Connect(legacy);
            Garvera.Wait(() => legacy.IsInitialized, "the legacy machine");
            // A Telnet connection is shown as Legacy Mode in the message.
            Assert.Equal("Connected with D-Mon-22 (Legacy Mode)", Proxy.Message);
        }

        [Fact]
        public void RetriesInTelnetThenFailsWhenNothingAnswersAtTheIp()
        {
            Machine nobody = Garvera.NewMachine("127.0.0.9");
            Proxy.Connect(nobody);

            // The text in parentheses is the error ValvaVelBridging returns, placed after the
            // program's own message.
            Garvera.Wait(() => Proxy.Message == "An error occured while connected to Garvera machine ! (no Garvera machine answers at 127.0.0.9)",
                "the error message");
            // Status 102 together with Telnet mode shows that the last attempt was the Telnet
            // retry. ValvaVelBridging gives 102 for every mode other than 0, and 105 for mode 0.
            Assert.Equal((102, Machine.ConnexionMode.Telnet), (nobody.SocketStatusCode, nobody.ConnectMode));
            Assert.False(nobody.IsConnected);
        }

        [Fact]
        public void ConnectsToAFoundMachineAndReconnectsAtTheNextStartWhenAutoConnectIsOn()
        {
            // HasLastMachine must be false for an empty lastMachine and for a null one.
            Settings.Default.lastMachine = "";
            Assert.False(Proxy.HasLastMachine());
            Settings.Default.lastMachine = null;
            Assert.False(Proxy.HasLastMachine());
            NetworkConnectionViewModel search = Search();
            search.AutoConnect = true;
            // Calling AutoConnect with no remembered machine must neither fail nor reset the
            // setting.
            Proxy.AutoConnect();
            Assert.True(search.AutoConnect);
            search.SelectedMachine = search.Machines.Single(machine => machine.Name == "Nova-64");
            search.CloseSearchGarveraMachines();

            Proxy.Connect(search.SelectedMachine);
            Garvera.Wait(() => search.SelectedMachine.IsInitialized, "the connection");
            Assert.Equal("Connected with Nova-64", Proxy.Message);
            // Connecting stores the machine, so it is now remembered.
            Assert.True(Proxy.HasLastMachine());

            search.AutoConnect = false;
            Disconnect();
            // With AutoConnect off the call does nothing, and the proxy stays on Machine.DEFAULT.
            Proxy.AutoConnect();
            Assert.Same(Machine.DEFAULT, Proxy.ConnectedWith);

            search.AutoConnect = true;
            Proxy.AutoConnect();
            Garvera.Wait(() => Proxy.ConnectedWith.IsInitialized, "the reconnection");
            Assert.Equal(("Nova-64", "127.0.0.2"), (Proxy.ConnectedWith.Name, Proxy.ConnectedWith.Ip));
            // Set back to off so later tests start without auto-connect.
            search.AutoConnect = false;
        }

        [Fact]
        public void Disconnects()
        {
            Machine machine = Garvera.Connect("127.0.0.2", "Nova-64");

            Disconnect();

            Assert.Equal("You have been disconnected from Nova-64", Proxy.Message);
            Assert.False(machine.IsConnected);
            Assert.False(machine.IsInitialized);
        }

        [Fact]
        public void ShowsTheConnectionAndMachineStatus()
        {
            GatewayStatusViewModel status = new GatewayStatusViewModel();
            MainViewModel main = new MainViewModel();
            List<string> raised = new List<string>();
            // The handler may run on another thread while the test runs, hence the lock around the
            // list.
            status.PropertyChanged += (sender, e) => { lock (raised) raised.Add(e.PropertyName); };

            Garvera.Connect("127.0.0.2", "Nova-64");
            // Nova-64 runs 1.0.7 and 1.1.0 is offered. The update check arrives after the rest of
            // the connection state, so waiting for it also covers the other texts.
            Garvera.Wait(() => status.UpdatesStatusText == "Software available 1.1.0", "the update check");

            Assert.True(main.IsConnected && main.IsInitialized && status.IsConnected && status.IsInitialized);
            Assert.Equal("Connected to: Nova-64\nIp Address: 127.0.0.2", status.ConnectionStatusText);
            Assert.Equal(("1.0.7", "Locked"), (status.ConnectedWith.DisplayVersion, status.ConnectedWith.ClockStatus));
            Assert.Contains(nameof(GatewayStatusViewModel.ConnectionStatusText), raised);
            Assert.Contains(nameof(GatewayStatusViewModel.UpdatesStatusText), raised);
            Disconnect();
            Assert.Equal("Disconnected", status.ConnectionStatusText);
        }

        [Fact]
        public void MutesDimsAndTalksBackAsTheMachineReports()
        {
            MainViewModel main = new MainViewModel();
            Garvera.Connect("127.0.0.2");

            // The chained assignment sets all four states through the view model. The waits then
            // check the states the machine reports back.
            main.IsMuted = main.IsDimed = main.IsTalkback = main.IsTalkback2 = true;
            Garvera.Wait(() => main.IsMuted && main.IsDimed && main.IsTalkback && main.IsTalkback2, "the four states on");
            main.IsMuted = main.IsDimed = main.IsTalkback = main.IsTalkback2 = false;
            Garvera.Wait(() => !main.IsMuted && !main.IsDimed && !main.IsTalkback && !main.IsTalkback2, "the four states off");
        }

        [Fact]
        public void RemoteCommandsShowWhatTheMachineReportsBack()
        {
            Machine machine = Garvera.Connect("127.0.0.2");
            RemoteCommandViewModel remote = new RemoteCommandViewModel(machine);
            List<string> raised = new List<string>();
            remote.PropertyChanged += (sender, e) => { lock (raised) raised.Add(e.PropertyName); };
            Assert.Equal(("-20.0", "dB", 10f, "PCM"), (remote.DisplayVolume, remote.DisplayVolumeUnit, remote.MaxVolume, remote.CurrentCodecAndCurrentUpmixer));

            Proxy.SetVolume(-30);
            Garvera.Wait(() => remote.DisplayVolume == "-30.0", "the volume set");
            Garvera.Wait(() => { lock (raised) return raised.Contains(nameof(RemoteCommandViewModel.DisplayVolumeUnit)); }, "DisplayVolumeUnit raised");
            Proxy.SetVolumeStepUp();
            // One step up from -30.0 gives -29.5, so a step is 0.5 dB.
            Garvera.Wait(() => remote.DisplayVolume == "-29.5", "the volume a step up");
            // ValvaVelBridging clamps 50 to the machine's volumeMax, so 10.0 is shown.
            Proxy.SetVolume(50);
            Garvera.Wait(() => remote.DisplayVolume == "10.0", "the volume at its maximum");
            // This machine's reference volume is -18 dB.
            Proxy.SetVolumeRef();
            Garvera.Wait(() => remote.DisplayVolume == "-18.0", "the reference volume");

            Proxy.SetBypass(true);
            Proxy.LoadPreset(2);
            Proxy.LoadProfile(2);
            Proxy.SetListeningFormat(3);
            // In this machine's lists, preset 2, profile 2 and format 3 are named Film, Studio B
            // and 7.1.4. A single wait covers all four answers.
            Garvera.Wait(() => remote.IsBypassed && remote.CurrentPreset.Name == "Film" && remote.CurrentProfil.Name == "Studio B"
                && remote.CurrentListeningFormat?.Name == "7.1.4", "bypass, preset, profile and format");

            remote.TogglePresetsCommand.Execute(null);
            Assert.True(remote.TogglePresets);
            // Opening one list closes the others, so after the formats toggle the presets list is
            // off again.
            remote.ToggleListeningFormatsCommand.Execute(null);
            Assert.Equal((false, false, true), (remote.TogglePresets, remote.ToggleProfils, remote.ToggleListeningFormats));
        }

        [Fact]
        public void LinksToTheConnectedMachinesVncAndUsbRemote()
        {
            Garvera.Connect("127.0.0.2");
            MainViewModel main = new MainViewModel();
            Assert.True(main.HasGUIAccess && main.HasVNC);
            // Both links are built from the connected machine's ip.
            Assert.Equal("http://127.0.0.2/vnc.html", new VNCViewModel().Link);
            Assert.Equal("http://127.0.0.2/remote/setup.html", new USBRemoteViewModel().Link);

            Garvera.Connect("127.0.0.4");
            Assert.True(main.HasVNC);
            Assert.False(main.HasGUIAccess || main.HasLiveMeters);

            Disconnect();
            // With no machine connected both links are empty, and MainWindow's OpenLink skips
            // empty links.
            Assert.Equal("", new VNCViewModel().Link);
            Assert.Equal("", new USBRemoteViewModel().Link);
        }

        [Fact]
        public void ShowsLiveMetersThatFollowVolumeAndMute()
        {
            Garvera.Connect("127.0.0.2");
            Assert.True(new MainViewModel().HasLiveMeters);

            Proxy.ListenAudioMeters(true, false);
            // The finally block stops listening and unmutes, so a failure leaves no meters running
            // and no machine muted for later tests.
            try
            {
                // The file lists six meter labels. In ValvaVelBridging channel i reads volume −
                // 3·i dB, so at -20 dB channel 0 reads -20 and channel 1 reads -23.
                Garvera.Wait(() => Proxy.AudioMetersChannels == 6 && Proxy.AudioMeters.Length == 6 && Proxy.AudioMeters[0].RmsDb == -20f, "six meters");
                Assert.Equal(new[] { "L", "R", "C", "Lfe", "Ls", "Rs" }, Proxy.AudioMeters.Select(meter => meter.Label));
                Proxy.SetMute(true);
                // While muted, every channel reads the -127 dB floor.
                Garvera.Wait(() => Proxy.AudioMeters.All(meter => meter.RmsDb == -127f), "the meters muted");
            }
            finally
            {
                Proxy.ListenAudioMeters(false, false);
                Proxy.SetMute(false);
            }
        }

        [Fact]
        public void RunsEuConAndKeepsTheSetting()
        {
            MainViewModel main = new MainViewModel();
            GatewayStatusViewModel status = new GatewayStatusViewModel();
            main.EnableEuCon = false;
            // With EnableEuCon off, AutoConnectEuCon must leave EuCon unloaded even though the
            // library exists.
            Proxy.AutoConnectEuCon();
            Assert.True(main.IsEuConLibraryExist);
            Assert.False(status.IsEuConLoaded);

            main.EnableEuCon = true;
            // Turning the option on loads EuCon and stores the setting. The status text then
            // carries the version the library reports.
            Garvera.Wait(() => status.IsEuConLoaded, "EuCon loaded");
            Assert.Equal("EuCon\nVersion: 2.2.1", status.EuConStatusText);
            Assert.True(Settings.Default.enableEuCon);

            main.EnableEuCon = false;
            Garvera.Wait(() => !status.IsEuConLoaded, "EuCon terminated");
            Assert.Equal("EuCon", status.EuConStatusText);

            Settings.Default.enableEuCon = true;
            // With the stored setting on, AutoConnectEuCon loads EuCon during the call, with no
            // wait.
            Proxy.AutoConnectEuCon();
            Assert.True(status.IsEuConLoaded);
            // Left off for later tests.
            main.EnableEuCon = false;
        }

        [Fact]
        public void ChecksForNewSoftwareAndLicenceUpgrades()
        {
            Machine dMon = Garvera.Connect("127.0.0.4");
            MachineUpdateStatusViewModel software = new MachineUpdateStatusViewModel(dMon);
            Garvera.Wait(() => dMon.NewSoftwareVersion == "4.2.3.0", "the D-Mon's check");
            Assert.Equal("A new version of machine Software is available!", software.Title);
            Assert.StartsWith("Download", software.OK_label);

            Machine nova = Garvera.Connect("127.0.0.3");
            MachineUpdateStatusViewModel licence = new MachineUpdateStatusViewModel(nova);
            Garvera.Wait(() => nova.IsSoftwareUpdateUpToDate && nova.IsLicenceUpgradeAvailable, "the Nova's check");
            Assert.Equal(("A new Licence upgrade is available!", "Upgrade", true), (licence.Title, licence.OK_label, licence.Cancel_Display));
        }

        [Fact]
        public void PerformsAnUpdateStepByStepAfterACancelledOne()
        {
            // Emptying the cache first makes this update download again, so its download steps and
            // their progress are reported.
            Proxy.ClearCache();
            Machine nova = Garvera.Connect("127.0.0.2");
            GatewayStatusViewModel gateway = new GatewayStatusViewModel();
            MachineUpdateStatusViewModel status = new MachineUpdateStatusViewModel(nova);
            Garvera.Wait(() => status.OK_label == "Download and Install", "the update offered");

            MachineUpdateProgressViewModel progress = new MachineUpdateProgressViewModel(nova);
            Proxy.PerformUpdates(nova);
            Garvera.Wait(() => progress.DisplayCancelButton && progress.IsUpdatesCancellable && gateway.DisplayProgressView, "a cancellable update");
            // Cancelling stops the update at its next step with code 125, the error
            // ValvaVelBridging sends for a cancelled update. The version stays at 1.0.7.
            gateway.PerformUpdatesProgressCancel();
            Garvera.Wait(() => nova.SoftwareUpdateMessage == "An error has occurred ! (code:125)", "the update stopped");
            Assert.True(progress.DisplayCloseButton);
            Assert.Equal("An error has occurred ! (code:125)", progress.Message);
            Assert.Equal("1.0.7", nova.DisplayVersion);

            List<(string, float)> steps = new List<(string, float)>();
            // Message and progress are recorded at every property change, so the test can check
            // afterwards which steps were shown.
            progress.PropertyChanged += (sender, e) => { lock (steps) steps.Add((progress.Message, progress.Progress)); };
            Proxy.PerformUpdates(nova);
            // The second run goes through to the install. The longer wait covers the whole
            // sequence of 100 ms steps.
            Garvera.Wait(() => nova.IsSoftwareUpdateUpToDate, "the new release running", 10000);

            // Progress 0.5 appears both while downloading and while installing, each time with its
            // own message.
            Assert.Contains(("Downloading update 50%", 0.5f), steps);
            Assert.Contains(("Install update 100%", 1f), steps);
            Assert.Contains(("Installing update ...", 0.5f), steps);
            Assert.Equal(("Software available", "1.1.0"), (progress.Message, nova.DisplayVersion));
            Assert.Equal("Your Garvera is up to date!", status.Title);
            // When the update has finished, the progress window is no longer asked for.
            Assert.False(gateway.DisplayProgressView);
        }

        [Fact]
        public void TheLicenceServerRefusesTheUpgrade()
        {
            Machine nova = Garvera.Connect("127.0.0.3");
            GatewayStatusViewModel gateway = new GatewayStatusViewModel();
            // This machine needs no software update, so only the licence step runs when updating.
            Garvera.Wait(() => nova.LicenceUpgradeMessage == "Licence Upgrade available.  (Necessary)", "the licence upgrade offered");
            Assert.True(nova.IsSoftwareUpdateUpToDate && nova.IsLicenceUpgradeAvailable && nova.IsCMKRefreshRequired);

            UpdatesProgressViewModel progress = new UpdatesProgressViewModel();
            Proxy.PerformUpdates(nova);

            // The licence request is always refused, so the message turns to failure and the
            // upgrade is no longer in progress.
            Garvera.Wait(() => nova.LicenceUpgradeMessage == "Fetch licence failed !", "the licence refused");
            Assert.False(nova.IsLicenceUpgradeInProgress);
            // The gateway status and the progress view model show the same failure text.
            Assert.Equal(("Fetch licence failed !", "Fetch licence failed !"), (gateway.UpdatesStatusText, progress.Message));
        }

        [Fact]
        public void TheDownloadFillsTheUpdateCacheUntilItIsCleared()
        {
            MainViewModel main = new MainViewModel();
            Machine nova = Garvera.Connect("127.0.0.2");
            Garvera.Wait(() => nova.NewSoftwareVersion != null, "the update check");
            // The cache is emptied after the check, so Clear is disabled before the download.
            Proxy.ClearCache();
            Assert.False(main.IsClearCacheEnabled);

            Proxy.PerformUpdates(nova);
            // 250 MB is the size of the release in the network file, added to the cache when the
            // download step ends.
            Garvera.Wait(() => main.ClearCache == "_Clear software update cache (250 MB)", "the download cached");
            // Cancelling after the download leaves the cache filled, so Clear stays enabled.
            Proxy.CancelUpdates(nova);
            Assert.True(main.IsClearCacheEnabled);
            Garvera.Wait(() => !nova.IsSoftwareUpdateInProgress, "the update stopped");

            // Clearing the cache removes the size from the label and disables the command.
            Proxy.ClearCache();
            Assert.False(main.IsClearCacheEnabled);
            Assert.Equal("_Clear software update cache", main.ClearCache);
        }

        [Fact]
        public void BacksUpTheMachineOrCancels()
        {
            Machine nova = Garvera.Connect("127.0.0.2");

            // A backup reports progress in steps of 20%, about 100 ms apart, then completes with
            // progress 1.
            Proxy.Backup(nova);
            Garvera.Wait(() => nova.IsBackuping, "the backup");
            Garvera.Wait(() => nova.BackupMessage == "Backup of Nova-64 completed", "the end of the backup");
            Assert.Equal((false, 1f), (nova.IsBackuping, nova.BackupProgress));

            Proxy.Backup(nova);
            Garvera.Wait(() => nova.IsBackuping, "the second backup");
            // Cancelling while the backup runs stops it at its next step with the cancelled
            // message.
            Proxy.CancelAllBackups();
            Garvera.Wait(() => nova.BackupMessage == "Backup of Nova-64 cancelled", "the cancellation");
            Assert.False(nova.IsBackuping);
        }
    }
}
