/*
 * Describes one column of the noise test view for a single tracker group definition. The
 * constructor looks up the header and group type in the application's tracker group list and lets
 * a priority name from TrackedObjectName replace that header. It then wraps the definition and the
 * app settings in their own view models. Locations are kept as a list but exposed for binding as
 * one comma-joined string.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PellaRen.Common.ViewModels.NoiseTest
{
    public class NoiseColumnViewModel : BindableBase
    {
        private TGDefinitionViewModel _trackerGroupDefinition;
        public TGDefinitionViewModel TrackerGroupDefinition
        {
            get => _trackerGroupDefinition;
            set
            {
                if (TrackerGroupDefinition == value) return;
                SetValue(ref _trackerGroupDefinition, value);
            }
        }

        private AppSettingsViewModel _appSettings;
        public AppSettingsViewModel AppSettings
        {
            get => _appSettings;
            set => SetValue(ref _appSettings, value);
        }

        /// <summary>
        /// Backing list for ActiveLocations. The getter joins with a comma and a space, but the
        /// setter splits on a bare comma without trimming. So {"A","B"} set as "A,B" reads back as
        /// "A, B", and writing that text back stores "A" and " B".
        /// </summary>
        private List<string> _activeLocations;
        public string ActiveLocations
        {
            get => String.Join(", ", _activeLocations);
            set
            {
                var valueList = new List<string>();
                valueList = value.Split(',').ToList();
                SetValue(ref _activeLocations, valueList);
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _headerText;
        public string HeaderText
        {
            get => _headerText;
            set => SetValue(ref _headerText, value);
        }

        private TrackerGroupType _trackerGroupType;
        public TrackerGroupType TrackerGroupType
        {
            get => _trackerGroupType;
            set => SetValue(ref _trackerGroupType, value);
        }

        public NoiseColumnViewModel(TrackerGroupDefinition trackerGroupDefinition, IEnumerable<string> locations)
        {
            // If no tracker group has the matching Id, HeaderText stays null and TrackerGroupType
            // keeps its default, unless the priority lookup below supplies a name.
            var trackerGroup = App.TrackerGroups.FirstOrDefault(tg => tg.Id == trackerGroupDefinition.TrackerGroupId);
            if (trackerGroup != null)
            {
                HeaderText = trackerGroup.Name;
                TrackerGroupType = trackerGroup.Type;
            }

            // Runs after the group lookup, so a priority name, when one is found, overrides the
            // group's own name.
            if (TrackedObjectName.TryGetPriority(trackerGroupDefinition.TrackerGroupId, out string name))
            {
                HeaderText = name;
            }

            AppSettings = new AppSettingsViewModel(MainViewModel.Current.App);
            TrackerGroupDefinition = new TGDefinitionViewModel(trackerGroupDefinition);
            ActiveLocations = String.Join(",", locations);
        }
        
    }
}
