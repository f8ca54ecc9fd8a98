// STAND-IN for Garvera.ValvaVelBridging, the maker's native bridge, which cannot be had here.
// It plays what the bridge talks to: the Garvera machines on the local network (read from
// GarveraNetwork.json beside the program, all at loopback addresses), the update server, the
// licence server (which always refuses) and the EuCon library. Each call is answered as they
// would answer it, through the callbacks the proxy registers, with the JSON messages the proxy parses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using ValvaVel.Models;

#pragma warning disable CS0649 // the fields are filled from GarveraNetwork.json

namespace Garvera
{
    internal static unsafe class ValvaVelBridging
    {
        private const string EuConVersion = "2.2.1";
        private const int StepDelay = 100;
        private const int ECANCELED = 125;
        private static readonly double[] ProgressSteps = { 0.25, 0.5, 0.75, 1.0 };

        private class StubMachine
        {
            public string hostName, ip, name, version, type, modelName, systemType, systemRelease, codec, upmixer;
            public int srpid, classId, model, samplingRate, currentPreset, currentProfil;
            public uint listeningFormat;
            public bool st2Hifi, licenceUpgrade, cmkRefreshRequired, isMuted, isDimed, isBypassed, isTalkback, isTalkback2;
            public float volume, volumeMin, volumeMax, volumeReference;
            public List<KeyValueObject> presets = new List<KeyValueObject>(), profiles = new List<KeyValueObject>();
            public List<UnsignedKeyValueObject> listeningFormats = new List<UnsignedKeyValueObject>();
            public List<string> meters = new List<string>();
            public bool updating, cancelUpdate, upgradingLicence;
        }

        private class Release
        {
            public string version;
            public int sizeMB;
        }

        private class Network
        {
            public List<StubMachine> machines = new List<StubMachine>();
            public List<Release> secureReleases = new List<Release>();
            public string legacyRelease;
        }

        private static readonly object _lock = new object();
        private static GarveraServiceProxy.ServiceDelegate _service;
        private static GarveraServiceProxy.AudioMetersDelegate _audioMeters;
        private static GarveraServiceProxy.OutputDelegate _output;
        private static Network _network = new Network();
        private static readonly Dictionary<string, int> _cache = new Dictionary<string, int>();
        private static StubMachine _connected;
        private static string _socketUUID;
        private static DateTime _lastAnswer = DateTime.Now;
        private static bool _scanning, _listening, _cancelBackups;

        private static string DataFile => Path.Combine(AppContext.BaseDirectory, "GarveraNetwork.json");

        public static void RegisterCallbacks(GarveraServiceProxy.ServiceDelegate service, GarveraServiceProxy.AudioMetersDelegate audioMeters, GarveraServiceProxy.OutputDelegate output)
        {
            _service = service;
            _audioMeters = audioMeters;
            _output = output;
        }

        private static void Send(object message)
        {
            _service?.Invoke(IntPtr.Zero, JsonConvert.SerializeObject(message));
        }

        // Reads the network anew: each machine starts again from the state its file gives.
        private static bool Load()
        {
            if (!File.Exists(DataFile))
            {
                _output?.Invoke(1, "no Garvera network: " + DataFile + " not found");
                return false;
            }
            Network network = JsonConvert.DeserializeObject<Network>(File.ReadAllText(DataFile));
            lock (_lock)
            {
                _network = network;
            }
            return true;
        }

        private static StubMachine Find(int srpid)
        {
            lock (_lock)
            {
                return _connected?.srpid == srpid ? _connected : _network.machines.Find(m => m.srpid == srpid);
            }
        }

        #region Network

        public static void ScanLocalNetwork()
        {
            if (!Load())
            {
                Send(new { key = "dnssdError" });
                return;
            }
            _scanning = true;
            List<StubMachine> machines = _network.machines;
            new Thread(() =>
            {
                var found = new List<object>();
                foreach (StubMachine m in machines)
                {
                    Thread.Sleep(StepDelay);
                    if (!_scanning)
                    {
                        return;
                    }
                    found.Add(new { m.hostName, m.ip, m.name, m.srpid, connectMode = 0, m.version, m.model, m.classId, m.type, m.modelName, productId = m.srpid, m.systemType, m.systemRelease });
                    Send(found);
                }
            }) { IsBackground = true }.Start();
        }

        public static void StopScanLocalNetwork()
        {
            _scanning = false;
        }

        public static void Connect(void* ip, int mode, void* socketUUID)
        {
            string address = Marshal.PtrToStringAnsi((IntPtr)ip);
            string uuid = Marshal.PtrToStringAnsi((IntPtr)socketUUID);
            StubMachine m = Load() ? _network.machines.Find(known => known.ip == address.Split(':')[0]) : null;
            if (m == null)
            {
                Send(new { key = "socket", socketUUID = uuid, status = mode == 0 ? 105 : 102, error = "no Garvera machine answers at " + address, ip = address, connectMode = mode });
                return;
            }
            lock (_lock)
            {
                _connected = m;
                _socketUUID = uuid;
                _lastAnswer = DateTime.Now;
            }
            Send(new { key = "socket", socketUUID = uuid, status = 0, error = "", ip = address, connectMode = mode });
            SendInitialization(m);
            Send(new { key = "volumeMax", m.srpid, value = m.volumeMax });
            Send(new { key = "volumeRecallReference", m.srpid, value = m.volumeReference });
            SendVolume(m);
            foreach (var flag in new[] { ("isMuted", m.isMuted), ("isDimed", m.isDimed), ("isBypassed", m.isBypassed), ("isTalkback", m.isTalkback), ("isTalkback2", m.isTalkback2) })
            {
                Send(new { key = flag.Item1, m.srpid, value = flag.Item2 });
            }
            Send(new { key = "presets", m.srpid, values = m.presets });
            Send(new { key = "profiles", m.srpid, values = m.profiles });
            Send(new { key = "listeningFormats", m.srpid, values = m.listeningFormats });
            SendCurrentPreset(m);
            SendCurrentProfil(m);
            SendListeningFormat(m);
            Send(new { key = "codecLabel", m.srpid, value = m.codec });
            Send(new { key = "upmixerLabel", m.srpid, value = m.upmixer });
            Send(new { key = "audioStatus", m.srpid, master = true, m.samplingRate, syncError = false });
            if (m.classId != (int)Machine.GtpType.Nova)
            {
                Send(new { key = "checkUpdates", machine = new { srpid = m.srpid.ToString() }, system = new { update_available = Compare(m.version, _network.legacyRelease) < 0, release = _network.legacyRelease } });
            }
        }

        private static void SendInitialization(StubMachine m)
        {
            Send(new { key = "initialization", socketUUID = _socketUUID, status = 1, advancedMonitoringEnabled = true, m.srpid, m.version, m.classId, m.systemRelease, m.systemType });
        }

        public static void Diconnect()
        {
            StubMachine m;
            lock (_lock)
            {
                m = _connected;
                _connected = null;
                _listening = false;
            }
            if (m != null)
            {
                Send(new { key = "socket", socketUUID = _socketUUID, status = 101, error = "", m.ip, connectMode = 0 });
                Send(new { key = "socket", socketUUID = _socketUUID, status = 200, error = "", m.ip, connectMode = 0 });
            }
        }

        public static long TimeElapsedSinceLastPing()
        {
            return (long)(DateTime.Now - _lastAnswer).TotalMilliseconds;
        }

        #endregion

        #region Remote commands

        // Runs a command on the connected machine, if any, and reports its new state back.
        private static void Command(Action<StubMachine> change, Action<StubMachine> report)
        {
            StubMachine m;
            lock (_lock)
            {
                m = _connected;
                if (m == null)
                {
                    return;
                }
                change(m);
                _lastAnswer = DateTime.Now;
            }
            report(m);
        }

        private static void SendVolume(StubMachine m)
        {
            Send(new { key = "volume", m.srpid, value = m.volume, displayValue = m.volume.ToString("0.0", CultureInfo.InvariantCulture) + " dB" });
        }

        private static void SendCurrentPreset(StubMachine m)
        {
            Send(new { key = "currentPreset", m.srpid, id = m.currentPreset, name = m.presets.Find(p => p.Id == m.currentPreset)?.Name, loading = false });
        }

        private static void SendCurrentProfil(StubMachine m)
        {
            Send(new { key = "currentProfil", m.srpid, id = m.currentProfil, name = m.profiles.Find(p => p.Id == m.currentProfil)?.Name });
        }

        private static void SendListeningFormat(StubMachine m)
        {
            Send(new { key = "listeningFormat", m.srpid, value = m.listeningFormat });
        }

        private static void SetFlag(string key, Action<StubMachine, bool> change, bool value)
        {
            Command(m => change(m, value), m => Send(new { key, m.srpid, value }));
        }

        public static void SetMute(bool bMute) => SetFlag("isMuted", (m, v) => m.isMuted = v, bMute);
        public static void SetDim(bool bDim) => SetFlag("isDimed", (m, v) => m.isDimed = v, bDim);
        public static void SetBypass(bool bBypass) => SetFlag("isBypassed", (m, v) => m.isBypassed = v, bBypass);
        public static void SetTalkback(bool bTalk) => SetFlag("isTalkback", (m, v) => m.isTalkback = v, bTalk);
        public static void SetTalkback2(bool bTalk2) => SetFlag("isTalkback2", (m, v) => m.isTalkback2 = v, bTalk2);

        public static void SetVolume(float dB) => Command(m => m.volume = Math.Clamp(dB, m.volumeMin, m.volumeMax), SendVolume);
        public static void SetVolumeByStep(float step) => Command(m => m.volume = Math.Clamp(m.volume + step, m.volumeMin, m.volumeMax), SendVolume);
        public static void SetVolumeRef() => Command(m => m.volume = m.volumeReference, SendVolume);
        public static void LoadPreset(int nPresetNumber) => Command(m => m.currentPreset = nPresetNumber, SendCurrentPreset);
        public static void LoadProfile(int nProfileNumber) => Command(m => m.currentProfil = nProfileNumber, SendCurrentProfil);
        public static void SetListeningFormat(uint nFormat) => Command(m => m.listeningFormat = nFormat, SendListeningFormat);

        public static bool IsST2Hifi()
        {
            return _connected?.st2Hifi ?? false;
        }

        public static void ListenAudioMeters(bool bListen, bool bPostProcess)
        {
            lock (_lock)
            {
                if (_listening == bListen)
                {
                    return;
                }
                _listening = bListen;
            }
            if (!bListen)
            {
                return;
            }
            new Thread(() =>
            {
                while (_listening)
                {
                    StubMachine m = _connected;
                    if (m != null)
                    {
                        ChannelMeter[] channels = m.meters.Select((label, i) =>
                        {
                            float rms = m.isMuted ? -127f : Math.Max(-127f, m.volume - 3f * i);
                            return new ChannelMeter { channel_id = i, rms_db = rms, peak_db = Math.Min(0f, rms + 3f), peak_max_db = Math.Min(0f, rms + 6f), ch_label = label };
                        }).ToArray();
                        _audioMeters?.Invoke(IntPtr.Zero, channels, channels.Length);
                    }
                    Thread.Sleep(StepDelay);
                }
            }) { IsBackground = true }.Start();
        }

        #endregion

        #region EuCon

        public static bool EuConLibraryExist()
        {
            return true;
        }

        public static void InititalizeEuCon()
        {
            Send(new { key = "euCon", value = 0, version = EuConVersion });
        }

        public static void TerminateEuCon()
        {
            Send(new { key = "euCon", value = 100, version = EuConVersion });
        }

        #endregion

        #region Updates, cache and backup

        public static int CompareSoftwareVersions(void* version1, void* version2)
        {
            return Compare(Marshal.PtrToStringAnsi((IntPtr)version1), Marshal.PtrToStringAnsi((IntPtr)version2));
        }

        private static int Compare(string version1, string version2)
        {
            int[] a = version1.Split('.').Select(int.Parse).ToArray();
            int[] b = version2.Split('.').Select(int.Parse).ToArray();
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int diff = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
                if (diff != 0)
                {
                    return diff;
                }
            }
            return 0;
        }

        private static Release NewestRelease(uint systemTypeIndex)
        {
            return systemTypeIndex < _network.secureReleases.Count ? _network.secureReleases[(int)systemTypeIndex] : null;
        }

        public static void CheckSecureUpdates(void* ip, int srpid, uint systemTypeIndex)
        {
            StubMachine m = Find(srpid);
            Release release = NewestRelease(systemTypeIndex);
            if (m == null || release == null)
            {
                return;
            }
            Send(new
            {
                key = "checkSecureUpdates",
                srpid,
                targetSystemVersion = release.version,
                isSoftwareUpdateInProgress = m.updating,
                isSoftwareUpdateDownloaded = _cache.ContainsKey(release.version),
                licenseUpdateAvailable = m.licenceUpgrade,
                isLicenceUpgradeInProgress = m.upgradingLicence,
                m.cmkRefreshRequired
            });
        }

        private static void Step(string key, int srpid, int status, double progress = 0, int errno = 0)
        {
            Send(new { key, srpid, status, errno, progress });
            Thread.Sleep(StepDelay);
        }

        // Download, upload and install steps; false when the update was cancelled.
        private static bool RunSoftwareUpdate(StubMachine m, Release release)
        {
            m.updating = true;
            m.cancelUpdate = false;
            var steps = new List<(string key, int status, double progress)> { ("download", 1, 0) };
            if (!_cache.ContainsKey(release.version))
            {
                steps.Add(("download", 2, 0));
                steps.AddRange(ProgressSteps.Select(p => ("download", 3, p)));
            }
            steps.Add(("download", 4, 1));
            steps.AddRange(new[] { ("upload", 1, 0.0), ("upload", 2, 0.0) });
            steps.AddRange(ProgressSteps.Select(p => ("upload", 3, p)));
            foreach (var step in steps)
            {
                if (m.cancelUpdate)
                {
                    m.updating = false;
                    Step(step.key, m.srpid, 100, step.progress, ECANCELED);
                    return false;
                }
                Step(step.key, m.srpid, step.status, step.progress);
                if (step.status == 4)
                {
                    _cache[release.version] = release.sizeMB;
                    SendCacheSize();
                }
            }
            foreach (var (key, status) in new[] { ("upload", 0), ("verifyInstall", 5), ("verifyInstall", 6), ("verifyInstall", 0) })
            {
                Step(key, m.srpid, status);
            }
            m.systemRelease = release.version;
            m.updating = false;
            Step("verifyInstall", m.srpid, 103, 1);
            if (_connected == m)
            {
                SendInitialization(m);
            }
            return true;
        }

        public static void PerformSecureUpdates(void* ip, int srpid, bool bSoftwareUpdate, bool bLicenceUpgrade, bool bCMKRefresh, uint systemTypeIndex)
        {
            StubMachine m = Find(srpid);
            Release release = NewestRelease(systemTypeIndex);
            if (m == null || (bSoftwareUpdate && (release == null || !RunSoftwareUpdate(m, release))))
            {
                return;
            }
            if (bLicenceUpgrade || bCMKRefresh)
            {
                // The licence server stand-in refuses every licence.
                m.upgradingLicence = true;
                Step("fetchLicence", srpid, 1);
                m.upgradingLicence = false;
                Step("fetchLicence", srpid, 102, 1, 13);
            }
        }

        public static void CancelUpdates(int srpid)
        {
            StubMachine m = Find(srpid);
            if (m != null)
            {
                m.cancelUpdate = true;
            }
        }

        public static void ClearCache()
        {
            _cache.Clear();
            SendCacheSize();
        }

        private static void SendCacheSize()
        {
            int size = _cache.Values.Sum();
            Send(new { key = "cacheSize", value = size, displayValue = size + " MB" });
        }

        public static void Backup(void* ip, int srpid)
        {
            StubMachine m = Find(srpid);
            if (m == null)
            {
                return;
            }
            _cancelBackups = false;
            for (float progress = 0; progress < 1; progress += 0.2f)
            {
                if (_cancelBackups)
                {
                    Send(new { key = "backup", state = 2, progress, message = "Backup of " + m.name + " cancelled" });
                    return;
                }
                Send(new { key = "backup", state = 0, progress, message = string.Format(CultureInfo.InvariantCulture, "Backup of {0} {1:0}%", m.name, progress * 100) });
                Thread.Sleep(StepDelay);
            }
            Send(new { key = "backup", state = 1, progress = 1f, message = "Backup of " + m.name + " completed" });
        }

        public static void CancelAllBackups()
        {
            _cancelBackups = true;
        }

        #endregion
    }
}
