/*
 * Wraps one Session model for binding: most getters read straight from Session, and the setters
 * write through its update methods. Five check-box properties and the location command add or
 * remove location definitions, keeping the LocationDefinitions view-model list and the session's
 * definitions in step. AppManager's allowed-location count caps how many definitions can be
 * active. The procedure commands add or remove a procedure and its measurement names from the
 * session's active lists, and Default Sequence and every other procedure exclude each other.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PellaRen.Common.ViewModels
{
	public class SessionViewModel : BindableBase
	{
		#region Members
		/// <summary>
		/// Holds one view model per active location definition; CreateLocationDefinition and
		/// DeleteLocationDefinition change it together with Session.
		/// </summary>
		private ObservableCollection<LocationDefinitionViewModel> _locationDefinitions;
		private string _name;
		private string _model;
		private string _user;
		private string _vin;
		private string _comments;
		private DateTime _creationDate;
		private bool
			_isEngineChecked,
			_isFrontLeftChecked,
			_isFrontRightChecked,
			_isRearLeftChecked,
			_isRearRightChecked,
			_autoMoveToNextTest;

		public Session Session { get; private set; }

		public ObservableCollection<LocationDefinitionViewModel> LocationDefinitions
		{
			get => _locationDefinitions;
			set => SetValue(ref _locationDefinitions, value);
		}

		public string Name
		{
			get => Session.Name;
			set
			{
				// Empty text is ignored. The check is against _name, the last value set through
				// this view model, which starts null, so the first non-empty value always passes
				// through to Session.Rename.
				if (value == "" || _name == value) return;
				SetValue(ref _name, value);
				Session.Rename(value);
			}
		}

		public string Model
		{
			get => Session.Model;
			set
			{
				// The comparison ignores case: after setting "abc", setting "ABC" returns early
				// and the session keeps "abc". The first assignment always passes because the
				// field starts null. User, Vin and Comments follow the same rule.
				if (_model != null && _model.Equals(value, StringComparison.OrdinalIgnoreCase)) return;
				SetValue(ref _model, value);
				Session.SetModel(value);
			}
		}

		public string User
		{
			get => Session.User;
			set
			{
				if (_user != null && _user.Equals(value, StringComparison.OrdinalIgnoreCase)) return;
				SetValue(ref _user, value);
				Session.SetUser(value);
			}
		}

		public string Vin
		{
			get => Session.Vin;
			set
			{
				if (_vin != null && _vin.Equals(value, StringComparison.OrdinalIgnoreCase)) return;
				SetValue(ref _vin, value);
				Session.SetVin(value);
			}
		}

		public string Comments
		{
			get => Session.Comments;
			set
			{
				if (_comments != null && _comments.Equals(value, StringComparison.OrdinalIgnoreCase)) return;
				SetValue(ref _comments, value);
				Session.SetComments(value);
			}
		}

		public DateTime CreationDate
		{
			get => Session.CreationDate;
			set
			{
				// There is no equality check, so every assignment raises the change and writes
				// through to Session.
				SetValue(ref _creationDate, value);
				Session.SetCreationDate(value);
			}
		}

		public bool IsEngineChecked
		{
			get
			{
				// Each read asks the session and refreshes the backing field, so the value follows
				// location changes made elsewhere.
				return _isEngineChecked = Session.HasLocation(LocationEnum.Engine);
			}
			set
			{
				// Reading IsEngineChecked here returns the state before the toggle. If the license
				// limit refuses creation, the setter returns before SetValue, so no change is
				// raised.
				if (!IsEngineChecked)
				{
					if (!CreateLocationDefinition(LocationEnum.Engine)) return;
				}
				else
				{
					DeleteLocationDefinition(LocationEnum.Engine);
				}

				// SetValue is handed the field that still holds the pre-toggle state read above.
				SetValue(ref _isEngineChecked, value);
			}
		}

		public bool IsFrontLeftChecked
		{
			get
			{
				return _isFrontLeftChecked = Session.HasLocation(LocationEnum.FrontLeftWheel);
			}
			set
			{
				if (!IsFrontLeftChecked)
				{
					CreateLocationDefinition(LocationEnum.FrontLeftWheel);
				}
				else
				{
					DeleteLocationDefinition(LocationEnum.FrontLeftWheel);
				}

				SetValue(ref _isFrontLeftChecked, value);
			}
		}

		public bool IsFrontRightChecked
		{
			get
			{
				return _isFrontRightChecked = Session.HasLocation(LocationEnum.FrontRightWheel);
			}
			set
			{
				if (!IsFrontRightChecked)
				{
					CreateLocationDefinition(LocationEnum.FrontRightWheel);
				}
				else
				{
					DeleteLocationDefinition(LocationEnum.FrontRightWheel);
				}

				SetValue(ref _isFrontRightChecked, value);
			}
		}

		public bool IsRearLeftChecked
		{
			get
			{
				return _isRearLeftChecked = Session.HasLocation(LocationEnum.RearLeftWheel);
			}
			set
			{
				if (!IsRearLeftChecked)
				{
					CreateLocationDefinition(LocationEnum.RearLeftWheel);
				}
				else
				{
					DeleteLocationDefinition(LocationEnum.RearLeftWheel);
				}

				SetValue(ref _isRearLeftChecked, value);
			}
		}

		public bool IsRearRightChecked
		{
			get
			{
				return _isRearRightChecked = Session.HasLocation(LocationEnum.RearRightWheel);
			}
			set
			{
				if (!IsRearRightChecked)
				{
					CreateLocationDefinition(LocationEnum.RearRightWheel);
				}
				else
				{
					DeleteLocationDefinition(LocationEnum.RearRightWheel);
				}

				SetValue(ref _isRearRightChecked, value);
			}
		}

		public bool AutoMoveToNextTest
		{
			get => _autoMoveToNextTest;
			set
			{
				// Held only in this view model; it is not written to Session.
				if (_autoMoveToNextTest != value)
				{
					SetValue(ref _autoMoveToNextTest, value);
				}
			}
		}

		/// <summary>
		/// Counts the session's active measurements on each read.
		/// </summary>
		public int MeasCount => Session.ActiveMeasurements.Count;

		/// <summary>
		/// ToList returns a new list, so callers can iterate it while removing entries from
		/// Session.ActiveProcedures, as the Default Sequence branch does.
		/// </summary>
		public List<Procedure> ActiveProcedures => Session.ActiveProcedures.ToList();

		/// <summary>
		/// Each read builds a new command; the location command passes its LocationEnum to
		/// LocationSelectionChanged, and the procedure commands pass a procedure name.
		/// </summary>
		public RelayCommand<LocationEnum> UpdateLocationsCommand => new(locDesignation => LocationSelectionChanged(locDesignation), false);
		public RelayCommand<string> AddProcedureToSession => new(procName => AddProcedureMeasurementsAsActive(procName), false);
		public RelayCommand<string> RemoveProcedureFromSession => new(procName => RemoveProcedureMeasurementsFromActive(procName), false);
		#endregion

		#region Public Methods
		public SessionViewModel(Session session)
		{
			Session = session;

			// When the license allows fewer locations than the session holds, the list starts
			// empty. For example, an allowance of 2 with 3 stored definitions gives no view
			// models, while an allowance of 5 wraps all 3.
			if (AppManager.Current.GetNumberOfAllowedLocations() < session.LocDefinitions.Count)
			{
				LocationDefinitions = new ObservableCollection<LocationDefinitionViewModel>();
			}
			else
			{
				LocationDefinitions = new ObservableCollection<LocationDefinitionViewModel>(session.LocDefinitions.Select(
					locationDefinition => new LocationDefinitionViewModel(locationDefinition)));
			}
		}

		/// <summary>
		/// Override ToString() to return the name.
		/// </summary>
		/// <returns>The name.</returns>
		public override string ToString() => Name;

		public void RemoveAllProcsAndMeasurements()
		{
			// Each active procedure is dropped from the session together with the measurements
			// recorded under its name.
			foreach (Procedure p in ActiveProcedures)
			{
				Session.ActiveProcedures.Remove(p);
				Session.RemoveActiveMeasurements(p.Name);
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Respond to selection.
		/// </summary>
		/// <param name="procedureName">The identifier for the selected procedure.</param>
		private void AddProcedureMeasurementsAsActive(string procedureName)
		{
			// The lookup ignores case; an unknown name shows a message and changes nothing.
			Procedure proc = App.Procedures.FirstOrDefault(p => p.Name.Equals(procedureName, StringComparison.OrdinalIgnoreCase));
			if (proc == null)
			{
				WindowsBlurringEffects.Blurr();
				MainViewModel.ShowMessage("Active Procedure", "Failed to find a procedure with the selected name.");
				WindowsBlurringEffects.UnBlurr();
				return;
			}
			// This already-active test compares names with case-sensitive Equals, unlike the
			// lookup above.
			if (Session.ActiveProcedures.Any(p => p.Name.Equals(procedureName))) return; // Is Checked.
			// Default Sequence excludes all others: choosing it removes every active procedure and
			// its measurements, while choosing any other procedure removes Default Sequence. For
			// example, with A and B active, adding Default Sequence leaves only Default Sequence,
			// and adding C after that leaves only C.
			if (proc.Name.Equals("Default Sequence", StringComparison.OrdinalIgnoreCase))
			{
				foreach (Procedure activeProc in ActiveProcedures)
				{
					RemoveProcedureMeasurementsFromActive(activeProc.Name);
				}
			}
			else
			{
				RemoveProcedureMeasurementsFromActive("Default Sequence");
			}

			Session.ActiveProcedures.Add(proc);

			// Each measurement name becomes a ProcMeasTemplate tagged with this procedure's name,
			// built by way of a MeasurementNameItem.
			foreach (string measName in proc.MeasurementNames)
			{
				MeasurementNameItem listItem = new(measName, proc.Name);
				ProcMeasTemplate procMeasTemplate = new(listItem.ProcedureName, listItem.Name);
				Session.ActiveMeasurementNames.Add(procMeasTemplate);
			}
		}

		private void RemoveProcedureMeasurementsFromActive(string procedureName)
		{
			// The procedure is found ignoring case, but the measurements are removed by the name
			// exactly as passed.
			Procedure proc = App.Procedures.FirstOrDefault(p => p.Name.Equals(procedureName, StringComparison.OrdinalIgnoreCase));

			Session.ActiveProcedures.Remove(proc);
			Session.RemoveActiveMeasurements(procedureName);
		}

		private void LocationSelectionChanged(LocationEnum locDesignation)
		{
			switch (locDesignation)
			{
				case LocationEnum.Engine:
				{
					// Toggles from the session's present state, as the check box setters do.
					if (!IsEngineChecked)
					{
						CreateLocationDefinition(LocationEnum.Engine);
					}
					else
					{
						DeleteLocationDefinition(LocationEnum.Engine);
					}

					break;
				}
				case LocationEnum.FrontLeftWheel:
				{
					if (!IsFrontLeftChecked)
					{
						CreateLocationDefinition(LocationEnum.FrontLeftWheel);
					}
					else
					{
						DeleteLocationDefinition(LocationEnum.FrontLeftWheel);
					}

					break;
				}
				case LocationEnum.FrontRightWheel:
				{
					if (!IsFrontRightChecked)
					{
						CreateLocationDefinition(LocationEnum.FrontRightWheel);
					}
					else
					{
						DeleteLocationDefinition(LocationEnum.FrontRightWheel);
					}

					break;
				}
				case LocationEnum.RearLeftWheel:
				{
					if (!IsRearLeftChecked)
					{
						CreateLocationDefinition(LocationEnum.RearLeftWheel);
					}
					else
					{
						DeleteLocationDefinition(LocationEnum.RearLeftWheel);
					}

					break;
				}
				case LocationEnum.RearRightWheel:
				{
					if (!IsRearRightChecked)
					{
						CreateLocationDefinition(LocationEnum.RearRightWheel);
					}
					else
					{
						DeleteLocationDefinition(LocationEnum.RearRightWheel);
					}

					break;
				}
				// None is accepted and changes nothing; any value not matched by a case also does
				// nothing.
				case LocationEnum.None: break;
			}
		}

		private bool CreateLocationDefinition(LocationEnum locName)
		{
			// Refuses once the active count has reached the allowance: with 2 allowed and 2
			// active, a third shows the license message and returns false.
			if (AppManager.Current.GetNumberOfAllowedLocations() <= LocationDefinitions.Count())
			{
				WindowsBlurringEffects.Blurr();
				DevExpress.Xpf.Core.DXMessageBox.Show("Active locations limited by license.", "Limited",
					System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
				WindowsBlurringEffects.UnBlurr();
				return false;
			}

			LocationDefinition locDef;

			// A definition for this location in the inactive list is moved back to active;
			// otherwise a new definition is created. In both cases the view model is added before
			// the session is updated.
			if (!Session.InactiveLocDefinitions.Any(x => x.LocationName == locName))
			{
				// The location definition doesn't exist, so create a new one.
				locDef = new LocationDefinition
				{
					LocationName = locName
				};
				LocationDefinitionViewModel locDefVM = new(locDef);
				LocationDefinitions.Add(locDefVM);
				Session.AddNewLocationDefinition(locDef);
			}
			else
			{
				// The location definition exists as an inactive loc def, so move it to active.
				locDef = Session.InactiveLocDefinitions.FirstOrDefault(x => x.LocationName == locName);
				LocationDefinitionViewModel locDefVM = new(locDef);
				LocationDefinitions.Add(locDefVM);
				Session.SetInactiveLocationDefActive(locDef);
			}

			return true;
		}

		private void DeleteLocationDefinition(LocationEnum locName)
		{
			// Matches the view model's Name against the location value; when nothing matches,
			// neither list changes.
			LocationDefinitionViewModel locDefModel = LocationDefinitions.FirstOrDefault(ld => ld.Name == locName);

			if (locDefModel != null)
			{
				LocationDefinitions.Remove(locDefModel);
				Session.RemoveLocationDefinition(locDefModel.LocationDefinition);
			}
		}
		#endregion

	}
}
