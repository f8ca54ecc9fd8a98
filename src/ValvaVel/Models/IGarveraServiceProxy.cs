/*
 * Declares the contract between the app and a device service: get-only state for discovery,
 * connection, audio meters, EuCon and cache, and methods for connection, volume, monitoring,
 * presets and updates, with change events inherited from the two ComponentModel interfaces. It
 * also defines ChannelMeter, a struct laid out for marshalling to or from native memory.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ValvaVel.Models
{
    /// <summary>
    /// Sequential layout keeps fields in declared order, so the struct matches a native record of
    /// an int, three floats and an inline character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ChannelMeter
    {
        public int channel_id;
 	    public float peak_db;
 	    public float peak_max_db;
 	    public float rms_db;
 	    /// <summary>
 	    /// ByValTStr with SizeConst 4 marshals the label as an inline 4-character buffer that
 	    /// includes the terminating null, so at most 3 characters survive and longer labels are
 	    /// truncated.
 	    /// </summary>
 	    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
 	    public string ch_label;
    }

    /// <summary>
    /// Every property is get-only, so callers change state only through the methods and observe the
    /// results through the inherited change events.
    /// </summary>
    public interface IGarveraServiceProxy : INotifyPropertyChanging, INotifyPropertyChanged
    {

        bool ScanLocalNetworkIsRunning { get; }
        Machine[] Machines { get; }
        AudioMeters[] AudioMeters { get; }
        DateTime LastAudioMetersDate { get; }
        int AudioMetersChannels { get; }
        Machine ConnectedWith { get; }

        bool IsEuConLoading { get; }
        bool IsEuConLoaded { get; }
        bool IsEuConLibraryExist { get; }
        string EuConVersion { get; }
        string Message { get; }
        int CacheSize { get; }
        string DisplayCacheSize { get; }

        void ScanLocalNetwork();
        void StopLocalNetwork();
        bool HasLastMachine();
        void AutoConnect();
        void Connect(Machine machine);
        void Disconnect();
        void ListenAudioMeters(bool bListen, bool bPostProcess);

        void SetVolume(float dB);
        void SetVolumeStepUp();
        void SetVolumeStepDown();
        void SetVolumeByStep(float step);
        void SetVolumeRef();

        void SetMute(bool bMute);
        void SetDim(bool bDim);
        void SetBypass(bool bBypass);

        bool IsST2Hifi();

        void LoadPreset(int nPresetNumber);
        void LoadProfile(int nProfileNumber);
        void SetTalkback(bool bTalk);
        void SetTalkback2(bool bTalk2);
        void SetListeningFormat(uint nFormat);

        void CheckUpdates(Machine machine);
		void CheckAllUpdates();
        void PerformUpdates(Machine machine);
        void CancelUpdates(Machine machine);
		void ClearCache();
        void Backup(Machine machine);
        void CancelAllBackups();
        void InitializeEuCon();
        void TerminateEuCon();
    }
}
