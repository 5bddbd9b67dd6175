/*
 * Wraps one Procedure model for the setup screen and keeps a bindable list of MeasurementNameItem
 * rows beside it. Edits are applied to the rows and to the model, and the model calls return bools
 * that report whether the change was stored. Name edits are cleaned and checked against every name
 * in App.Procedures before the rename. IsChecked links the procedure to the session selected in
 * MainViewModel and, when the owning ProcedureSetupViewModel is known, lets only one procedure
 * stay checked.
 */
using EZMetrology.MVVM;
using System.Linq;
using System.Collections.ObjectModel;
using PellaRen.Common.Models;
using System.Windows;
using DevExpress.Xpf.Core;
using System.Collections.Generic;
using System;
using PellaRen.Common.Utilities;
using System.Windows.Media.Media3D;
using EZMetrology.Extensions;

namespace PellaRen.Common.ViewModels
{
    public class ProcedureViewModel : BindableBase
    {
        #region =================================== PRIVATE VARIABLES ======================================================================

        /// <summary>
        /// Optional owner; when it is null, checking this item does not uncheck the others.
        /// </summary>
        private readonly ProcedureSetupViewModel _procedureSetup;
        private Procedure _procedure;
        /// <summary>
        /// Starts empty and is filled by the owner's UpdateProcedures or by the add and copy calls.
        /// </summary>
        private ObservableCollection<MeasurementNameItem> _measurementNames;
        private string _name;
        private bool? _isDefaultProcedure;

        #endregion

        #region =================================== PUBLIC VARIABLES ======================================================================
        public Procedure Procedure { get => _procedure; }

        public ObservableCollection<MeasurementNameItem> MeasurementNames
        {
            get => _measurementNames;
            set => SetValue(ref _measurementNames, value);
        }

        /// <summary>
        /// Reads through to the model. The setter cleans the value and, if it equals the current
        /// name, only raises the change so the editor shows the model's value again.
        /// </summary>
        public string Name
        {
            get => _procedure.Name;
            set {
                string name = NameUtilities.CleanName(value);
                if (_procedure.Name.Equals(name))
                {
                    OnPropertyChanged("Name");
                    return;
                }
                // The check runs against every procedure name, including this one's current name.
                List<string> usedNames = App.Procedures.Select(x => x.Name).ToList();
                var validName = NameUtilities.ValidateName(usedNames, name);
                if (validName)
                {
                    // RenameProcedure updates the active session's templates and the model; the
                    // getter reads _procedure.Name, so _name is only a stored copy.
                    RenameProcedure(name, _procedure.Name);
                    SetValue(ref _name, name);
                }
                else
                {
                    // After the rejection, raising Name makes bindings read the unchanged model
                    // name again.
                    DXMessageBox.Show($"{name} is an invalid name.", "Invalid Name", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    OnPropertyChanged("Name");
                }
            }
        }

        public bool? IsDefaultProcedure { get => Procedure.IsDefaultProcedure; set => SetValue(ref _isDefaultProcedure, value); }


        /// <summary>
        /// Get reports whether the active session contains this model. Set acts on the session
        /// selected in session setup: checking first removes every other checked procedure of the
        /// owner and then adds this one by name, while unchecking removes it. Afterwards every item
        /// in the owner re-raises IsChecked.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                // With no active session, nothing counts as checked.
                if (App.ActiveSession == null)
                    return false;
                return App.ActiveSession.ActiveProcedures.Contains(Procedure);
            }
            set
            {
                if (MainViewModel.Current.SessionSetupViewModel.SelectedSession != null)
                {
                    if (value)
                    {
                        if (_procedureSetup != null)
                        {
                            // Taken as a list before any removal, because each removal changes
                            // what IsChecked returns for the other items.
                            var toRemove = _procedureSetup.Procedures.Where(p => p != this && p.IsChecked).ToList();
                            foreach(var procedureToRemove in toRemove)
                            {
                                MainViewModel.Current.SessionSetupViewModel.SelectedSession.RemoveProcedureFromSession.Execute(procedureToRemove.Name);
                            }
                        }
                        MainViewModel.Current.SessionSetupViewModel.SelectedSession.AddProcedureToSession.Execute(Name);
                    }
                    else
                    {
                        MainViewModel.Current.SessionSetupViewModel.SelectedSession.RemoveProcedureFromSession.Execute(Name);
                    }
                    _procedureSetup?.Procedures.ToList().ForEach(p => p.RefreshIsChecked());
                }
                // Raised even when no session is selected, so a toggle that was not applied goes
                // back in the view.
                OnPropertyChanged("IsChecked");
            }
        }


        #endregion

        #region =============================== CONSTRUCTORS ===========================================================================

        /// <summary>
        /// Constructs a new Procedure View Model using the given procedure.
        /// </summary>
        /// <param name="procedure">The procedure that you would like to view.</param>
        public ProcedureViewModel(Procedure procedure, ProcedureSetupViewModel procedureSetup = null)
        {
            // The row list starts empty; callers add the rows.
            _procedure = procedure;
            _procedureSetup = procedureSetup;
            MeasurementNames = new ObservableCollection<MeasurementNameItem>();
        }

        #endregion

        #region =================================== PUBLIC FUNCTIONS ======================================================================

        ///==============================    procedure   =================================

        public bool AddProcedure()
        {
           // Saves a new non-default Procedure built from this name, not _procedure itself; the
           // bool is the save result.
           return new Procedure(Name, false).AddProcedure();
        }

        /// <summary>
        /// Adds the source's row objects themselves, not copies, then sets the name to "Copy of "
        /// plus the source name through the validating Name setter, then copies the model data.
        /// Example: copying "Line A" asks for "Copy of Line A"; if that name is already taken, the
        /// setter shows the invalid-name message instead.
        /// </summary>
        public bool CopyProcedure(ProcedureViewModel procToCopy)
        {
            foreach (var measurement in procToCopy.MeasurementNames)
            {
                MeasurementNames.Add(measurement);
            }
            if (_name is null) _name = "";
            Name = "Copy of " + procToCopy.Name;
            return Procedure.CopyProcedure(procToCopy.Procedure);
        }

        public void RemoveProcedure()
        {
            Procedure.RemoveProcedure();
        }

        /// <summary>
        /// Needs App.ActiveSession to be set. It points that session's templates from oldName to
        /// newName before renaming the model.
        /// </summary>
        public bool RenameProcedure(string newName, string oldName)
        {
            List<ProcMeasTemplate> templates = App.ActiveSession.ActiveMeasurementNames.Where(x => x.ProcedureName == oldName).ToList();
            templates.ForEach(x => x.ProcedureName = newName);
            return Procedure.RenameProcedure(newName, oldName);
        }



        ///==============================    measurement   =================================

        public bool AddMeasurement(string newName)
        {
            // The new row is tagged with this procedure's current name.
            MeasurementNames.Add(new MeasurementNameItem(newName, Name));
            MeasurementNames = MeasurementNames;
            return Procedure.AddMeasurement(newName);
        }

        /// <summary>
        /// The row is removed by reference and the model entry by name, so removeName must not be
        /// null; a row that is not in the list still removes the model measurement with the same
        /// name.
        /// </summary>
        public bool RemoveMeasurement(MeasurementNameItem removeName)
        {
            MeasurementNames.Remove(removeName);
            return Procedure.RemoveMeasurement(removeName.Name);
        }

        /// <summary>
        /// Changes only the model; the rows in MeasurementNames are not touched here.
        /// </summary>
        public bool RenameMeasurement(string newName, string oldName)
        {
            return Procedure.RenameMeasurement(newName, oldName);
        }

        /// <summary>
        /// Up moves a row toward index 0 and Down toward the end. The method returns false with no
        /// change when the row is missing or the target index is outside the list, and the rows
        /// move only if the model move succeeds. Example: with rows [A, B, C], moving B Up gives
        /// delta -1 and index 1 to 0, so the result is [B, A, C]; moving A Up gives newIndex -1 and
        /// returns false.
        /// </summary>
        public bool MoveMeasurement(MeasurementNameItem measurement, MoveMeasurementDirection direction)
        {
            int delta;
            switch (direction)
            {
                case MoveMeasurementDirection.Up:
                    delta = -1;
                    break;
                case MoveMeasurementDirection.Down:
                    delta = 1;
                    break;
                default:
                    delta = 0;
                    System.Diagnostics.Debugger.Break(); //shouldn't ever be in this case.
                    break;
            }
                
            var index = MeasurementNames.IndexOf(measurement);
            if (index < 0)
                return false;
            var newIndex = index + delta;
            if (newIndex < 0 || newIndex >= MeasurementNames.Count)
                return false;
            if (Procedure.MoveMeasurement(index, newIndex))
            {
                MeasurementNames.Move(index, newIndex);
                return true;
            }
            return false;
        }

       
        /// <summary>
        /// Lets the owner make each row read IsChecked again after a session change.
        /// </summary>
        public void RefreshIsChecked()
        {
            OnPropertyChanged("IsChecked");
        }


        #endregion

        #region ================================= ENUMS ==========================================================================

        /// <summary>
        /// Direction for MoveMeasurement; only these two values give a nonzero step.
        /// </summary>
        public enum MoveMeasurementDirection
        {
            Up,
            Down
        }

        #endregion
    }
    
}
