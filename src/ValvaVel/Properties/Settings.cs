/*
 * Three user-scoped settings stored through ApplicationSettingsBase and reached through one shared
 * Default instance. Each property reads and writes the settings indexer under its own name.
 * Reading lastMachine turns a stored null into an empty string.
 */
using System.Configuration;

namespace ValvaVel.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that settings can be read and written from several
        /// threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string lastMachine
        {
            get => (string)this[nameof(lastMachine)] ?? "";
            set => this[nameof(lastMachine)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool autoConnect
        {
            // The unboxing cast relies on a bool being stored; the "False" default means there is
            // always one.
            get => (bool)this[nameof(autoConnect)];
            set => this[nameof(autoConnect)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool enableEuCon
        {
            get => (bool)this[nameof(enableEuCon)];
            set => this[nameof(enableEuCon)] = value;
        }
    }
}
