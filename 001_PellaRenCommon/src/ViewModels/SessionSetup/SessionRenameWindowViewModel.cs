/*
 * Holds the state of a session rename dialog: the edited name, the name it started from, and the
 * names already in use. ValidateName cleans the edited name with NameUtilities.CleanName and
 * checks it against the existing names, passing the previous name along. It returns that check's
 * tuple unchanged.
 */
using EZMetrology.MVVM;
using System;
using System.Collections.Generic;
using PellaRen.Common.Models;

namespace PellaRen.Common.ViewModels.SessionSetup
{
    public class SessionRenameWindowViewModel : BindableBase
    {
        private string _currentName;
        public string CurrentName
        {
            get => _currentName;
            set => SetValue(ref _currentName, value);
        }

        private string _previousName;
        public string PreviousName
        {
            get => _previousName;
            set => SetValue(ref _previousName, value);
        }

        private List<string> ExistingNames { get; set; }

        private string _invalidReason;
        public string InvalidReason
        {
            get => _invalidReason;
            set => SetValue(ref _invalidReason, value);
        }

        public SessionRenameWindowViewModel(string name, List<string> existingNames) {
            CurrentName = name;
            PreviousName = name;

            ExistingNames = existingNames;
        }

        /// <summary>
        /// InvalidReason is not set here; callers read the outcome from the returned tuple.
        /// </summary>
        public Tuple<bool, string> ValidateName() {
            var cleanedName = NameUtilities.CleanName(CurrentName);
            var changesBeingValidated = NameUtilities.ValidateNameTuple(ExistingNames, cleanedName, PreviousName);
            return changesBeingValidated;
        }
    }

}
