/*
 * Supplies fixed, canned values for the service proxy contract so the app can run without a real
 * device: every property getter returns a constant or a freshly built object, and every command
 * method throws NotImplementedException. A static constructor fills one shared machine list before
 * the type is first used; nothing else in this class reads or writes that list. No property value
 * ever changes, so although the class derives from ObservableObject it raises no change
 * notifications itself. Callers in demo mode can bind to the properties but must not invoke the
 * methods.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ValvaVel.Models.Demo
{
    /// <summary>
    /// ObservableObject supplies the PropertyChanging and PropertyChanged events that the interface
    /// inherits from its two ComponentModel parents.
    /// </summary>
    public class GarveraServiceProxyDemo : ObservableObject, IGarveraServiceProxy
    {
        /// <summary>
        /// Public, static and writable, so any code may replace the array; after the static
        /// constructor runs it holds exactly one entry.
        /// </summary>
        public static Machine[] DNSSDMachines;

        /// <summary>
        /// Runs once, before the first static member access or instance creation, so DNSSDMachines
        /// is already set whenever it is read through this type.
        /// </summary>
        static GarveraServiceProxyDemo()
        {
            DNSSDMachines = new Machine[]{new Machine("Nova64.local.",
                   "10.50.210.181",
                   "Nova-64",
                   0x01600040,
                   Machine.ConnexionMode.WebSocket, "", 64, 22, "Nova","Nova",0x01600040, "FIELD", "1.0.7") };
        }

        public AudioMeters[] AudioMeters
        {
            get
            {
                // A new array is built on each read, so two reads never return the same instance
                // and a caller's earlier result is never altered; its six entries match the count
                // AudioMetersChannels reports.
                AudioMeters[] t = new AudioMeters[]{
                    new AudioMeters(2,-127,-127,-07.5f,"C"),
                    new AudioMeters(3,-127,-127,-08.5f, "Lfe"),
                    new AudioMeters(4,-127,-127,-69.5f, "Ls"),
                    new AudioMeters(5,-127,-127,-116.5f, "Rs"),
                    new AudioMeters(6,-127,-127,-68.5f, "Lrs"),
                    new AudioMeters(7,-127,-127,-54.5f, "Rrs")
                };

                return t;
            }
        }

        public DateTime LastAudioMetersDate
        {
            get
            {
                // Returns the current local time on every read, so this value keeps advancing with
                // the clock even though the meter values never change.
                return DateTime.Now;
            }
        }

        public int AudioMetersChannels
        {
            get
            {
                // Fixed at 6, equal to the number of entries the AudioMeters getter returns.
                return 6;
            }
        }

        public bool ScanLocalNetworkIsRunning
        {
            get
            {
                return false;
            }
        }

        public Machine ConnectedWith
        {
            get
            {
                // A new Machine is created on each read, so two reads are never the same
                // reference; its last two constructor arguments are null, unlike the one entry in
                // DNSSDMachines.
                Machine mach = new Machine("D-Mon-22.local.",
                                                    "10.50.211.31",
                                                    "D-Mon-22",
                                                    0x00B00016,
                                                    Machine.ConnexionMode.WebSocket, "D-Mon 22 (11534358) \nVersion 4.2.2.34", 22, 11, "AL", "D-Mon", 0x00B00016, null, null);
                return mach;
            }
        }

        public Machine[] Machines
        {
            get 
            {
                // An empty array rather than null, so callers can enumerate it without a null
                // check.
                Machine[] mach = new Machine[0];
                return mach;
            }
        }

        /// <summary>
        /// This flag and the two below are all false, so the demo reports the EuCon library as
        /// absent, not loading and not loaded.
        /// </summary>
        public bool IsEuConLoading
        {
            get
            {
                return false;
            }
        }

        public bool IsEuConLoaded
        {
            get
            {
                return false;
            }
        }

        public bool IsEuConLibraryExist
        {
            get
            {
                return false;
            }
        }

        public string EuConVersion
        {
            get
            {
                return "Unknow";
            }
        }

        public string Message
        {
            get
            {
                // Constant status text, the only place the demo identifies itself to the user.
                return "DEMO mode";
            }
        }


        /// <summary>
        /// Reports no cache: size zero here and an empty string for its display form.
        /// </summary>
        public int CacheSize {
            get {
                return 0;
            }
        }
        public string DisplayCacheSize {
            get {
                return "";
            }
        }

        /// <summary>
        /// This method and every one after it throws NotImplementedException, including the two
        /// that return bool, so none of them may be called on the demo proxy.
        /// </summary>
        public void ScanLocalNetwork()
        {
            throw new NotImplementedException();
        }
        public void StopLocalNetwork()
        {
            throw new NotImplementedException();
        }
        public bool HasLastMachine()
        {
            throw new NotImplementedException();
        }
        public void AutoConnect()
        {
            throw new NotImplementedException();
        }
        public void Connect(Machine machine)
        {
            throw new NotImplementedException();
        }

        public void Disconnect()
        {
            throw new NotImplementedException();
        }

        public void ListenAudioMeters(bool bListen, bool bPostProcess)
        {
            throw new NotImplementedException();
        }

        public void SetVolumeStepUp()
        {
            throw new NotImplementedException();
        }
        public void SetVolumeStepDown()
        {
            throw new NotImplementedException();
        }
        public void SetVolume(float dB)
        {
            throw new NotImplementedException();
        }
        public void SetVolumeByStep(float step)
        {
            throw new NotImplementedException();
        }
        public void SetVolumeRef()
        {
            throw new NotImplementedException();
        }
        public void SetMute(bool bMute)
        {
            throw new NotImplementedException();
        }
        public void SetDim(bool bDim)
        {
            throw new NotImplementedException();
        }
        public void SetBypass(bool bBypass)
        {
            throw new NotImplementedException();
        }
        public bool IsST2Hifi()
        {
            throw new NotImplementedException();
        }
        public void LoadPreset(int nPresetNumber)
        {
            throw new NotImplementedException();
        }
        public void LoadProfile(int nProfileNumber)
        {
            throw new NotImplementedException();
        }
        public void SetTalkback(bool bTalk)
        {
            throw new NotImplementedException();
        }
        public void SetTalkback2(bool bTalk2)
        {
            throw new NotImplementedException();
        }
        public void SetListeningFormat(uint nFormat)
        {
            throw new NotImplementedException();
        }
        public void CheckUpdates(Machine machine)
        {
            throw new NotImplementedException();
        }
        public void CheckAllUpdates()
        {
            throw new NotImplementedException();
        }
        public void PerformUpdates(Machine machine)
        {
            throw new NotImplementedException();
        }
        public void CancelUpdates(Machine machine)
        {
            throw new NotImplementedException();
        }
        public void ClearCache() {
            throw new NotImplementedException();
        }
        public void Backup(Machine machine){
            throw new NotImplementedException();
        }
        public void CancelAllBackups(){
            throw new NotImplementedException();
        }
        public void InitializeEuCon() {
            throw new NotImplementedException();
        }
        public void TerminateEuCon() {
            throw new NotImplementedException();
        }
    }
}
