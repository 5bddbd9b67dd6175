/*
 * Drives the procedure (sequence) setup screen. It mirrors App.Procedures as a bound collection of
 * ProcedureViewModel items and routes add, copy, remove, rename and move actions to the selected
 * item. Each action updates several places together: the Procedures collection, the model list
 * App.Procedures and, for measurement changes, the sessions that contain the procedure (through
 * RefreshProcedureInSessions). Most actions need SelectedProcedure to be set and show a message
 * over a blurred window when it is null. A generic DataContract XML loader is also offered as a
 * helper.
 */
using EZMetrology.MVVM;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using DevExpress.Xpf.Core;
using EZMetrology.Extensions;
using Microsoft.Win32;

namespace PellaRen.Common.ViewModels
{
    public class ProcedureSetupViewModel : BindableBase
    {
        #region =================================== PRIVATE VARIABLES ======================================================================

        private ObservableCollection<ProcedureViewModel> _procedures;




        #endregion


        #region =================================== PUBLIC VARIABLES ======================================================================

        /// <summary>
        /// Replaced with a new collection by UpdateProcedures rather than cleared and refilled.
        /// </summary>
        public ObservableCollection<ProcedureViewModel> Procedures { get => _procedures; set => SetValue(ref _procedures, value); }

        /// <summary>
        /// The procedure that every procedure and measurement command acts on; each command reads
        /// it when it executes, not when the command is created.
        /// </summary>
        ProcedureViewModel selectedProcedure;
        public ProcedureViewModel SelectedProcedure { get => selectedProcedure; set => SetValue(ref selectedProcedure, value); }

        /// <summary>
        /// The measurement row that the remove, rename and move actions use; those methods do not
        /// check it for null.
        /// </summary>
        MeasurementNameItem selectedMeasurementName;
        public MeasurementNameItem SelectedMeasurementName { get => selectedMeasurementName; set => SetValue(ref selectedMeasurementName, value); }




        ///===============================   Commands   ===================================
        /// 
        public RelayCommand AddProcedureCommand { get => new RelayCommand(AddProcedure_VM); }

        /// <summary>
        /// Each command getter builds a new RelayCommand on every read, so no command state is kept
        /// between reads.
        /// </summary>
        public RelayCommand CopyProcedureCommand { get => new RelayCommand(CopyProcedure_VM); }

        public RelayCommand RemoveProcedureCommand { get => new RelayCommand(RemoveProcedure_VM); }

        public RelayCommand CreateMeasurementCommand { get => new RelayCommand(AddMeasurement_VM); }

        public RelayCommand RemoveMeasurementCommand { get => new RelayCommand(RemoveMeasurement_VM); }



        #endregion

        #region =============================== CONSTRUCTORS ===========================================================================

        /// <summary>
        /// Builds the list right away, so App.Procedures must already hold the procedures to show
        /// when this is constructed.
        /// </summary>
        public ProcedureSetupViewModel()
        {
            UpdateProcedures();
        }

        #endregion

        #region =================================== PUBLIC FUNCTIONS ======================================================================
        
        
        /// <summary>
        /// Rebuilds one view model per stored procedure and pairs each stored measurement name with
        /// that procedure's name. The old collection is dropped and SelectedProcedure is not reset,
        /// so it can still point to an item from the old list.
        /// </summary>
        public void UpdateProcedures()
        {
            Procedures = new ObservableCollection<ProcedureViewModel>();

            foreach (Procedure procedure in App.Procedures)
            {
                ProcedureViewModel procVM = new ProcedureViewModel(procedure, this);
                foreach (string name in procedure.MeasurementNames)
                    procVM.MeasurementNames.Add(new MeasurementNameItem(name, procedure.Name));
                Procedures.Add(procVM);
            }
        }

        /// <summary>
        /// Picks a unique name based on "New Sequence" among the current names and saves it through
        /// ProcedureViewModel.AddProcedure. The new item is added to the view list and to
        /// App.Procedures only if the save succeeds, but it stays selected even when the save
        /// fails.
        /// </summary>
        public void AddProcedure_VM()
        {
            string name = NameUtilities.GetUniqueName("New Sequence", Procedures.Select(p => p.Name).ToList(), true);
            SelectedProcedure = new ProcedureViewModel(new Procedure(name, false), this);
            
            if (SelectedProcedure.AddProcedure())
            {
                Procedures.Add(SelectedProcedure);
                App.Procedures.Add(SelectedProcedure.Procedure);
            }
            else
            {
                WindowsBlurringEffects.Blurr();
                DXMessageBox.Show("Error writing to file.", "Save File Error");
                WindowsBlurringEffects.UnBlurr();
            }
        }

        /// <summary>
        /// Needs a sequence selected; the copy's name comes from
        /// ProcedureViewModel.CopyProcedure, which prefixes "Copy of ".
        /// </summary>
        public void CopyProcedure_VM()
        {
            if (SelectedProcedure is null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Copy Sequence Failed.", "Must have a procedure selected to copy it.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            // The copy starts with an empty name; CopyProcedure then fills in its rows, its name
            // and its model data from the selection.
            ProcedureViewModel newProcedureVM = new ProcedureViewModel(new Procedure("", false), this);
            newProcedureVM.CopyProcedure(SelectedProcedure);
            // The copy is selected and added to both lists whatever bool CopyProcedure returns.
            SelectedProcedure = newProcedureVM;
            Procedures.Add(newProcedureVM);
            App.Procedures.Add(newProcedureVM.Procedure);
        }

        public void RemoveProcedure_VM()
        {
            if (SelectedProcedure is null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Delete Sequence Failed.", "Must have a procedure selected to delete it.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            // IsDefaultProcedure is nullable: only an explicit true blocks deletion, while null or
            // false go on to delete.
            if (selectedProcedure.IsDefaultProcedure != null)
                if(SelectedProcedure.IsDefaultProcedure == true)
                {
                    WindowsBlurringEffects.Blurr();
                    DXMessageBox.Show("Cannot delete Default Sequence", "Default Sequence selected", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    WindowsBlurringEffects.UnBlurr();
                    return;
                }
                    
            // The model is taken before removal so that the same instance can then be removed from
            // App.Procedures and from the ActiveProcedures of every session in App.Sessions.
            Procedure procedure = SelectedProcedure.Procedure;
            SelectedProcedure.RemoveProcedure();
            // SelectedProcedure is not cleared, so afterwards it still refers to the removed item.
            Procedures.Remove(SelectedProcedure);
            App.Procedures.Remove(procedure);
            App.Sessions.ForEach(s => s.ActiveProcedures.Remove(procedure));
        }

        /// <summary>
        /// Finds each session whose ActiveProcedures contains this procedure's model, wraps it in a
        /// new SessionViewModel, and removes then re-adds the procedure by name. It runs after
        /// every measurement change.
        /// </summary>
        private void RefreshProcedureInSessions(ProcedureViewModel procedure)
        {
            var sessions =  App.Sessions.Where(s => s.ActiveProcedures.Contains(procedure.Procedure)).Select(s => new SessionViewModel(s));
            sessions.ForEach(svm =>
            {
                svm.RemoveProcedureFromSession.Execute(procedure.Name);
                svm.AddProcedureToSession.Execute(procedure.Name);
            });
        }

        /// <summary>
        /// Names the new measurement uniquely from "New Test" among the selected procedure's row
        /// names, adds it to both the rows and the model, then refreshes the sessions that use this
        /// procedure.
        /// </summary>
        public void AddMeasurement_VM()
        {
            if (SelectedProcedure is null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Create Measurement Failed.", "Must have a procedure selected to create a measurement.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            string name = NameUtilities.GetUniqueName("New Test", SelectedProcedure.MeasurementNames.Distinct().Select(m => m.Name).ToList(), true);
            SelectedProcedure.AddMeasurement(name);
            RefreshProcedureInSessions(selectedProcedure);
        }

        /// <summary>
        /// Removes SelectedMeasurementName from the rows and the model, then refreshes the
        /// sessions. A default procedure must keep at least one measurement.
        /// </summary>
        public void RemoveMeasurement_VM()
        {
            if (SelectedProcedure is null)
            {
                WindowsBlurringEffects.Blurr();
                MainViewModel.ShowMessage("Remove Measurement Failed.", "Must have a procedure selected to remove a measurement.");
                WindowsBlurringEffects.UnBlurr();
                return;
            }
            // Example: a default procedure with rows A and B lets you remove A; once only B is
            // left, the next removal shows the warning and stops.
            if( SelectedProcedure.IsDefaultProcedure == true)
            {
                if(SelectedProcedure.MeasurementNames.Count() == 1)
                {
                    WindowsBlurringEffects.Blurr();
                    DXMessageBox.Show("Must have atleast one measurement for default recording", "Unable to remove measurement", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    WindowsBlurringEffects.UnBlurr();
                    return;
                }
            }
            SelectedProcedure.RemoveMeasurement(SelectedMeasurementName);
            RefreshProcedureInSessions(selectedProcedure);
        }

        /// <summary>
        /// Takes the edited name and the previous name. It cleans the new name, returns early if it
        /// matches the old one, and validates it against the model's stored measurement names. An
        /// invalid name sets SelectedMeasurementName back to oldName. A valid one is renamed in the
        /// model and the sessions are refreshed, and any exception during that step shows a save
        /// error.
        /// </summary>
        public void RenameMeasurement_VM(string newName, string oldName)
        {
            IEnumerable<String> names = SelectedProcedure.Procedure.MeasurementNames;
            newName = NameUtilities.CleanName(newName);

            // The comparison happens after cleaning, so an edit that cleans back to the old name
            // changes nothing.
            if (newName == oldName)
                return;

            if (!NameUtilities.ValidateName(names.ToList(), newName))
            {
                SelectedMeasurementName.Name = oldName;
                WindowsBlurringEffects.Blurr();
                DXMessageBox.Show(newName + " is an invalid name.", "Invalid Name", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                WindowsBlurringEffects.UnBlurr();
            }
            else if (newName != null)
            {
                try
                {
                    SelectedProcedure.RenameMeasurement(newName, oldName);
                    RefreshProcedureInSessions(selectedProcedure);
                }
                catch (Exception )
                {
                    WindowsBlurringEffects.Blurr();
                    DXMessageBox.Show("Error writing to file.", "Save File Error");
                    WindowsBlurringEffects.UnBlurr();
                }
            }
            else
            {
                WindowsBlurringEffects.Blurr();
                DXMessageBox.Show("Not Allowed", "New Name Can Not Be Null");
                WindowsBlurringEffects.UnBlurr();
            }
        }

        /// <summary>
        /// Does nothing when no procedure is selected. The session refresh runs even when
        /// MoveMeasurement returns false, for example for an out-of-range move.
        /// </summary>
        public void MoveMeasurement_VM(ProcedureViewModel.MoveMeasurementDirection direction)
        {
            if (SelectedProcedure is null)
                return;
            selectedProcedure.MoveMeasurement(selectedMeasurementName, direction);
            RefreshProcedureInSessions(selectedProcedure);
        }


        /// <summary>
        /// Generic DataContract loader. T must carry DataContractAttribute and the file must exist;
        /// otherwise a plain Exception is thrown before the file is opened. Deserialization errors
        /// are thrown on, and the using block closes the stream in every case.
        /// </summary>
        public T LoadFromXml<T>(string path)
        {
            if (Attribute.GetCustomAttribute(typeof(T), typeof(DataContractAttribute)) == null)
            {
                throw new Exception("FileManager cannot Load from xml an object that does not contain the DataContractAttribute.");
            }

            if (!File.Exists(path))
            {
                throw new Exception("Cannot load from a file that does not exist.");
            }

            T obj;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    DataContractSerializer ser = new DataContractSerializer(typeof(T));
                    obj = (T)ser.ReadObject(stream);
                }
                catch (IOException ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return obj;
        }

        #endregion
    }
}
