/*
 * An observable model of one machine, grouped into identity, connection, monitoring, updates and
 * backup state. Every settable property goes through SetProperty, which raises PropertyChanged
 * only when the value actually changes. Some setters also raise change notifications for derived
 * read-only properties: DisplayVersion, GetSystemTypeIndex, CurrentListeningFormat, UpdatesMessage
 * and UpdatesProgress. HostName, Model, Type, ModelName and ProductId are fixed at construction.
 * The four lists are get-only but are filled in place, and changing them raises no notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValvaVel.Models
{
    public class Machine : ObservableObject
    {
        /// <summary>
        /// IpConnectionView picks Telnet in legacy mode, with ":44100" appended to the ip, and
        /// WebSocket otherwise.
        /// </summary>
        public enum ConnexionMode
        {
            WebSocket = 0,
            Telnet = 1
        }

        /// <summary>
        /// The constructor casts its int classId to this enum without checking it. A value other
        /// than 11 or 22 is kept as an unnamed enum value. Has then grants no functionality for it,
        /// and DisplayVersion shows Version for it.
        /// </summary>
        public enum GtpType
        {
            DMon = 11,
            Nova = 22
        }

        public enum Functionnality
        {
            GUI_Access,
            LiveMeters,
            VNC,
            MetaPresets,
            ListeningFormats,
            CurrentSamplingRate,
            CurrentCodec,
            CurrentUpmixer
        }

        /// <summary>
        /// GetSystemTypeIndex looks SystemType up in this array: "FIELD" gives 0, while any other
        /// value, including null, gives -1.
        /// </summary>
        public static readonly string[] SystemTypes = { "FIELD" };

        /// <summary>
        /// A placeholder with srpid 0 and classId 0. Because 0 matches no GtpType member, Has
        /// returns false for every functionality.
        /// </summary>
        public static readonly Machine DEFAULT = new Machine("", "0.0.0.0", "", 0, ConnexionMode.WebSocket, "", 0, 0, "", "", 0, "", "");

        /// <summary>
        /// Values go straight into the backing fields, so construction raises no PropertyChanged.
        /// For example, classId 22 becomes GtpType.Nova.
        /// </summary>
        public Machine(string hostName, string ip, string name, int srpid, ConnexionMode connectMode, string version,
            int model, int classId, string type, string modelName, int productId, string systemType, string systemRelease)
        {
            HostName = hostName;
            _ip = ip;
            _name = name;
            _srpid = srpid;
            _connectMode = connectMode;
            _version = version;
            Model = model;
            _classId = (GtpType)classId;
            Type = type;
            ModelName = modelName;
            ProductId = productId;
            _systemType = systemType;
            _systemRelease = systemRelease;
        }

        public static bool ValidateIPv4(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                return false;
            }
            string[] parts = ip.Split('.');
            return parts.Length == 4 && parts.All(part => byte.TryParse(part, out _));
        }

        /// <summary>
        /// A Nova has every functionality and a DMon only VNC. For example, a DMon asked for
        /// LiveMeters gives false, and any other class id gives false for all.
        /// </summary>
        public bool Has(Functionnality functionnality)
        {
            switch (ClassId)
            {
                case GtpType.Nova: return true;
                case GtpType.DMon: return functionnality == Functionnality.VNC;
                default: return false;
            }
        }

        #region Identity

        public string HostName { get; }
        public int Model { get; }
        public string Type { get; }
        public string ModelName { get; }
        public int ProductId { get; }

        public string Ip { get => _ip; set => SetProperty(ref _ip, value); }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public int Srpid { get => _srpid; set => SetProperty(ref _srpid, value); }
        public ConnexionMode ConnectMode { get => _connectMode; set => SetProperty(ref _connectMode, value); }
        /// <summary>
        /// DisplayVersion reads Version, so bound views are also told that DisplayVersion changed.
        /// </summary>
        public string Version { get => _version; set { if (SetProperty(ref _version, value)) OnPropertyChanged(nameof(DisplayVersion)); } }
        /// <summary>
        /// ClassId decides whether DisplayVersion reads SystemRelease or Version, so a change here
        /// can change the displayed version.
        /// </summary>
        public GtpType ClassId { get => _classId; set { if (SetProperty(ref _classId, value)) OnPropertyChanged(nameof(DisplayVersion)); } }
        /// <summary>
        /// Keeps bindings to GetSystemTypeIndex in step, since that property is computed from
        /// SystemType.
        /// </summary>
        public string SystemType { get => _systemType; set { if (SetProperty(ref _systemType, value)) OnPropertyChanged(nameof(GetSystemTypeIndex)); } }
        public string SystemRelease { get => _systemRelease; set { if (SetProperty(ref _systemRelease, value)) OnPropertyChanged(nameof(DisplayVersion)); } }

        /// <summary>
        /// A Nova reports its SystemRelease, and every other class reports Version.
        /// </summary>
        public string DisplayVersion => ClassId == GtpType.Nova ? SystemRelease : Version;
        public int GetSystemTypeIndex => Array.IndexOf(SystemTypes, SystemType);

        private string _ip;
        private string _name;
        private int _srpid;
        private ConnexionMode _connectMode;
        private string _version;
        private GtpType _classId;
        private string _systemType;
        private string _systemRelease;

        #endregion

        #region Connexion

        /// <summary>
        /// The connection state fields are set independently of each other, and no setter here
        /// keeps IsConnecting, IsConnected and IsInitialized consistent.
        /// </summary>
        public string SocketUUID { get => _socketUUID; set => SetProperty(ref _socketUUID, value); }
        public int SocketStatusCode { get => _socketStatusCode; set => SetProperty(ref _socketStatusCode, value); }
        public bool IsConnecting { get => _isConnecting; set => SetProperty(ref _isConnecting, value); }
        public bool IsConnected { get => _isConnected; set => SetProperty(ref _isConnected, value); }
        public bool IsInitialized { get => _isInitialized; set => SetProperty(ref _isInitialized, value); }
        public bool AdvancedMonitoring { get => _advancedMonitoring; set => SetProperty(ref _advancedMonitoring, value); }
        public string Message { get => _message; set => SetProperty(ref _message, value); }

        private string _socketUUID;
        private int _socketStatusCode;
        private bool _isConnecting;
        private bool _isConnected;
        private bool _isInitialized;
        private bool _advancedMonitoring;
        private string _message;

        #endregion

        #region Monitoring

        public bool IsMuted { get => _isMuted; set => SetProperty(ref _isMuted, value); }
        public bool IsDimed { get => _isDimed; set => SetProperty(ref _isDimed, value); }
        public bool IsBypassed { get => _isBypassed; set => SetProperty(ref _isBypassed, value); }
        public bool IsTalkback { get => _isTalkback; set => SetProperty(ref _isTalkback, value); }
        public bool IsTalkback2 { get => _isTalkback2; set => SetProperty(ref _isTalkback2, value); }
        public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
        public float Volume { get => _volume; set => SetProperty(ref _volume, value); }
        public string DisplayVolume { get => _displayVolume; set => SetProperty(ref _displayVolume, value); }
        public float MaxVolume { get => _maxVolume; set => SetProperty(ref _maxVolume, value); }
        public float VolumeRecallReference { get => _volumeRecallReference; set => SetProperty(ref _volumeRecallReference, value); }
        public string CurrentCodec { get => _currentCodec; set => SetProperty(ref _currentCodec, value); }
        public string CurrentUpmixer { get => _currentUpmixer; set => SetProperty(ref _currentUpmixer, value); }
        public string ClockMode { get => _clockMode; set => SetProperty(ref _clockMode, value); }
        public string ClockStatus { get => _clockStatus; set => SetProperty(ref _clockStatus, value); }
        public int SamplingRate { get => _samplingRate; set => SetProperty(ref _samplingRate, value); }

        /// <summary>
        /// These lists are replaced or filled in place by callers. CurrentListeningFormat is
        /// re-announced only when CurrentListeningFormatId changes, so filling ListeningFormats
        /// after the id is set raises no notification for it.
        /// </summary>
        public List<KeyValueObject> Presets { get; } = new List<KeyValueObject>();
        public List<KeyValueObject> Profils { get; } = new List<KeyValueObject>();
        public List<KeyValueObject> SpeakerSets { get; } = new List<KeyValueObject>();
        public List<UnsignedKeyValueObject> ListeningFormats { get; } = new List<UnsignedKeyValueObject>();

        public KeyValueObject CurrentPreset { get => _currentPreset; set => SetProperty(ref _currentPreset, value); }
        public bool CurrentPresetIsLoading { get => _currentPresetIsLoading; set => SetProperty(ref _currentPresetIsLoading, value); }
        public KeyValueObject CurrentProfil { get => _currentProfil; set => SetProperty(ref _currentProfil, value); }
        public KeyValueObject CurrentSpeakerSet { get => _currentSpeakerSet; set => SetProperty(ref _currentSpeakerSet, value); }
        /// <summary>
        /// Raises CurrentListeningFormat too, because that property is looked up from this id.
        /// </summary>
        public uint CurrentListeningFormatId { get => _currentListeningFormatId; set { if (SetProperty(ref _currentListeningFormatId, value)) OnPropertyChanged(nameof(CurrentListeningFormat)); } }

        /// <summary>
        /// Returns null when no format has the current id, for example an id of 0 while
        /// ListeningFormats is still empty.
        /// </summary>
        public UnsignedKeyValueObject CurrentListeningFormat => ListeningFormats.FirstOrDefault(format => format.Id == CurrentListeningFormatId);

        private bool _isMuted;
        private bool _isDimed;
        private bool _isBypassed;
        private bool _isTalkback;
        private bool _isTalkback2;
        private bool _isBusy;
        private float _volume;
        /// <summary>
        /// DisplayVolume, CurrentCodec and CurrentUpmixer start as empty strings rather than null,
        /// unlike the other string fields in this region.
        /// </summary>
        private string _displayVolume = "";
        private float _maxVolume;
        private float _volumeRecallReference;
        private string _currentCodec = "";
        private string _currentUpmixer = "";
        private string _clockMode;
        private string _clockStatus;
        private int _samplingRate;
        private KeyValueObject _currentPreset;
        private bool _currentPresetIsLoading;
        private KeyValueObject _currentProfil;
        private KeyValueObject _currentSpeakerSet;
        private uint _currentListeningFormatId;

        #endregion

        #region Updates

        /// <summary>
        /// Each message and progress setter below also records whether it belongs to the software
        /// update or the licence upgrade, which feeds UpdatesMessage and UpdatesProgress.
        /// </summary>
        public bool IsSoftwareUpdateAvailable { get => _isSoftwareUpdateAvailable; set => SetProperty(ref _isSoftwareUpdateAvailable, value); }
        public bool IsSoftwareUpdateUpToDate { get => _isSoftwareUpdateUpToDate; set => SetProperty(ref _isSoftwareUpdateUpToDate, value); }
        public bool IsSoftwareUpdateDownloaded { get => _isSoftwareUpdateDownloaded; set => SetProperty(ref _isSoftwareUpdateDownloaded, value); }
        public bool IsSoftwareUpdateInProgress { get => _isSoftwareUpdateInProgress; set => SetProperty(ref _isSoftwareUpdateInProgress, value); }
        public string SoftwareUpdateMessage { get => _softwareUpdateMessage; set { if (SetProperty(ref _softwareUpdateMessage, value)) OnUpdatesChanged(false); } }
        public float SoftwareUpdateProgress { get => _softwareUpdateProgress; set { if (SetProperty(ref _softwareUpdateProgress, value)) OnUpdatesChanged(false); } }
        public string NewSoftwareVersion { get => _newSoftwareVersion; set => SetProperty(ref _newSoftwareVersion, value); }
        public string NewSoftwareVersionReleaseNotesUrl { get => _newSoftwareVersionReleaseNotesUrl; set => SetProperty(ref _newSoftwareVersionReleaseNotesUrl, value); }
        public bool IsLicenceUpgradeAvailable { get => _isLicenceUpgradeAvailable; set => SetProperty(ref _isLicenceUpgradeAvailable, value); }
        public bool IsLicenceUpgradeInProgress { get => _isLicenceUpgradeInProgress; set => SetProperty(ref _isLicenceUpgradeInProgress, value); }
        public string LicenceUpgradeMessage { get => _licenceUpgradeMessage; set { if (SetProperty(ref _licenceUpgradeMessage, value)) OnUpdatesChanged(true); } }
        public float LicenceUpgradeProgress { get => _licenceUpgradeProgress; set { if (SetProperty(ref _licenceUpgradeProgress, value)) OnUpdatesChanged(true); } }
        public bool IsCMKRefreshRequired { get => _isCMKRefreshRequired; set => SetProperty(ref _isCMKRefreshRequired, value); }
        public bool IsUpdatesCancellable { get => _isUpdatesCancellable; set => SetProperty(ref _isUpdatesCancellable, value); }

        // The message and progress of the process, software update or licence upgrade, that changed last.
        public string UpdatesMessage => _isLicenceUpgradeLast ? LicenceUpgradeMessage : SoftwareUpdateMessage;
        public float UpdatesProgress => _isLicenceUpgradeLast ? LicenceUpgradeProgress : SoftwareUpdateProgress;

        /// <summary>
        /// Called only from inside a successful SetProperty, so re-setting an unchanged value does
        /// not switch the source. For example, setting LicenceUpgradeProgress from 0 to 0.5 sets
        /// the flag to true, and UpdatesProgress returns 0.5. A later change to
        /// SoftwareUpdateMessage sets it back to false.
        /// </summary>
        private void OnUpdatesChanged(bool isLicenceUpgrade)
        {
            _isLicenceUpgradeLast = isLicenceUpgrade;
            OnPropertyChanged(nameof(UpdatesMessage));
            OnPropertyChanged(nameof(UpdatesProgress));
        }

        /// <summary>
        /// This starts false, so UpdatesMessage and UpdatesProgress show the software update values
        /// until a licence upgrade value changes.
        /// </summary>
        private bool _isLicenceUpgradeLast;
        private bool _isSoftwareUpdateAvailable;
        private bool _isSoftwareUpdateUpToDate;
        private bool _isSoftwareUpdateDownloaded;
        private bool _isSoftwareUpdateInProgress;
        private string _softwareUpdateMessage;
        private float _softwareUpdateProgress;
        private string _newSoftwareVersion;
        private string _newSoftwareVersionReleaseNotesUrl;
        private bool _isLicenceUpgradeAvailable;
        private bool _isLicenceUpgradeInProgress;
        private string _licenceUpgradeMessage;
        private float _licenceUpgradeProgress;
        private bool _isCMKRefreshRequired;
        private bool _isUpdatesCancellable;

        #endregion

        #region Backup

        /// <summary>
        /// The backup flag, progress and message are independent properties, and nothing here
        /// resets progress when IsBackuping changes.
        /// </summary>
        public bool IsBackuping { get => _isBackuping; set => SetProperty(ref _isBackuping, value); }
        public float BackupProgress { get => _backupProgress; set => SetProperty(ref _backupProgress, value); }
        public string BackupMessage { get => _backupMessage; set => SetProperty(ref _backupMessage, value); }

        private bool _isBackuping;
        private float _backupProgress;
        private string _backupMessage;

        #endregion
    }
}
