/*
 * Plain classes with public fields only, one per message shape and no behaviour. Every one has a
 * key string. Most also have an integer srpid, which Machine stores as Srpid. The exception is
 * JsonCheckUpdatesValue, which has no top-level srpid and carries it as a string inside its nested
 * machine object. Renaming or retyping a field changes which message member it matches.
 */
using System.Collections.Generic;

// The JSON messages that the Garvera bridge calls back with, under the names the proxy reads.
namespace ValvaVel.Models
{
    public class JsonErrorValue
    {
        public string key;
    }

    /// <summary>
    /// connectMode is a plain int here, while Machine keeps the connection mode as its
    /// ConnexionMode enum.
    /// </summary>
    public class JsonConnexionValue
    {
        public string key;
        public string socketUUID;
        public int status;
        public string error;
        public string ip;
        public int connectMode;
    }

    public class JsonMonitoringValue
    {
        public string key;
        public string socketUUID;
        public int status;
        public bool advancedMonitoringEnabled;
        public int srpid;
        public string version;
        public int classId;
        public string systemRelease;
        public string systemType;
    }

    public class JsonEuConValue
    {
        public string key;
        public int value;
        public string version;
    }

    public class JsonStringValue
    {
        public string key;
        public int srpid;
        public string value;
    }

    /// <summary>
    /// The value is a uint, the same type as Machine.CurrentListeningFormatId, unlike the int and
    /// float values of the neighbouring classes.
    /// </summary>
    public class JsonUIntValue
    {
        public string key;
        public int srpid;
        public uint value;
    }

    public class JsonBoolValue
    {
        public string key;
        public int srpid;
        public bool value;
    }

    public class JsonDisplayValue
    {
        public string key;
        public int srpid;
        public float value;
        public string displayValue;
    }

    public class JsonFloatValue
    {
        public string key;
        public int srpid;
        public float value;
    }

    public class JsonAudioStatusValue
    {
        public string key;
        public int srpid;
        public bool master;
        public int samplingRate;
        public bool syncError;
    }

    /// <summary>
    /// values starts as an empty list, so an instance whose values are never assigned holds an
    /// empty list rather than null.
    /// </summary>
    public class JsonListValue
    {
        public string key;
        public int srpid;
        public List<KeyValueObject> values = new List<KeyValueObject>();
    }

    /// <summary>
    /// The same shape as JsonListValue, but its entries are UnsignedKeyValueObject, the element
    /// type of Machine.ListeningFormats.
    /// </summary>
    public class JsonUnsignedListValue
    {
        public string key;
        public int srpid;
        public List<UnsignedKeyValueObject> values = new List<UnsignedKeyValueObject>();
    }

    public class JsonCurrentValue
    {
        public string key;
        public int srpid;
        public int id;
        public string name;
    }

    public class JsonCurrentPresetValue
    {
        public string key;
        public int srpid;
        public int id;
        public string name;
        public bool loading;
    }

    /// <summary>
    /// The only class with nested objects. A reader must go through machine and system, either of
    /// which can be null if never assigned, and must parse machine.srpid from a string to compare
    /// it with the int srpid used elsewhere.
    /// </summary>
    public class JsonCheckUpdatesValue
    {
        public class MachineValue
        {
            public string srpid;
        }

        public class SystemValue
        {
            public bool update_available;
            public string release;
        }

        public string key;
        public MachineValue machine;
        public SystemValue system;
    }

    public class JsonCheckSecureUpdatesValue
    {
        public string key;
        public int srpid;
        public string targetSystemVersion;
        public bool isSoftwareUpdateInProgress;
        public bool isSoftwareUpdateDownloaded;
        public bool licenseUpdateAvailable;
        public bool isLicenceUpgradeInProgress;
        public bool cmkRefreshRequired;
        public string sourceSMK;
        public string targetSMK;
    }

    public class JsonUpdatesValue
    {
        public string key;
        public int srpid;
        public int status;
        public int errno;
        public double progress;
    }

    public class JsonBackupValue
    {
        public string key;
        public int state;
        public float progress;
        public string message;
    }

    public class JsonCacheSizeValue
    {
        public string key;
        public int value;
        public string displayValue;
    }
}
