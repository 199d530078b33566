/*
 * The configuration screen's view model. Most of its properties pass straight through to the
 * shared ClientSettings, so an edit here is seen by every other screen that reads those settings.
 * ZeroOverride and UserAttributes are held only in this class. The mail attribute is kept as the
 * "EMail" entry of the settings' AD attribute list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using GarleRio.Properties;
using BrivaLin;

namespace GarleRio.Settings
{
    public class ConfigurationViewModel : SettingsProxyViewModel
    {
        ObservableCollection<string> _attributeList;
        bool _zeroOverride;

        public ConfigurationViewModel(SettingsViewModel settingsVm) : base(settingsVm)
        {
        }

        public int PollingInterval
        {
            get => _settingsVm.ClientSettings.PollingInterval;
            set
            {
                // Writes directly into the shared settings object before raising the change, so
                // the stored value and the binding stay in step.
                _settingsVm.ClientSettings.PollingInterval = value;
                OnPropertyChanged();
            }
        }

        public bool DebugLogging
        {
            get => _settingsVm.ClientSettings.Debug;
            set
            {
                _settingsVm.ClientSettings.Debug = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stored only in this view model, not in ClientSettings, so its value lives only as long
        /// as this instance.
        /// </summary>
        public bool ZeroOverride
        {
            get => _zeroOverride;
            set
            {
                _zeroOverride = value;
                OnPropertyChanged();
            }
        }

        public string AdminGroup
        {
            get => _settingsVm.ClientSettings.AdminGroup;
            set
            {
                _settingsVm.ClientSettings.AdminGroup = value;
                OnPropertyChanged();
            }
        }

        public bool UseGC
        {
            get => _settingsVm.ClientSettings.UseGC;
            set
            {
                _settingsVm.ClientSettings.UseGC = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read-only and never raises a change, so the view sees the value only when the binding
        /// first reads it.
        /// </summary>
        public bool IsOpenLDAP => _settingsVm.ClientSettings.IsOpenLDAP;

        /// <summary>
        /// Replacing the collection raises a change. Adding or removing items notifies through
        /// ObservableCollection itself.
        /// </summary>
        public ObservableCollection<string> UserAttributes
        {
            get => _attributeList; 
            set
            {
                _attributeList = value;
                OnPropertyChanged();
            }
        }

        public string MailAttribute
        {
            // Returns the Value of the first AD attribute named "EMail", or null when there is
            // none.
            get => _settingsVm.ClientSettings.ADAttributes.Where(a => a.Attribute == "EMail")?.FirstOrDefault()?.Value;
            set
            {
                // Updates only an existing "EMail" entry. If there is none, the new value is
                // dropped and no change is raised.
                var prop = _settingsVm.ClientSettings.ADAttributes.Where(a => a.Attribute == "EMail").FirstOrDefault();
                if (prop != null)
                {
                    prop.Value = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
