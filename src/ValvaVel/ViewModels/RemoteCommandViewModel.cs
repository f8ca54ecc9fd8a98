/*
 * Backs the remote control panel for the one Machine passed to the constructor. It exposes volume,
 * codec, upmixer, presets, profiles and listening formats read live from that machine.
 * Machine_PropertyChanged raises the machine's notifications again under matching names and adds
 * the derived properties that depend on them. Three commands open and close the presets, profiles
 * and listening-formats panels, and any call clears the other two, so at most one is open.
 */
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using ValvaVel.Models;

namespace ValvaVel.ViewModels
{
    public class RemoteCommandViewModel : ObservableObject
    {
        public readonly IGarveraServiceProxy GarveraService = Ioc.Default.GetRequiredService<IGarveraServiceProxy>();
        private Machine _machine;
        private bool _togglePresets = false;
        private bool _toggleProfils = false;
        private bool _toggleListeningFormats = false;

        public RemoteCommandViewModel(Machine machine)
        {
            _machine = machine;
            // The machine must not be null, since its event is subscribed to here and every getter
            // dereferences it.
            _machine.PropertyChanged += Machine_PropertyChanged;

            // RelayCommand is created without a CanExecute delegate, so the commands are always
            // enabled.
            TogglePresetsCommand = new RelayCommand(TogglePresetsProcess);
            ToggleProfilsCommand = new RelayCommand(ToggleProfilsProcess);
            ToggleListeningFormatsCommand = new RelayCommand(ToggleListeningFormatsProcess);
        }

        public ICommand TogglePresetsCommand { get; }
        public ICommand ToggleProfilsCommand { get; }
        public ICommand ToggleListeningFormatsCommand { get; }

        public bool IsMuted => _machine.IsMuted;

        public bool IsDimed => _machine.IsDimed;

        /// <summary>
        /// DisplayVolume is split on spaces. "-20.0 dB" gives "-20.0" here and "dB" as the unit. A
        /// value with no space gives the whole string here and an empty unit.
        /// </summary>
        public string DisplayVolume => _machine.DisplayVolume.Split(" ")[0];

        public string DisplayVolumeUnit => _machine.DisplayVolume.Split(" ").Length < 2 ? "" : _machine.DisplayVolume.Split(" ")[1];

        public float MaxVolume => _machine.MaxVolume;

        public bool HasMetaPresets => _machine.Has(Machine.Functionnality.MetaPresets);

        public bool HasListeningFormats => _machine.Has(Machine.Functionnality.ListeningFormats);

        public bool HasCurrentSamplingRate => _machine.Has(Machine.Functionnality.CurrentSamplingRate);

        public bool HasCurrentCodec => _machine.Has(Machine.Functionnality.CurrentCodec);

        public bool HasCurrentUpmixer => _machine.Has(Machine.Functionnality.CurrentUpmixer);

        public bool HasCurrentCodecAndCurrentUpmixer => _machine.Has(Machine.Functionnality.CurrentCodec) && _machine.Has(Machine.Functionnality.CurrentUpmixer);

        public string CurrentCodec => _machine.CurrentCodec;

        public string CurrentUpmixer => _machine.CurrentUpmixer;

        /// <summary>
        /// An upmixer of "none", in any letter case, shows only the codec. Otherwise, codec "A" and
        /// upmixer "B" give "A - B".
        /// </summary>
        public string CurrentCodecAndCurrentUpmixer => _machine.CurrentUpmixer.Equals("none", StringComparison.OrdinalIgnoreCase) ? _machine.CurrentCodec : _machine.CurrentCodec + " - " + _machine.CurrentUpmixer;

        public KeyValueObject CurrentPreset => _machine.CurrentPreset;

        public bool CurrentPresetIsLoading => _machine.CurrentPresetIsLoading;

        public KeyValueObject CurrentProfil => _machine.CurrentProfil;

        public UnsignedKeyValueObject CurrentListeningFormat => _machine.CurrentListeningFormat;

        public List<KeyValueObject> Presets => _machine.Presets;

        public List<KeyValueObject> Profils => _machine.Profils;

        public List<UnsignedKeyValueObject> ListeningFormats => _machine.ListeningFormats;

        public int SamplingRate => _machine.SamplingRate;

        public bool IsBypassed => _machine.IsBypassed;

        /// <summary>
        /// One column, plus one when the machine supports MetaPresets, giving 1 or 2.
        /// </summary>
        public int NumColumns
        {
            get
            {
                int numColumn = 1;
                if (_machine.Has(Machine.Functionnality.MetaPresets))
                {
                    numColumn++;
                }
                return numColumn;
            }
        }

        public bool TogglePresets
        {
            get { return _togglePresets; }
            set
            {
                // SetProperty raises only on a change, and the explicit call raises again on every
                // assignment, so bindings re-read even when the value is the same. The two toggles
                // below do the same.
                SetProperty(ref _togglePresets, value);
                OnPropertyChanged(new PropertyChangedEventArgs("TogglePresets"));
            }
        }

        public bool ToggleProfils
        {
            get { return _toggleProfils; }
            set
            {
                SetProperty(ref _toggleProfils, value);
                OnPropertyChanged(new PropertyChangedEventArgs("ToggleProfils"));
            }
        }
        public bool ToggleListeningFormats
        {
            get { return _toggleListeningFormats; }
            set
            {
                SetProperty(ref _toggleListeningFormats, value);
                OnPropertyChanged(new PropertyChangedEventArgs("ToggleListeningFormats"));
            }
        }

        /// <summary>
        /// DisplayVolume refreshes both the number and the unit. CurrentCodec and CurrentUpmixer
        /// each also refresh the combined codec-and-upmixer text.
        /// </summary>
        private void Machine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsMuted")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsMuted"));
            }
            else if (e.PropertyName == "IsDimed")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsDimed"));
            }
            else if (e.PropertyName == "DisplayVolume")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("DisplayVolume"));
                OnPropertyChanged(new PropertyChangedEventArgs("DisplayVolumeUnit"));
            }
            else if (e.PropertyName == "MaxVolume")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("MaxVolume"));
            }
            else if (e.PropertyName == "CurrentCodec")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentCodec"));
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentCodecAndCurrentUpmixer"));
            }
            else if (e.PropertyName == "SamplingRate")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("SamplingRate"));
            }
            else if (e.PropertyName == "IsBypassed")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("IsBypassed"));
            }
            else if (e.PropertyName == "CurrentPreset")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentPreset"));
            }
            else if (e.PropertyName == "CurrentPresetIsLoading")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentPresetIsLoading"));
            }
            else if (e.PropertyName == "CurrentProfil")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentProfil"));
            }
            else if (e.PropertyName == "CurrentListeningFormat")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentListeningFormat"));
            }
            else if (e.PropertyName == "CurrentUpmixer")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentUpmixer"));
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentCodecAndCurrentUpmixer"));
            }
            else if (e.PropertyName == "Presets")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("Presets"));
            }
            else if (e.PropertyName == "Profils")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("Profils"));
            }
            else if (e.PropertyName == "ListeningFormats")
            {
                OnPropertyChanged(new PropertyChangedEventArgs("ListeningFormats"));
            }
        }

        /// <summary>
        /// Flips the presets panel and closes the others. For example, with profiles open, this
        /// opens presets and closes profiles.
        /// </summary>
        public void TogglePresetsProcess()
        {
            TogglePresets = !TogglePresets;
            ToggleProfils = false;
            ToggleListeningFormats = false;
        }

        /// <summary>
        /// Flips the profiles panel and closes the presets and listening-formats panels.
        /// </summary>
        public void ToggleProfilsProcess()
        {
            TogglePresets = false;
            ToggleProfils = !ToggleProfils;
            ToggleListeningFormats = false;
        }
        /// <summary>
        /// Flips the listening-formats panel and closes the presets and profiles panels.
        /// </summary>
        public void ToggleListeningFormatsProcess()
        {
            TogglePresets = false;
            ToggleProfils = false;
            ToggleListeningFormats = !ToggleListeningFormats;
        }
    }
}
