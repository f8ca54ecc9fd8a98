/*
 * Tests for the Machine model and for IpConnectionViewModel. They check that a JSON round trip
 * keeps a machine's identity fields, mute flag and presets, and that derived members follow their
 * sources and raise change notifications. They also cover IPv4 validation, class-based
 * functionalities, and prefilling the IP connection view model from a machine saved in application
 * settings. Most tests start from a fresh machine built by Nova, but the last test writes the
 * shared lastMachine setting.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ValvaVel.Models;
using ValvaVel.Properties;
using ValvaVel.ViewModels;
using Xunit;

namespace ValvaVel.Tests
{
    public class MachineTests
    {
        private static Machine Nova()
        {
            // The round-trip test expects these arguments back as HostName, Ip, Name, Srpid,
            // ConnectMode, Model, SystemType, SystemRelease, ModelName and ProductId, with ClassId
            // reading as Nova.
            return new Machine("Nova64.local.", "127.0.0.2", "Nova-64", 0x01600040, Machine.ConnexionMode.Telnet, "",
                64, 22, "Nova", "Nova", 0x01600040, "FIELD", "1.0.7");
        }

        [Fact]
        public void ComesBackWholeFromJson()
        {
            Machine machine = Nova();
            machine.IsMuted = true;
            machine.Presets.Add(new KeyValueObject(2, "Film"));

            // Serializing and then deserializing yields a separate instance, so the asserts below
            // see only what survives the JSON form.
            Machine copy = JsonConvert.DeserializeObject<Machine>(JsonConvert.SerializeObject(machine));

            Assert.Equal(("Nova64.local.", "127.0.0.2", "Nova-64", 0x01600040, Machine.ConnexionMode.Telnet, Machine.GtpType.Nova, 64),
                (copy.HostName, copy.Ip, copy.Name, copy.Srpid, copy.ConnectMode, copy.ClassId, copy.Model));
            Assert.Equal(("FIELD", "1.0.7", "Nova", 0x01600040), (copy.SystemType, copy.SystemRelease, copy.ModelName, copy.ProductId));
            Assert.True(copy.IsMuted);
            Assert.Equal("Film", Assert.Single(copy.Presets).Name);
        }

        [Fact]
        public void DerivedMembersFollowTheirSourcesAndAreRaised()
        {
            Machine machine = Nova();
            List<string> raised = new List<string>();
            machine.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            machine.ListeningFormats.Add(new UnsignedKeyValueObject(3, "7.1.4"));

            machine.CurrentListeningFormatId = 3;
            machine.SoftwareUpdateMessage = "Downloading update 50%";
            machine.LicenceUpgradeMessage = "Fetch licence failed !";
            machine.LicenceUpgradeProgress = 1f;

            Assert.Equal("7.1.4", machine.CurrentListeningFormat.Name);
            // With the licence message and progress set, the combined pair reports licence values;
            // once software progress becomes 0.5, the software message and progress take over.
            Assert.Equal(("Fetch licence failed !", 1f), (machine.UpdatesMessage, machine.UpdatesProgress));
            machine.SoftwareUpdateProgress = 0.5f;
            Assert.Equal(("Downloading update 50%", 0.5f), (machine.UpdatesMessage, machine.UpdatesProgress));
            Assert.Contains(nameof(Machine.CurrentListeningFormat), raised);
            // Four UpdatesMessage notifications are expected, matching the four update message and
            // progress assignments above.
            Assert.Equal(4, raised.FindAll(name => name == nameof(Machine.UpdatesMessage)).Count);

            // For the Nova class the displayed version is SystemRelease; after switching to DMon
            // it follows Version instead.
            Assert.Equal("1.0.7", machine.DisplayVersion);
            machine.ClassId = Machine.GtpType.DMon;
            machine.Version = "4.2.2.34";
            Assert.Equal("4.2.2.34", machine.DisplayVersion);
            Assert.Contains(nameof(Machine.DisplayVersion), raised);

            // "FIELD" maps to index 0, and an unrecognised system type gives -1.
            Assert.Equal(0, machine.GetSystemTypeIndex);
            machine.SystemType = "OTHER";
            Assert.Equal(-1, machine.GetSystemTypeIndex);
            Assert.Contains(nameof(Machine.GetSystemTypeIndex), raised);
        }

        /// <summary>
        /// Only four dot-separated decimal parts, each from 0 to 255, pass; a port suffix, letters,
        /// empty or null input fail.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.1", true)]
        [InlineData("255.255.255.255", true)]
        [InlineData("256.0.0.1", false)]
        [InlineData("127.0.1", false)]
        [InlineData("127.0.0.1.5", false)]
        [InlineData("a.b.c.d", false)]
        [InlineData("127.0.0.2:44100", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void ValidatesIPv4(string ip, bool valid)
        {
            Assert.Equal(valid, Machine.ValidateIPv4(ip));
        }

        [Fact]
        public void FunctionnalitiesComeFromTheClass()
        {
            Machine machine = Nova();
            Assert.True(machine.Has(Machine.Functionnality.GUI_Access));
            Assert.True(machine.Has(Machine.Functionnality.LiveMeters));
            // Changing ClassId alone changes the available functionalities, such as gaining VNC
            // and losing GUI_Access.
            machine.ClassId = Machine.GtpType.DMon;
            Assert.True(machine.Has(Machine.Functionnality.VNC));
            Assert.False(machine.Has(Machine.Functionnality.GUI_Access));
            Assert.False(Machine.DEFAULT.Has(Machine.Functionnality.VNC));
        }

        [Fact]
        public void IpConnectionPrefillsASavedLegacyMachine()
        {
            // The saved machine is created from an address with a port, and the view model is
            // expected to show the bare address with legacy mode on.
            Settings.Default.lastMachine = JsonConvert.SerializeObject(Garvera.NewMachine("127.0.0.4:44100", Machine.ConnexionMode.Telnet));

            IpConnectionViewModel viewModel = new IpConnectionViewModel();

            Assert.Equal("127.0.0.4", viewModel.TargetMachineIp);
            Assert.True(viewModel.LegacyMode);
            Assert.True(viewModel.TargetMachineIpIsValid);
        }
    }
}
