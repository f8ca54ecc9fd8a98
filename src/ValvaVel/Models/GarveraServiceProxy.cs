/*
 * Connects the app's observable model to ValvaVelBridging. Commands such as connect, volume, mute,
 * presets, updates and backups go out through it, many on a new thread, and three callbacks
 * registered in the constructor bring status back. Status arrives as JSON text that
 * ServiceCallback matches against a chain of message shapes by their key field, then applies to
 * the machines found through GetMachine or GetMachines. Discovery results are buffered and merged
 * into the Machines list by a one-second timer that ScanLocalNetwork starts. Connection state
 * centres on ConnectedWith, which Connect sets and the connection callback updates, resets or
 * reconnects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;

using Newtonsoft.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Garvera;

namespace ValvaVel.Models
{
    /// <summary>
    /// Public state is exposed through SetProperty-backed properties, so bound views get change
    /// notifications. Most state is written from callbacks or timer ticks rather than by callers,
    /// so values can change at any time after construction.
    /// </summary>
    class GarveraServiceProxy : ObservableObject, IGarveraServiceProxy
    {
        /// <summary>
        /// Signatures for the callbacks handed to ValvaVelBridging.RegisterCallbacks. The MarshalAs
        /// attributes make the runtime turn an incoming C string pointer into a managed String, so
        /// the handlers only ever see managed text.
        /// </summary>
        public delegate void ServiceDelegate(IntPtr context, [MarshalAs(UnmanagedType.LPStr)] String cStr);
        /// <summary>
        /// The channel array is marshalled with a fixed SizeConst of 58 elements; the separate size
        /// argument says how many entries the handler actually reads.
        /// </summary>
        public delegate void AudioMetersDelegate(IntPtr context, [MarshalAs(UnmanagedType.LPArray, SizeConst = 58)] ChannelMeter[] channels, int size);
        /// <summary>
        /// The level argument is matched in OutputCallback against the values 1, 2, 4, 8 and 16,
        /// which pick a console colour.
        /// </summary>
        public delegate void OutputDelegate(int level, [MarshalAs(UnmanagedType.LPStr)] String cStr);

        /// <summary>
        /// ConnectedWith starts as Machine.DEFAULT rather than null, so GetMachine, GetMachines,
        /// Disconnect and the backup handler can read its members before any connection exists.
        /// </summary>
        public GarveraServiceProxy()
        {
            _connectedWith = Machine.DEFAULT;
            // Each delegate is stored in a field before registration, so the delegates stay
            // referenced for as long as this proxy lives. A delegate reachable only from a local
            // could be collected while unmanaged code still holds a pointer to it.
            _serviceDelegate = new ServiceDelegate(ServiceCallback);
            _audioMetersDelegate = new AudioMetersDelegate(AudioMetersCallback);
            _outputDelegate = new OutputDelegate(OutputCallback);
            // Registration happens last, after every delegate field is set. Once this call
            // returns, messages may arrive before the caller has finished setting up.
            ValvaVelBridging.RegisterCallbacks(_serviceDelegate, _audioMetersDelegate, _outputDelegate);
        }

        #region Properties

        /// <summary>
        /// Only UpdateMachines assigns this, always with a new sorted array, so binding sees a
        /// fresh reference after every merge.
        /// </summary>
        public Machine[] Machines 
        { 
            get => _machines;
            set => SetProperty(ref _machines, value);
        }

        public bool ScanLocalNetworkIsRunning
        {
            get => _scanLocalNetworkIsRunning;
            set => SetProperty(ref _scanLocalNetworkIsRunning, value);
        }

        /// <summary>
        /// The meter callback writes the backing field directly, not through this setter. Readers
        /// therefore get the newest array, but no change notification is raised for it.
        /// </summary>
        public AudioMeters[] AudioMeters
        {
            get => _audioMeters;
            set => SetProperty(ref _audioMeters, value);
        }

        /// <summary>
        /// Set only through the backing field in AudioMetersCallback, so it changes without
        /// notification; a reader can compare it with the current time to tell how fresh the meters
        /// are.
        /// </summary>
        public DateTime LastAudioMetersDate
        {
            get => _lastAudioMetersDate;
            set => SetProperty(ref _lastAudioMetersDate, value);
        }

        /// <summary>
        /// The only meter property that raises notifications, and only when the channel count
        /// changes. Views can use it to rebuild their layout while polling AudioMeters for values.
        /// </summary>
        public int AudioMetersChannels
        {
            get => _audioMetersChannels;
            set => SetProperty(ref _audioMetersChannels, value);
        }

        public Machine ConnectedWith
        { 
            get => _connectedWith; 
            set => SetProperty(ref _connectedWith, value);
        }

        /// <summary>
        /// Set from OnEuConChangeCallback: true when the reported status code is below 100.
        /// </summary>
        public bool IsEuConLoaded
        {
            get => _isEuConLoaded;
            set => SetProperty(ref _isEuConLoaded, value);

        }

        /// <summary>
        /// Raised by InitializeEuCon and cleared by the next EuCon status message, whatever its
        /// code.
        /// </summary>
        public bool IsEuConLoading
        {
            get => _isEuConLoading;
            set => SetProperty(ref _isEuConLoading, value);

        }

        /// <summary>
        /// Filled by AutoConnectEuCon from the bridge's library check; it gates automatic EuCon
        /// start-up.
        /// </summary>
        public bool IsEuConLibraryExist
        {
            get => _isEuConLibraryExist;
            set => SetProperty(ref _isEuConLibraryExist, value);
        }

        public string EuConVersion
        {
            get => _euConVersion;
            set => SetProperty(ref _euConVersion, value);
        }

        /// <summary>
        /// The latest user-facing status line. It is written by scanning, connection changes and
        /// the discovery-error message, and each write replaces the previous text.
        /// </summary>
        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        /// <summary>
        /// CacheSize and DisplayCacheSize are set together when a "cacheSize" message arrives;
        /// until then they keep their initial 0 and "0 MB".
        /// </summary>
        public int CacheSize
        {
            get => _cacheSize;
            set => SetProperty(ref _cacheSize, value);
        }

        public string DisplayCacheSize
        {
            get => _displayCacheSize;
            set => SetProperty(ref _displayCacheSize, value);
        }

        string _message = null!;

        #endregion

        #region Delegates

        private OutputDelegate _outputDelegate = null!;
        private ServiceDelegate _serviceDelegate = null!;
        private AudioMetersDelegate _audioMetersDelegate = null!;

        /// <summary>
        /// Copies the first size entries into new AudioMeters objects, so no reference to the
        /// marshalled array is kept after the call. The old array is then swapped out in one
        /// reference assignment. If size is 0, readers get an empty array and the channel count
        /// drops to 0.
        /// </summary>
        private void AudioMetersCallback(IntPtr context, ChannelMeter[] channels, int size) 
        {
            AudioMeters[] tempAudioMeters = new AudioMeters[size];
            for (int i = 0; i < size; i++)
            {
                ChannelMeter ch = channels[i];
                tempAudioMeters[i] = new AudioMeters(ch.channel_id, ch.peak_db, ch.peak_max_db, ch.rms_db, ch.ch_label);
            }

            _lastAudioMetersDate = DateTime.Now;
            _audioMeters = tempAudioMeters;

            // The count is compared with the backing field so the notifying setter runs only on a
            // real change. For example, two calls of 8 channels then one of 12 raise one
            // notification, on the third call.
            if (_audioMetersChannels != tempAudioMeters.Length)
            {
                AudioMetersChannels = tempAudioMeters.Length;
            }
        }

        /// <summary>
        /// Each incoming JSON message is tried against a fixed order of message shapes, and the
        /// first shape whose key matches is applied; anything matching none of them is ignored. The
        /// order decides which handler wins, so a new message type must go where its key cannot be
        /// matched first by an earlier shape.
        /// </summary>
        private void ServiceCallback(IntPtr context, String cStr)
        {
            var settings = new JsonSerializerSettings();
            // Marking every error as handled stops a payload of the wrong shape from throwing. The
            // cascade depends on this, because most strings are deserialized into several types
            // that do not fit them before one matches.
            settings.Error += (se, ev) => { ev.ErrorContext.Handled = true; };

            JsonErrorValue jsonError = JsonConvert.DeserializeObject<JsonErrorValue>(cStr, settings);
            // A discovery failure only sets the status text; the machine list is left as it was.
            if (jsonError != null && jsonError.key == "dnssdError")
            {
                Message = "Failed to browse network: Bonjour service not running. Please check your Bonjour installation and service settings.";
            }
            else
            {
                // Discovery results are the only array-shaped payload. Every later branch runs
                // only when this attempt yields null, which is how an object payload falls through
                // to the keyed checks.
                Machine[] jsonNetwork = JsonConvert.DeserializeObject<Machine[]>(cStr, settings);
                if (jsonNetwork != null)
                {
                    OnDNSServiceDiscoveryChangeCallback(jsonNetwork);
                }
                else
                {
                    // Connection events are identified by the key "socket" and carry the socket id
                    // that Connect generated, so OnConnexionChangeCallback can find the right
                    // Machine.
                    JsonConnexionValue jsonConnexion = JsonConvert.DeserializeObject<JsonConnexionValue>(cStr, settings);
                    if (jsonConnexion != null && jsonConnexion.key == "socket")
                    {
                        OnConnexionChangeCallback(jsonConnexion.socketUUID, jsonConnexion.status, jsonConnexion.error, jsonConnexion.ip, jsonConnexion.connectMode);
                    }
                    else
                    {
                        JsonMonitoringValue jsonMonitoring = JsonConvert.DeserializeObject<JsonMonitoringValue>(cStr, settings);
                        // An "initialization" message fills in a machine's identity by socket id.
                        // If no machine has that id, GetMachine returns Machine.DEFAULT and these
                        // values are written onto it.
                        if (jsonMonitoring != null && jsonMonitoring.key == "initialization")
                        {
                            Machine machine = GetMachine(jsonMonitoring.socketUUID);
                            machine.AdvancedMonitoring = jsonMonitoring.advancedMonitoringEnabled;
                            machine.Srpid = jsonMonitoring.srpid;
                            machine.Version = jsonMonitoring.version;
                            // The numeric classId is cast straight into the GtpType enum. The Nova
                            // check in CheckUpdates and the version choice in the secure-update
                            // branch depend on this value.
                            machine.ClassId = (Machine.GtpType)jsonMonitoring.classId;
                            machine.IsInitialized = jsonMonitoring.status == 1;
                            machine.SystemRelease = jsonMonitoring.systemRelease;
                            machine.SystemType = jsonMonitoring.systemType;

                            // Update checks start only after a successful initialization (status
                            // 1), because CheckUpdates needs the Srpid and ClassId just stored
                            // above.
                            if (jsonMonitoring.status == 1)
                            {
                                CheckUpdates(machine);
                            }
                        }
                        else
                        {
                            JsonEuConValue jsonEuCon = JsonConvert.DeserializeObject<JsonEuConValue>(cStr, settings);
                            if (jsonEuCon != null && jsonEuCon.key == "euCon")
                            {
                                OnEuConChangeCallback(jsonEuCon.value, jsonEuCon.version);
                            }
                            else
                            {
                                JsonStringValue jsonStrValue = JsonConvert.DeserializeObject<JsonStringValue>(cStr, settings);
                                // String values are routed by srpid, not socket id, so every known
                                // machine with that srpid is updated, including ConnectedWith.
                                if (jsonStrValue != null && (jsonStrValue.key == "codecLabel" || jsonStrValue.key == "upmixerLabel"))
                                {
                                    // The outer condition has already limited the key to these two
                                    // values, so the switch only chooses which property receives
                                    // the label.
                                    switch (jsonStrValue.key)
                                    {
                                        case "codecLabel": 
                                        { 
                                            Machine[] machines = GetMachines(jsonStrValue.srpid);
                                            for (int i = 0; i < machines.Length; i++)
                                                machines[i].CurrentCodec = jsonStrValue.value;
                                            break; 
                                        }
                                        case "upmixerLabel": 
                                        {
                                            Machine[] machines = GetMachines(jsonStrValue.srpid);
                                            for (int i = 0; i < machines.Length; i++)
                                                machines[i].CurrentUpmixer = jsonStrValue.value;
                                            break; 
                                        }
                                    }
                                }
                                else
                                {
                                    JsonUIntValue jsonUIntValue = JsonConvert.DeserializeObject<JsonUIntValue>(cStr, settings);
                                    // "listeningFormat" is the only key handled for unsigned
                                    // values; it stores the id of the format now selected,
                                    // matching an entry in ListeningFormats.
                                    if (jsonUIntValue != null && jsonUIntValue.key == "listeningFormat")
                                    {
                                        switch (jsonUIntValue.key)
                                        {
                                            case "listeningFormat": 
                                            { 
                                                Machine[] machines = GetMachines(jsonUIntValue.srpid);
                                                for (int i = 0; i < machines.Length; i++)
                                                    machines[i].CurrentListeningFormatId = jsonUIntValue.value;
                                                break; 
                                            }
                                        }
                                    }
                                    else
                                    {
                                        JsonBoolValue jsonBoolValue = JsonConvert.DeserializeObject<JsonBoolValue>(cStr, settings);
                                        // The five boolean keys each map to one Machine flag. A
                                        // key outside this list falls through to the next shape
                                        // instead of being dropped.
                                        if (jsonBoolValue != null && (jsonBoolValue.key == "isMuted" || jsonBoolValue.key == "isDimed" || jsonBoolValue.key == "isBypassed" || jsonBoolValue.key == "isTalkback" || jsonBoolValue.key == "isTalkback2"))
                                        {
                                            switch (jsonBoolValue.key)
                                            {
                                                case "isMuted":
                                                {
                                                    Machine[] machines = GetMachines(jsonBoolValue.srpid);
                                                    for (int i = 0; i < machines.Length; i++)
                                                        machines[i].IsMuted = jsonBoolValue.value;
                                                    break;
                                                }
                                                case "isDimed":
                                                {
                                                    Machine[] machines = GetMachines(jsonBoolValue.srpid);
                                                    for (int i = 0; i < machines.Length; i++)
                                                        machines[i].IsDimed = jsonBoolValue.value;
                                                    break;
                                                }
                                                case "isBypassed":
                                                {
                                                    Machine[] machines = GetMachines(jsonBoolValue.srpid);
                                                    for (int i = 0; i < machines.Length; i++)
                                                        machines[i].IsBypassed = jsonBoolValue.value;
                                                    break;
                                                }
                                                case "isTalkback":
                                                {
                                                    Machine[] machines = GetMachines(jsonBoolValue.srpid);
                                                    for (int i = 0; i < machines.Length; i++)
                                                        machines[i].IsTalkback = jsonBoolValue.value;
                                                    break;
                                                }
                                                case "isTalkback2":
                                                {
                                                    Machine[] machines = GetMachines(jsonBoolValue.srpid);
                                                    for (int i = 0; i < machines.Length; i++)
                                                        machines[i].IsTalkback2 = jsonBoolValue.value;
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            JsonDisplayValue jsonDisplayValue = JsonConvert.DeserializeObject<JsonDisplayValue>(cStr, settings);
                                            // A volume message carries both the numeric level and
                                            // a ready-made display string, and both are stored on
                                            // every machine with that srpid.
                                            if (jsonDisplayValue != null && jsonDisplayValue.key == "volume") 
                                            {
                                                switch (jsonDisplayValue.key)
                                                {
                                                    case "volume":
                                                    {
                                                        Machine[] machines = GetMachines(jsonDisplayValue.srpid);
                                                        for (int i = 0; i < machines.Length; i++)
                                                        {
                                                            Machine machine = machines[i];
                                                            machine.Volume = jsonDisplayValue.value;
                                                            machine.DisplayVolume = jsonDisplayValue.displayValue;
                                                        }
                                                        break;
                                                    }                                        
                                                }
                                            }
                                            else
                                            {
                                                JsonFloatValue jsonFloatValue = JsonConvert.DeserializeObject<JsonFloatValue>(cStr, settings);
                                                // The maximum volume and the recall reference come
                                                // as plain floats, unlike "volume", which also
                                                // carries display text.
                                                if (jsonFloatValue != null && (jsonFloatValue.key == "volumeMax" || jsonFloatValue.key == "volumeRecallReference"))
                                                {
                                                    switch (jsonFloatValue.key)
                                                    {
                                                        case "volumeMax":
                                                        {
                                                            Machine[] machines = GetMachines(jsonFloatValue.srpid);
                                                            for (int i = 0; i < machines.Length; i++)
                                                                machines[i].MaxVolume = jsonFloatValue.value;
                                                            break;
                                                        }
                                                        case "volumeRecallReference":
                                                        {
                                                            Machine[] machines = GetMachines(jsonFloatValue.srpid);
                                                            for (int i = 0; i < machines.Length; i++)
                                                                machines[i].VolumeRecallReference = jsonFloatValue.value;
                                                            break;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    JsonAudioStatusValue jsonAudioStatus = JsonConvert.DeserializeObject<JsonAudioStatusValue>(cStr, settings);
                                                    // The flags are turned into display strings here:
                                                    // master true gives "Master", false "Slave";
                                                    // syncError true gives "Not Locked", false "Locked".
                                                    if (jsonAudioStatus != null && jsonAudioStatus.key == "audioStatus")
                                                    {
                                                        Machine[] machines = GetMachines(jsonAudioStatus.srpid);
                                                        for (int i = 0; i < machines.Length; i++)
                                                        {
                                                            Machine machine = machines[i];
                                                            machine.ClockMode = jsonAudioStatus.master ? "Master" : "Slave";
                                                            machine.SamplingRate = jsonAudioStatus.samplingRate;
                                                            machine.ClockStatus = jsonAudioStatus.syncError ? "Not Locked" : "Locked";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        JsonListValue jsonListValue = JsonConvert.DeserializeObject<JsonListValue>(cStr, settings);
                                                        // Each list message replaces the whole collection:
                                                        // it is cleared, then refilled in the order
                                                        // received. Sending an empty list leaves the machine
                                                        // with no entries of that kind.
                                                        if (jsonListValue != null && (jsonListValue.key == "presets" || jsonListValue.key == "profiles" || jsonListValue.key == "spekersSets"))
                                                        {
                                                            switch (jsonListValue.key)
                                                            {
                                                                case "presets":
                                                                {
                                                                    Machine[] machines = GetMachines(jsonListValue.srpid);
                                                                    for (int i = 0; i < machines.Length; i++)
                                                                    {
                                                                        Machine machine = machines[i];
                                                                        machine.Presets.Clear();
                                                                        // The same incoming values are added to every
                                                                        // matching machine, but each gets its own new
                                                                        // KeyValueObject instances.
                                                                        foreach (var v in jsonListValue.values)
                                                                        {
                                                                            machine.Presets.Add(new KeyValueObject(v.Id, v.Name));
                                                                        }
                                                                    }
                                                                    break;
                                                                }
                                                                case "profiles":
                                                                {
                                                                    Machine[] machines = GetMachines(jsonListValue.srpid);
                                                                    for (int i = 0; i < machines.Length; i++)
                                                                    {
                                                                        Machine machine = machines[i];
                                                                        machine.Profils.Clear();
                                                                        foreach (var v in jsonListValue.values)
                                                                        {
                                                                            machine.Profils.Add(new KeyValueObject(v.Id, v.Name));
                                                                        }
                                                                    }
                                                                    break;
                                                                }
                                                                case "spekersSets":
                                                                {
                                                                    Machine[] machines = GetMachines(jsonListValue.srpid);
                                                                    for (int i = 0; i < machines.Length; i++)
                                                                    {
                                                                        Machine machine = machines[i];
                                                                        machine.SpeakerSets.Clear();
                                                                        foreach (var v in jsonListValue.values)
                                                                        {
                                                                            machine.SpeakerSets.Add(new KeyValueObject(v.Id, v.Name));
                                                                        }
                                                                    }
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            JsonUnsignedListValue jsonUnsignedListValue = JsonConvert.DeserializeObject<JsonUnsignedListValue>(cStr, settings);
                                                            // Listening formats use unsigned ids and
                                                            // UnsignedKeyValueObject, which is why they are a
                                                            // separate shape from the other lists.
                                                            if (jsonUnsignedListValue != null && jsonUnsignedListValue.key == "listeningFormats")
                                                            {
                                                                Machine[] machines = GetMachines(jsonUnsignedListValue.srpid);
                                                                for (int i = 0; i < machines.Length; i++)
                                                                {
                                                                    Machine machine = machines[i];
                                                                    machine.ListeningFormats.Clear();
                                                                    foreach (var v in jsonUnsignedListValue.values)
                                                                    {
                                                                        machine.ListeningFormats.Add(new UnsignedKeyValueObject(v.Id, v.Name));
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                JsonCurrentValue jsonCurrentValue = JsonConvert.DeserializeObject<JsonCurrentValue>(cStr, settings);
                                                                // The current profile and speaker set are replaced
                                                                // with new KeyValueObjects built from the message's
                                                                // id and name.
                                                                if (jsonCurrentValue != null && (jsonCurrentValue.key == "currentProfil" || jsonCurrentValue.key == "currentSpeakerSet"))
                                                                {
                                                                    switch (jsonCurrentValue.key)
                                                                    {
                                                                        case "currentProfil": 
                                                                            { 
                                                                                Machine[] machines = GetMachines(jsonCurrentValue.srpid);
                                                                                for (int i = 0; i < machines.Length; i++)
                                                                                    machines[i].CurrentProfil = new KeyValueObject(jsonCurrentValue.id, jsonCurrentValue.name);
                                                                                break; 
                                                                            }
                                                                        case "currentSpeakerSet":
                                                                            { 
                                                                                Machine[] machines = GetMachines(jsonCurrentValue.srpid);
                                                                                for (int i = 0; i < machines.Length; i++)
                                                                                    machines[i].CurrentSpeakerSet = new KeyValueObject(jsonCurrentValue.id, jsonCurrentValue.name);
                                                                                break; 
                                                                            }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    JsonCurrentPresetValue jsonCurrentPresetValue = JsonConvert.DeserializeObject<JsonCurrentPresetValue>(cStr, settings);
                                                                    if (jsonCurrentPresetValue != null && jsonCurrentPresetValue.key == "currentPreset")
                                                                    {
                                                                        Machine[] machines = GetMachines(jsonCurrentPresetValue.srpid);
                                                                        for (int i = 0; i < machines.Length; i++)
                                                                        {
                                                                            Machine machine = machines[i];
                                                                            // The loading flag drives two properties at once, so
                                                                            // a machine shows as busy exactly while its preset
                                                                            // is loading.
                                                                            machine.CurrentPreset = new KeyValueObject(jsonCurrentPresetValue.id, jsonCurrentPresetValue.name);
                                                                            machine.CurrentPresetIsLoading = jsonCurrentPresetValue.loading;
                                                                            machine.IsBusy = jsonCurrentPresetValue.loading;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        JsonCheckUpdatesValue jsonCheckUpdates = JsonConvert.DeserializeObject<JsonCheckUpdatesValue>(cStr, settings);
                                                                        if (jsonCheckUpdates != null && jsonCheckUpdates.key == "checkUpdates")
                                                                        {
                                                                            // This message carries srpid as a string inside a
                                                                            // nested machine object, so it is parsed to the int
                                                                            // that GetMachines expects; a non-numeric value
                                                                            // makes int.Parse throw.
                                                                            Machine[] machines = GetMachines(int.Parse(jsonCheckUpdates.machine.srpid));
                                                                            for (int i = 0; i < machines.Length; i++)
                                                                            {
                                                                                Machine machine = machines[i];
                                                                                machine.IsSoftwareUpdateAvailable = jsonCheckUpdates.system.update_available;
                                                                                machine.NewSoftwareVersion = jsonCheckUpdates.system.release;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            JsonCheckSecureUpdatesValue jsonCheckSecureUpdates = JsonConvert.DeserializeObject<JsonCheckSecureUpdatesValue>(cStr, settings);
                                                                            // The secure-update result rebuilds the update and
                                                                            // licence state of each matching machine. It marks a
                                                                            // software update as available, then decides
                                                                            // separately whether the installed version already
                                                                            // matches the offered one.
                                                                            if (jsonCheckSecureUpdates != null && jsonCheckSecureUpdates.key == "checkSecureUpdates")
                                                                            {
                                                                                Machine[] machines = GetMachines(jsonCheckSecureUpdates.srpid);
                                                                                for (int i = 0; i < machines.Length; i++)
                                                                                {
                                                                                    Machine machine = machines[i];
                                                                                    machine.IsSoftwareUpdateAvailable = true;
                                                                                    machine.NewSoftwareVersion = jsonCheckSecureUpdates.targetSystemVersion;
                                                                                    machine.IsSoftwareUpdateInProgress = jsonCheckSecureUpdates.isSoftwareUpdateInProgress;
                                                                                    machine.IsSoftwareUpdateDownloaded = jsonCheckSecureUpdates.isSoftwareUpdateDownloaded;
                                                                                    // The "Software available" text is written only when
                                                                                    // no update is running, so progress text from the
                                                                                    // update callback is kept during an installation.
                                                                                    if (!machine.IsSoftwareUpdateInProgress)
                                                                                    {
                                                                                        machine.SoftwareUpdateMessage = "Software available";
                                                                                    }
                                                                                    // For Nova machines the comparison uses
                                                                                    // SystemRelease; every other class uses Version.
                                                                                    // Both come from the initialization message.
                                                                                    var machineVersion = machine.ClassId == Machine.GtpType.Nova ? machine.SystemRelease : machine.Version;
                                                                                    var newSWVersion = machine.NewSoftwareVersion;
                                                                                    // The two version strings are copied to unmanaged
                                                                                    // ANSI memory for CompareSoftwareVersions. A result
                                                                                    // of 0 is taken to mean the versions are equal, so
                                                                                    // the machine counts as up to date.
                                                                                    if (machineVersion != null && newSWVersion != null)
                                                                                    {
                                                                                        unsafe
                                                                                        {
                                                                                            IntPtr machineVersionPtr = Marshal.StringToHGlobalAnsi(machineVersion);
                                                                                            IntPtr newSWVersionPtr = Marshal.StringToHGlobalAnsi(newSWVersion);
                                                                                            machine.IsSoftwareUpdateUpToDate = ValvaVelBridging.CompareSoftwareVersions((void*)machineVersionPtr, (void*)newSWVersionPtr) == 0;
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // If either version is missing no comparison is
                                                                                        // possible, and the machine is treated as up to
                                                                                        // date. PerformUpdates then asks for no software
                                                                                        // update.
                                                                                        machine.IsSoftwareUpdateUpToDate = true;
                                                                                    }
                                                                                    machine.IsLicenceUpgradeAvailable = jsonCheckSecureUpdates.licenseUpdateAvailable;
                                                                                    machine.IsLicenceUpgradeInProgress = jsonCheckSecureUpdates.isLicenceUpgradeInProgress;
                                                                                    // As with software, the licence message is reset
                                                                                    // only when no upgrade is in progress. Otherwise the
                                                                                    // running message is kept and may still receive the
                                                                                    // suffix below.
                                                                                    if (!machine.IsLicenceUpgradeInProgress)
                                                                                    {
                                                                                        machine.LicenceUpgradeMessage = "Licence Upgrade available.";
                                                                                    }
                                                                                    String sourceSMK = jsonCheckSecureUpdates.sourceSMK;
                                                                                    String targetSMK = jsonCheckSecureUpdates.targetSMK;
                                                                                    // A refresh is needed when the server says so or the
                                                                                    // source and target SMK strings differ. For example,
                                                                                    // "a1" against "b2" forces it even when
                                                                                    // cmkRefreshRequired is false.
                                                                                    machine.IsCMKRefreshRequired = jsonCheckSecureUpdates.cmkRefreshRequired || sourceSMK != targetSMK;
                                                                                    if (machine.IsCMKRefreshRequired)
                                                                                    {
                                                                                        machine.LicenceUpgradeMessage += "  (Necessary)";
                                                                                    }
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                JsonUpdatesValue jsonUpdates = JsonConvert.DeserializeObject<JsonUpdatesValue>(cStr, settings);
                                                                                // One shape serves two handlers, chosen by key: the
                                                                                // three update stages go to the software handler,
                                                                                // and the three licence steps go to the licence
                                                                                // handler.
                                                                                if (jsonUpdates != null && (jsonUpdates.key == "download" || jsonUpdates.key == "upload" || jsonUpdates.key == "verifyInstall"))
                                                                                {
                                                                                    OnSoftwareUpdateChangeCallback(jsonUpdates.key, jsonUpdates.srpid, jsonUpdates.status, jsonUpdates.errno, jsonUpdates.progress);
                                                                                }
                                                                                else if (jsonUpdates != null && (jsonUpdates.key == "fetchLicence" || jsonUpdates.key == "requestMachineToken" || jsonUpdates.key == "forwardLicence"))
                                                                                {
                                                                                    OnLicenceUpgradeChangeCallback(jsonUpdates.key, jsonUpdates.srpid, jsonUpdates.status, jsonUpdates.errno);
                                                                                }
                                                                                else
                                                                                {
                                                                                    JsonBackupValue jsonBackup = JsonConvert.DeserializeObject<JsonBackupValue>(cStr, settings);
                                                                                    // Backup progress is applied to ConnectedWith,
                                                                                    // whatever machine Backup was called for. States 0
                                                                                    // and 4 count as running; any other state shows as
                                                                                    // not backing up.
                                                                                    if (jsonBackup != null && jsonBackup.key == "backup")
                                                                                    {
                                                                                        ConnectedWith.IsBackuping = jsonBackup.state == 0 || jsonBackup.state == 4;
                                                                                        ConnectedWith.BackupProgress = jsonBackup.progress;
                                                                                        ConnectedWith.BackupMessage = jsonBackup.message;
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        JsonCacheSizeValue jsonCacheSize = JsonConvert.DeserializeObject<JsonCacheSizeValue>(cStr, settings);
                                                                                        // The last shape in the chain. A message that fails
                                                                                        // this check too has no effect.
                                                                                        if (jsonCacheSize != null && jsonCacheSize.key == "cacheSize")
                                                                                        {
                                                                                            CacheSize = jsonCacheSize.value;
                                                                                            DisplayCacheSize = jsonCacheSize.displayValue;
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Maps the log level to a console colour before printing, and leaves that colour set
        /// afterwards. Level 8 and any unlisted value both print in white.
        /// </summary>
        private void OutputCallback(int level, String cStr) 
        {
            switch (level)
            {
                case 1/*ERR*/: Console.ForegroundColor = ConsoleColor.Red;  break;
                case 2/*WARN*/: Console.ForegroundColor = ConsoleColor.Yellow;  break;
                case 4/*INFO*/: Console.ForegroundColor = ConsoleColor.Green; break;
                case 8/*DEBUG*/: Console.ForegroundColor = ConsoleColor.White; break;
                case 16/*TRACE*/: Console.ForegroundColor = ConsoleColor.Magenta; break;
                default: Console.ForegroundColor = ConsoleColor.White; break;
            }
            // Console write failures are swallowed, so a logging problem never throws back out of
            // the callback.
            try
            {
                Console.WriteLine(cStr);
            }
            catch
            {

            }
        }

        #endregion

        #region Network Functions

        /// <summary>
        /// _tempMachines holds the latest discovery snapshot until the next timer tick merges it
        /// into _machines. It is never shown directly.
        /// </summary>
        private Machine[] _tempMachines = new Machine[0];
        private Machine[] _machines = new Machine[0];
        private AudioMeters[] _audioMeters = new AudioMeters[0];
        private DateTime _lastAudioMetersDate;
        private Machine _connectedWith = null!;

        /// <summary>
        /// Repeated calls do nothing while a scan is running. A fresh scan empties the snapshot and
        /// marks it dirty, so the first tick drops any machines that discovery has not yet reported
        /// again.
        /// </summary>
        public void ScanLocalNetwork()
        {
            if (!ScanLocalNetworkIsRunning)
            {
                Message = "";
                ScanLocalNetworkIsRunning = true;
                _tempMachines = new Machine[0];
                _dirtyList = true;

                // A new timer is made for each scan and ticks every 1000 ms on a worker thread,
                // calling UpdateMachines. It runs until StopLocalNetwork closes it.
                _timer = new System.Timers.Timer();
                _timer.Elapsed += new System.Timers.ElapsedEventHandler(UpdateMachines);
                _timer.Interval = 1000;
                _timer.Start();

                ValvaVelBridging.ScanLocalNetwork();
            }
        }

        /// <summary>
        /// Closes the current timer if one was ever created, then clears the running flag so
        /// ScanLocalNetwork can start again, and finally tells the bridge to stop scanning.
        /// </summary>
        public void StopLocalNetwork()
        {
            if (_timer != null)
                _timer.Close();

            ScanLocalNetworkIsRunning = false;

            ValvaVelBridging.StopScanLocalNetwork();
        }

        /// <summary>
        /// Only stores the list and sets the dirty flag. Several discovery updates within one
        /// second are therefore merged in a single tick, using the last list received.
        /// </summary>
        private void OnDNSServiceDiscoveryChangeCallback(Machine[] foundList)
        {
            _tempMachines = foundList;
            _dirtyList = true;
        }

        bool _dirtyList = false;
        System.Timers.Timer _timer = null!;
        bool _scanLocalNetworkIsRunning = false;
        int _audioMetersChannels = 0;
        /// <summary>
        /// Merges the snapshot into _machines by IP address, keeping existing Machine objects so
        /// their state survives. Machines no longer reported are removed, and new ones are appended
        /// and sent to CheckUpdates. Nothing is done unless the list is dirty.
        /// </summary>
        private void UpdateMachines(System.Object source, ElapsedEventArgs e)
        {
            if (_dirtyList)
            {
                // The loop runs over the array that existed when it began, while removals build a
                // new array each time. Each removal is located in the current array with
                // Array.IndexOf.
                foreach (Machine machine in _machines)
                {
                    bool bFind = false;
                    foreach (Machine temp in _tempMachines)
                    {
                        if (temp.Ip == machine.Ip)
                        {
                            bFind = true;
                            break;
                        }
                    }
                    if (!bFind)
                    {
                        List<Machine> tempList = new List<Machine>(_machines);
                        tempList.RemoveAt(Array.IndexOf(_machines, machine));
                        _machines = tempList.ToArray();
                    }
                }

                foreach (Machine temp in _tempMachines)
                {
                    if (temp.Ip != "0.0.0.0")
                    {
                        bool bFind = false;
                        foreach (Machine machine in _machines)
                        {
                            if (temp.Ip == machine.Ip)
                            {
                                bFind = true;
                                break;
                            }
                        }
                        if (!bFind)
                        {
                            List<Machine> tempList = new List<Machine>(_machines);
                            tempList.Add(temp);
                            _machines = tempList.ToArray();
                            // Only newly added machines trigger an update check. Machines already
                            // in the list keep their update state across ticks.
                            CheckUpdates(temp);
                        }
                    }
                }
                _dirtyList = false;

                // The public list is sorted by Name in ordinal-free string comparison and assigned
                // through the property setter. This is the only place the list's change
                // notification fires during a scan.
                List<Machine> tempMachineList = new List<Machine>(_machines);
                tempMachineList.Sort(delegate (Machine a, Machine b)
                {
                    return a.Name.CompareTo(b.Name);
                });
                Machines = tempMachineList.ToArray();
            }
        }

        /// <summary>
        /// True when the saved lastMachine setting deserializes to a Machine. That setting is
        /// written after each successful connection (status 0).
        /// </summary>
        public bool HasLastMachine()
        {
            Machine machineSaved = JsonConvert.DeserializeObject<Machine>(Properties.Settings.Default.lastMachine);
            return machineSaved != null;
        }
        /// <summary>
        /// Connects to the saved machine only when autoConnect is enabled. Any exception while
        /// reading or connecting clears both settings and saves them, so the same failure does not
        /// repeat on the next start.
        /// </summary>
        public void AutoConnect()
        {
            if (Properties.Settings.Default.autoConnect)
            {
                try
                {
                    Machine machineSaved = JsonConvert.DeserializeObject<Machine>(Properties.Settings.Default.lastMachine);
                    if (machineSaved != null)
                    {
                        this.Connect(machineSaved);
                    }
                }
                catch (Exception)
                {
                    Properties.Settings.Default.lastMachine = null;
                    Properties.Settings.Default.autoConnect = false;
                    Properties.Settings.Default.Save();
                }
            }
        }

        #endregion

        #region Connexion (Singleton)

        /// <summary>
        /// A new socket UUID is created for each attempt. Connection callbacks are matched by that
        /// UUID in GetMachine, so events from an earlier attempt no longer reach this machine.
        /// </summary>
        public void Connect(Machine machine)
        {
            ConnectedWith = machine;
            ConnectedWith.SocketUUID = Guid.NewGuid().ToString();
            ConnectedWith.IsConnecting = true;
            ConnectedWith.Message = "Connecting to the host Garvera machine " + machine.Ip;
            Message = ConnectedWith.Message;
            // The bridge call runs on its own thread, so Connect returns at once. The outcome
            // arrives later through OnConnexionChangeCallback.
            new System.Threading.Thread(delegate()
            {
                unsafe
                {
                    IntPtr ip = Marshal.StringToHGlobalAnsi(machine.Ip);
                    IntPtr socketUUID = Marshal.StringToHGlobalAnsi(machine.SocketUUID);
                    ValvaVelBridging.Connect((void*)ip, (int)machine.ConnectMode, (void*)socketUUID);
                }
            }).Start();
        }

        /// <summary>
        /// Does nothing unless a connection is open or being opened. Otherwise
        /// ValvaVelBridging.Diconnect runs on a new thread, and the result comes back as a
        /// connection status message.
        /// </summary>
        public void Disconnect()
        {
            if (ConnectedWith.IsConnecting || ConnectedWith.IsConnected)
            {
                new System.Threading.Thread(delegate ()
                {
                    ValvaVelBridging.Diconnect();
                }).Start();
            }
        }

        /// <summary>
        /// Starts or stops the meter stream; data then arrives through AudioMetersCallback.
        /// </summary>
        public void ListenAudioMeters(bool bListen, bool bPostProcess)
        {
            ValvaVelBridging.ListenAudioMeters(bListen, bPostProcess);
        }

        /// <summary>
        /// Status codes below 100 mean connected and 100 or above mean not connected. Code 0 also
        /// saves the machine for AutoConnect, 1 and 2 may disconnect, 105 over WebSocket falls back
        /// to Telnet, and 200 clears ConnectedWith.
        /// </summary>
        private void OnConnexionChangeCallback(String socketUUID, int statusCode, String statusErr, String ip, int connectMode)
        {
            Machine machine = GetMachine(socketUUID);
            machine.IsConnecting = false;
            machine.ConnectMode = (Machine.ConnexionMode)connectMode;
            machine.SocketStatusCode = statusCode;
            switch (statusCode)
            {
                case 0: 
                    {
                        try
                        {
                            // The serialized machine becomes the lastMachine setting read by
                            // HasLastMachine and AutoConnect. A failure is only printed in red,
                            // and the connection stays up.
                            String machineSaved = JsonConvert.SerializeObject(machine);
                            Properties.Settings.Default.lastMachine = machineSaved;
                            Properties.Settings.Default.Save();
                        }
                        catch (Exception ex)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine(ex);
                        }
                        machine.Message = "Connected with " + machine.Name + (machine.ConnectMode == Machine.ConnexionMode.Telnet ? " (Legacy Mode)" : "");
                    }
                    break;
                case 100: machine.Message = "Diconnecting from " + machine.Name + " ..."; break;
                case 101: machine.Message = "You have been disconnected from " + machine.Name; break;
                case 102: machine.Message = "An error occured while connected to Garvera machine ! (" + statusErr + ")"; break;
                case 103: machine.Message = "Connexion was reset by peer !"; break;
                case 104: machine.Message = "Connection was cancel by user !"; break;
                case 105: machine.Message = "An error occured while connected to Garvera machine ! (" + statusErr + ")"; break;
                // Code 200 sets no message of its own. It resets ConnectedWith to Machine.DEFAULT
                // only when the event belongs to the current machine, so a late event from another
                // machine leaves the current connection alone.
                case 200:
                    if (ConnectedWith == machine)
                    {
                        ConnectedWith = Machine.DEFAULT;
                    }
                    break;
            }
            Message = machine.Message;

            // Losing the connection also clears IsInitialized, so a later "initialization" message
            // must arrive before update checks run again.
            bool b = statusCode < 100;
            if (machine.IsConnected != b)
            {
                machine.IsConnected = b;
                if (!b)
                {
                    machine.IsInitialized = false;
                }
            }

            if (statusCode == 1)
            {
                // On status 1, the connection is dropped if TimeElapsedSinceLastPing reports more
                // than 30000.
                if (ValvaVelBridging.TimeElapsedSinceLastPing() > 30000)
                {
                    Disconnect();
                }
            }

            if (statusCode == 2)
            {
                Disconnect();
            }

            // Example: a WebSocket attempt failing with 105 shows the error, marks the machine
            // disconnected, switches it to Telnet and calls Connect again with a new UUID. A
            // Telnet attempt failing with 105 is not retried.
            if (statusCode == 105 &&
                machine.ConnectMode == Machine.ConnexionMode.WebSocket)
            {
                machine.ConnectMode = Machine.ConnexionMode.Telnet;
                Connect(machine);
            }
        }

        /// <summary>
        /// Checks ConnectedWith first, then the discovered list. When nothing matches it returns
        /// Machine.DEFAULT, never null, so callers can write to the result without a null check.
        /// </summary>
        public Machine GetMachine(String uuid)
        {
            if (ConnectedWith.SocketUUID == uuid)
            {
                return ConnectedWith;
            }

            foreach (Machine machine in Machines)
            {
                if (machine.SocketUUID == uuid)
                {
                    return machine;
                }
            }

            return Machine.DEFAULT;
        }

        /// <summary>
        /// Collects every machine with the given srpid, with ConnectedWith first. The HashSet drops
        /// an entry that Machine's equality considers the same as one already added, such as the
        /// connected machine when it is also in the list. No match gives an empty array.
        /// </summary>
        public Machine[] GetMachines(int srpid)
        {
            HashSet<Machine> set = new HashSet<Machine>();
            if (ConnectedWith.Srpid == srpid) { set.Add(ConnectedWith); }

            foreach (Machine machine in Machines)
            {
                if (machine.Srpid == srpid) { set.Add(machine); }
            }

            return set.ToArray();
        }

        #endregion

        #region EuCon (Singleton)

        bool _isEuConLoaded = false;
        bool _isEuConLoading = false;
        bool _isEuConLibraryExist = false;
        string _euConVersion = null!;

        /// <summary>
        /// Records whether the EuCon library is present, then starts EuCon only when the user
        /// setting enableEuCon is on and the library exists.
        /// </summary>
        public void AutoConnectEuCon()
        {
            IsEuConLibraryExist = ValvaVelBridging.EuConLibraryExist();

            if (Properties.Settings.Default.enableEuCon && IsEuConLibraryExist)
            {
                InitializeEuCon();
            }
        }

        /// <summary>
        /// The loading flag stays true until OnEuConChangeCallback receives a status message,
        /// whatever its code.
        /// </summary>
        public void InitializeEuCon()
        {
            IsEuConLoading = true;
            ValvaVelBridging.InititalizeEuCon();
        }

        public void TerminateEuCon()
        {
            ValvaVelBridging.TerminateEuCon();
        }

        /// <summary>
        /// As with connections, a status below 100 means loaded. The version string is stored even
        /// when loading failed.
        /// </summary>
        private void OnEuConChangeCallback(int statusCode, String version)
        {
            IsEuConLoading = false;
            EuConVersion = version;
            bool b = statusCode < 100;
            if (IsEuConLoaded != b)
            {
                IsEuConLoaded = b;
            }
        }

        #endregion

        #region Volume (Singleton)

        public void SetVolume(float dB)
        {
            ValvaVelBridging.SetVolume(dB);
        }

        /// <summary>
        /// The up and down steps are fixed at +0.5 and -0.5, passed to SetVolumeByStep. The new
        /// level comes back through a "volume" message, not from these calls.
        /// </summary>
        public void SetVolumeStepUp()
        {
            SetVolumeByStep(0.5f);
        }

        public void SetVolumeStepDown()
        {
            SetVolumeByStep(-0.5f);
        }

        public void SetVolumeByStep(float step)
        {
            ValvaVelBridging.SetVolumeByStep(step);
        }

        #endregion

        #region Mute (Singleton)

        /// <summary>
        /// The mute, dim, bypass and talkback setters only send the command. The Machine flags
        /// change when the matching boolean message arrives in ServiceCallback.
        /// </summary>
        public void SetMute(bool bMute)
        {
            ValvaVelBridging.SetMute(bMute);
        }
        #endregion

        #region Dim (Singleton)

        public void SetDim(bool bDim)
        {
            ValvaVelBridging.SetDim(bDim);
        }
        #endregion

        #region Bypass (Singleton)

        public void SetBypass(bool bBypass)
        {
            ValvaVelBridging.SetBypass(bBypass);
        }

        #endregion

        #region St2Hifi (Singleton)

        public bool IsST2Hifi()
        {
            return ValvaVelBridging.IsST2Hifi();
        }

        /// <summary>
        /// Preset and profile changes are confirmed by "currentPreset" and "currentProfil"
        /// messages. While a preset is loading, those messages set CurrentPresetIsLoading and
        /// IsBusy.
        /// </summary>
        public void LoadPreset(int nPresetNumber)
        {
            ValvaVelBridging.LoadPreset(nPresetNumber);
        }

        public void LoadProfile(int nProfileNumber)
        {
            ValvaVelBridging.LoadProfile(nProfileNumber);
        }

        public void SetListeningFormat(uint nFormat)
        {
            ValvaVelBridging.SetListeningFormat(nFormat);
        }

        public void SetVolumeRef()
        {
            ValvaVelBridging.SetVolumeRef();
        }

        #endregion

        #region Talkback (Singleton)

        public void SetTalkback(bool bTalk)
        {
            ValvaVelBridging.SetTalkback(bTalk);
        }
        public void SetTalkback2(bool bTalk2)
        {
            ValvaVelBridging.SetTalkback2(bTalk2);
        }


        #endregion

        #region Software Update (Singleton)

        /// <summary>
        /// Turns an update stage and status code into message, progress and in-progress state on
        /// every machine with the srpid. Codes 100 to 103 end the update with progress 1.0;
        /// unlisted codes change nothing.
        /// </summary>
        private void OnSoftwareUpdateChangeCallback(String key, int srpid, int statusCode, int errno, Double progress)
        {
            Machine[] machines = GetMachines(srpid);

            for (int i = 0; i < machines.Length; i++)
            {
                switch (statusCode)
                {
                    case 0: // #define GTP_UPGRADE_STEP_CLIENT_PENDING
                        if (key == "download")
                            machines[i].SoftwareUpdateMessage = "Waiting for install ...";
                        if (key == "upload")
                            machines[i].SoftwareUpdateMessage = "Checking file ...";
                        if (key == "verifyInstall")
                            machines[i].SoftwareUpdateMessage = "Reboot in progress ...";
                        // The "upload" stage sets progress to -1 and turns off cancelling; the
                        // other stages leave progress and cancelling unchanged at this status.
                        if (key == "upload")
                        {
                            machines[i].IsSoftwareUpdateInProgress = true;
                            machines[i].SoftwareUpdateProgress = -1.0f;
                            machines[i].IsUpdatesCancellable = false;
                        }
                        break;

                    case 1: // #define GTP_UPGRADE_STEP_INIT
                        if (key == "download")
                            machines[i].SoftwareUpdateMessage = "Update is pending ...";
                        if (key == "upload")
                            machines[i].SoftwareUpdateMessage = "Installation is pending ...";
                        machines[i].IsSoftwareUpdateInProgress = true;
                        machines[i].SoftwareUpdateProgress = 0;
                        machines[i].IsUpdatesCancellable = true;
                        break;

                    case 2: // #define GTP_UPGRADE_STEP_FIRST
                        if (key == "download")
                            machines[i].SoftwareUpdateMessage = "Downloading update " + String.Format("{0:0.##}%", 0.0);
                        if (key == "upload")
                            machines[i].SoftwareUpdateMessage = "Install update " + String.Format("{0:0.##}%", 0.0);
                        break;

                    // progress is a fraction shown as a percentage with up to two decimals, for
                    // example 0.4567 becomes "45.67%" and 0.5 becomes "50%". The raw fraction is
                    // stored as SoftwareUpdateProgress.
                    case 3: // #define GTP_UPGRADE_STEP_PROGRESS
                        if (key == "download")
                            machines[i].SoftwareUpdateMessage = "Downloading update " + String.Format("{0:0.##}%", progress * 100);
                        if (key == "upload")
                            machines[i].SoftwareUpdateMessage = "Install update " + String.Format("{0:0.##}%", progress * 100);
                        machines[i].IsSoftwareUpdateInProgress = true;
                        machines[i].SoftwareUpdateProgress = (float)progress;
                        break;

                    case 4: // #define GTP_UPGRADE_STEP_FILE_INTEGRITY_STEP
                        if (key == "download")
                            machines[i].SoftwareUpdateMessage = "Verify update file integrity ...";
                        break;

                    // The verify and execute steps report no real progress, so fixed values of 0.2
                    // and 0.5 stand in for it.
                    case 5: // #define GTP_UPGRADE_STEP_VERIFY_INSTALL_STEP
                        if (key == "verifyInstall")
                            machines[i].SoftwareUpdateMessage = "Installation start ...";
                        machines[i].IsSoftwareUpdateInProgress = true;
                        machines[i].SoftwareUpdateProgress = 0.2f;
                        break;

                    case 6: // #define GTP_UPGRADE_STEP_EXEC_STEP
                        if (key == "verifyInstall")
                            machines[i].SoftwareUpdateMessage = "Installing update ...";
                        machines[i].IsSoftwareUpdateInProgress = true;
                        machines[i].SoftwareUpdateProgress = 0.5f;
                        break;

                    case 100: // #define GTP_UPGRADE_STEP_ERROR 100
                        machines[i].IsSoftwareUpdateInProgress = false;
                        machines[i].SoftwareUpdateProgress = 1.0f;
                        machines[i].SoftwareUpdateMessage = "An error has occurred ! (code:" + errno + ")";
                        break;

                    case 101: // #define GTP_UPGRADE_STEP_FILE_INTEGRITY_ERROR 101
                        machines[i].IsSoftwareUpdateInProgress = false;
                        machines[i].SoftwareUpdateProgress = 1.0f;
                        machines[i].SoftwareUpdateMessage = "Update file integrity failed !";
                        break;

                    case 102: // #define GTP_UPGRADE_STEP_INSTALL_ERROR 102
                        machines[i].IsSoftwareUpdateInProgress = false;
                        machines[i].SoftwareUpdateProgress = 1.0f;
                        machines[i].SoftwareUpdateMessage = "Installation failed !";
                        break;

                    // Completion resets the message to "Software available", the same text the
                    // secure-update check uses.
                    case 103: // #define GTP_UPGRADE_STEP_COMPLETED 103
                        machines[i].IsSoftwareUpdateInProgress = false;
                        machines[i].SoftwareUpdateProgress = 1.0f;
                        machines[i].SoftwareUpdateMessage = "Software available";
                        break;
                }
            }
        }

        /// <summary>
        /// Licence steps mirror the software update handler. A "forwardLicence" status 0 is the
        /// successful end, and 100, 102 and 103 also stop the upgrade with progress 1.0.
        /// </summary>
        private void OnLicenceUpgradeChangeCallback(String key, int srpid, int statusCode, int errno)
        {
            Machine[] machines = GetMachines(srpid);

            for (int i = 0; i < machines.Length; i++)
            {
                switch (statusCode)
                {
                    case 0: // #define LICENCE_UPGRADE_STEP_CLIENT_PENDING
                        if (key == "fetchLicence")
                            machines[i].LicenceUpgradeMessage = "Request authorization ...";
                        if (key == "requestMachineToken")
                            machines[i].LicenceUpgradeMessage = "Upgrade license ...";
                        if (key == "forwardLicence")
                            machines[i].LicenceUpgradeMessage = "Upgrade license completed.";
                        if (key == "forwardLicence")
                        {
                            machines[i].IsLicenceUpgradeInProgress = false;
                            machines[i].LicenceUpgradeProgress = 1.0f;
                        }
                        break;

                    case 1: // #define LICENCE_UPGRADE_STEP_INIT
                        if (key == "fetchLicence")
                            machines[i].LicenceUpgradeMessage = "Fetch licence is pending ...";
                        if (key == "requestMachineToken")
                            machines[i].LicenceUpgradeMessage = "Request authorization is pending ...";
                        if (key == "forwardLicence")
                            machines[i].LicenceUpgradeMessage = "Upgrade license is pending ...";
                        machines[i].IsLicenceUpgradeInProgress = true;
                        machines[i].LicenceUpgradeProgress = 0.0f;
                        machines[i].IsUpdatesCancellable = true;
                        break;

                    case 2: // #define LICENCE_UPGRADE_STEP_FIRST
                        machines[i].IsLicenceUpgradeInProgress = true;
                        break;

                    case 100: // #define LICENCE_UPGRADE_STEP_ERROR 100
                        machines[i].IsLicenceUpgradeInProgress = false;
                        machines[i].LicenceUpgradeProgress = 1.0f;
                        machines[i].LicenceUpgradeMessage = "An error has occurred ! (code:" + errno + ")";
                        break;

                    // Status 102 sets a failure message only for "fetchLicence" and
                    // "requestMachineToken"; for other keys the previous message stays.
                    case 102:
                        if (key == "fetchLicence")
                            machines[i].LicenceUpgradeMessage = "Fetch licence failed !";
                        if (key == "requestMachineToken")
                            machines[i].LicenceUpgradeMessage = "Request authorization failed !";
                        machines[i].IsLicenceUpgradeInProgress = false;
                        machines[i].LicenceUpgradeProgress = 1.0f;
                        break;

                    // Status 103 restores the "available" text, adding "  (Necessary)" again when
                    // a CMK refresh is still needed.
                    case 103:
                        machines[i].IsLicenceUpgradeInProgress = false;
                        machines[i].LicenceUpgradeProgress = 1.0f;
                        machines[i].LicenceUpgradeMessage = "Licence Upgrade available.";
                        if (machines[i].IsCMKRefreshRequired)
                            machines[i].LicenceUpgradeMessage += "  (Necessary)";
                        break;
                }
            }
        }

        /// <summary>
        /// Machines with Srpid 0 or below are skipped, so machines not yet initialized get no
        /// check. Only Nova machines send a request, on a new thread; the answer arrives as a
        /// "checkSecureUpdates" message.
        /// </summary>
        public void CheckUpdates(Machine machine)
        {
            if (machine.Srpid > 0)
            {
                new System.Threading.Thread(delegate ()
                {
                    if (machine.ClassId == Machine.GtpType.Nova)
                    {
                        unsafe
                        {
                            IntPtr ipPtr = Marshal.StringToHGlobalAnsi(machine.Ip);
                            ValvaVelBridging.CheckSecureUpdates((void*)ipPtr, machine.Srpid, (uint)machine.GetSystemTypeIndex);
                        }
                    }
                }).Start();
            }
        }

        /// <summary>
        /// Calls CheckUpdates on each machine in the discovered list; the ConnectedWith machine is
        /// covered only if it is also in that list.
        /// </summary>
        public void CheckAllUpdates()
        {
            foreach (Machine machine in Machines)
            {
                CheckUpdates(machine);
            }
        }

        /// <summary>
        /// The three flags passed in are those set by the last secure-update check. A software
        /// update is requested only when the machine is not marked up to date. Non-Nova machines
        /// are ignored.
        /// </summary>
        public void PerformUpdates(Machine machine)
        {
            new System.Threading.Thread(delegate ()
            {
                if (machine.ClassId == Machine.GtpType.Nova)
                {
                    unsafe
                    {
                        IntPtr ipPtr = Marshal.StringToHGlobalAnsi(machine.Ip);
                        ValvaVelBridging.PerformSecureUpdates((void*)ipPtr, machine.Srpid, !machine.IsSoftwareUpdateUpToDate, machine.IsLicenceUpgradeAvailable, machine.IsCMKRefreshRequired, (uint)machine.GetSystemTypeIndex);
                    }
                }
            }).Start();
        }

        /// <summary>
        /// Cancels by srpid on a new thread; the bridge reports the resulting state through the
        /// update or licence status messages.
        /// </summary>
        public void CancelUpdates(Machine machine)
        {
            new System.Threading.Thread(delegate ()
            {
                ValvaVelBridging.CancelUpdates(machine.Srpid);
            }).Start();
        }

        #endregion

        #region Cache (Singleton)

        /// <summary>
        /// Clears the cache through the bridge; the size shown changes only when a new "cacheSize"
        /// message arrives.
        /// </summary>
        public void ClearCache()
        {
            ValvaVelBridging.ClearCache();
        }

        int _cacheSize = 0;
        string _displayCacheSize = "0 MB";

        #endregion

        #region Backup (Singleton)

        /// <summary>
        /// Runs only for machines with a positive Srpid, on a new thread. Progress is reported
        /// through "backup" messages, which ServiceCallback applies to ConnectedWith.
        /// </summary>
        public void Backup(Machine machine)
        {
            if (machine.Srpid > 0)
            {
                new System.Threading.Thread(delegate ()
                {
                    unsafe
                    {
                        IntPtr ipPtr = Marshal.StringToHGlobalAnsi(machine.Ip);
                        ValvaVelBridging.Backup((void*)ipPtr, machine.Srpid);
                    }
                }).Start();
            }
        }

        /// <summary>
        /// Cancels every backup at once through the bridge, on a new thread, so the caller does not
        /// wait for it.
        /// </summary>
        public void CancelAllBackups()
        {
            new System.Threading.Thread(delegate ()
            {
                ValvaVelBridging.CancelAllBackups();
            }).Start();
        }

        #endregion
    }
}
