/*
 * Drives the session setup screen: it mirrors App.Sessions and App.Procedures into observable
 * view-model lists and keeps App.ActiveSession in step with the selected session. Selecting a
 * session makes it active, compiles its active data and refreshes each procedure's checked state,
 * so Procedures must exist before any selection is made. The create, delete and header-edit
 * commands change session files and the shared App lists together. Handlers on the application,
 * the main view model and the active session recompute SequenceComplete, which is true when
 * sequence control is off or the active session has at least one location definition.
 */
using EZMetrology.Extensions;
using EZMetrology.MeasurementHeader.Model;
using EZMetrology.MeasurementHeader.View;
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using PellaRen.Common.Utilities;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace PellaRen.Common.ViewModels
{
	public class SessionSetupViewModel : BindableBase
	{
		#region Members
		private SessionViewModel _selectedSession;
		private ObservableCollection<SessionViewModel> _sessions;
		private ObservableCollection<ProcedureViewModel> _procedures;
		private int _currentTestIndex;
		private int _currentTestAmount;
		private bool _sequenceComplete;
		private double _treeFontSize = 20;

		public SessionViewModel SelectedSession
		{
			get => _selectedSession;
			set
			{
				// A null selection clears the active session; otherwise the wrapped Session
				// becomes active and its data is compiled before the backing field changes and
				// before procedure check states are refreshed.
				if (value == null)
				{
					App.ActiveSession = null;
				}
				else
				{
					App.ActiveSession = value.Session;
					App.ActiveSession.CompileActiveData();
				}

				SetValue(ref _selectedSession, value);
				// RefreshCheckedProcedures iterates Procedures, so this setter throws if
				// Procedures has not been assigned yet.
				RefreshCheckedProcedures();
			}
		}

		public ObservableCollection<SessionViewModel> Sessions
		{
			get => _sessions;
			set => SetValue(ref _sessions, value);
		}

		public ObservableCollection<ProcedureViewModel> Procedures
		{
			get => _procedures;
			set
			{
				SetValue(ref _procedures, value);
			}
		}

		public double TreeFontSize
		{
			get => _treeFontSize;
			set => SetValue(ref _treeFontSize, value);
		}
		public int CurrentTestIndex
		{
			get => _currentTestIndex;
			set => SetValue(ref _currentTestIndex, value);
		}
		public int CurrentTestAmount
		{
			get => _currentTestAmount;
			set => SetValue(ref _currentTestAmount, value);
		}
		public bool SequenceComplete
		{
			get => _sequenceComplete;
			set => SetValue(ref _sequenceComplete, value);
		}

		/// <summary>
		/// Each read of these properties builds a new RelayCommand around the matching method.
		/// </summary>
		public RelayCommand CreateSessionCommand => new(CreateSession, false);
		public RelayCommand DeleteSessionCommand => new(DeleteSession, false);
		public RelayCommand EditHeaderCommand => new(EditHeader, false);
		#endregion Members

		/// <summary>
		/// Constructor
		/// </summary>
		public SessionSetupViewModel()
		{
			// ObservableCollection copies the items, so later changes to App.Sessions must be
			// mirrored into Sessions by hand, as CreateSession and DeleteSession do.
			IEnumerable<SessionViewModel> sessionViewModels = App.Sessions.Select(s => new SessionViewModel(s));
			Sessions = new ObservableCollection<SessionViewModel>(sessionViewModels);

			//BUGFIX - Make sure all sessions contain an ActiveProcedures collection. This should've been taken care of when loading the data.
			App.Sessions.ForEach(s => s.ActiveProcedures = new List<Procedure>());
			IEnumerable<ProcedureViewModel> procedureViewModels = App.Procedures.Select(p => new ProcedureViewModel(p, null));
			Procedures = new ObservableCollection<ProcedureViewModel>(procedureViewModels);
			// A procedure view model's measurement list is rebuilt from its model only when the
			// two counts differ; for example, a model with three names and a view model with none
			// ends with three items tagged with the procedure name. Entries with no model are
			// skipped.
			foreach (ProcedureViewModel procVM in Procedures)
			{
				if (procVM.Procedure is null || procVM.MeasurementNames.Count == procVM.Procedure.MeasurementNames.Count) continue;
				procVM.MeasurementNames.Clear();
				foreach (string measName in procVM.Procedure.MeasurementNames)
				{
					procVM.MeasurementNames.Add(new(measName, procVM.Procedure.Name));
				}
			}

			// This runs after Procedures is built because the SelectedSession setter refreshes
			// procedure checks. The match is by Id, since Sessions holds new view models; no match
			// yields null, which clears the active session.
			if (App.ActiveSession != null)
			{
				SelectedSession = Sessions.FirstOrDefault(svm => svm.Session.Id == App.ActiveSession.Id);
			}

			// With sequence control off, the sequence counts as complete at once; otherwise it
			// starts false until DetermineIfSequenceComplete runs.
			SequenceComplete = !App.Current.SequenceControl;
			// Passing this selects the branch that hooks the application-level events and then the
			// active session's events.
			SubscribeToChangedEvents(this, EventArgs.Empty);
		}

		#region Methods
		/// <summary>
		/// Tests whether the active session contains active locations.
		/// </summary>
		/// <returns>
		/// true if the active session contains active locations, otherwise false.
		/// </returns>
		public bool Validate() => SelectedSession?.Session?.ActiveLocations.Count > 0;


		public void CreateSession()
		{
			// The existing session names are passed so the helper can pick a name that differs
			// from them.
			string name = NameUtilities.GetUniqueName("New Session", App.Sessions.Select(s => s.Name).ToList(), true);
			Session session = new(name);
			// The session is added to App.Sessions and Sessions only after Save succeeds, so a
			// failed save leaves both lists as they were; on success the new session is selected
			// and made active.
			if (session.Save())
			{
				SessionViewModel svm = new(session);
				App.Sessions.Add(session);
				Sessions.Add(svm);
				SelectedSession = svm;
			}
			else
			{
				WindowsBlurringEffects.Blurr();
				MainViewModel.ShowMessage("Failed to create session", "There was a problem saving the session to file.");
				WindowsBlurringEffects.UnBlurr();
			}
		}

		public void DeleteSession()
		{
			MessageBoxResult result = DevExpress.Xpf.Core.DXMessageBox.Show("Delete the current session?", "Delete Session?", MessageBoxButton.OKCancel,
				MessageBoxImage.Question);

			// Any answer other than Cancel goes on to delete. SelectedSession is dereferenced
			// without a check, so a session must be selected.
			if (result == MessageBoxResult.Cancel) return;

			// The file is deleted first; the in-memory lists drop the session only when that
			// succeeds.
			if (SelectedSession.Session.Delete())
			{
				App.Sessions.Remove(SelectedSession.Session);
				Sessions.Remove(SelectedSession);
			}
			else
			{
				WindowsBlurringEffects.Blurr();
				MainViewModel.ShowMessage("Failed to delete the session", "There was a problem deleting the session from file.");
				WindowsBlurringEffects.UnBlurr();
			}
		}

		/// <summary>
		/// Copies the session's header bytes into a stream, lets the header dialog edit that stream
		/// against the template, then stores the stream's whole content back as HeaderData. A
		/// missing template file is replaced by an empty stream. A null HeaderData starts the
		/// dialog with an empty stream, and afterwards HeaderData holds a byte array rather than
		/// null.
		/// </summary>
		public void EditHeader()
		{
			using MemoryStream editableHeaderInfo = new();
			if (SelectedSession.Session.HeaderData != null)
			{
				editableHeaderInfo.Write(SelectedSession.Session.HeaderData, 0, SelectedSession.Session.HeaderData.Length);
			}
			string headerTemplatePath = Template.FILEPATH_TEMPLATE;
			using Stream headerTemplate = File.Exists(headerTemplatePath) ? File.OpenRead(headerTemplatePath) : new MemoryStream();
			MeasurementHeaderWindow.ShowDialog(headerTemplate, editableHeaderInfo);

			SelectedSession.Session.HeaderData = editableHeaderInfo.ToArray();
		}

		public void UnsubscribeAllEventListeners() { }

		public void SubscribeAllEventListeners() { }
		#endregion Methods

		#region Public Methods
		public void ReloadData()
		{
			// The Id is captured before the lists are rebuilt, because the rebuilt view models are
			// new objects and the selection can only be restored by Id.
			Guid? selectedId = (Guid?)SelectedSession?.Session?.Id;

			ObservableCollection<SessionViewModel> tempSessions = new(App.Sessions.Select(session => new SessionViewModel(session)));
			// Procedures is rebuilt before Sessions and SelectedSession are set, so the selection
			// below refreshes checks on the new procedure view models.
			Procedures = new ObservableCollection<ProcedureViewModel>(App.Procedures.Select(procedure => new ProcedureViewModel(procedure, null)));
			foreach (ProcedureViewModel procVM in Procedures)
			{
				if (procVM.Procedure is null || procVM.MeasurementNames.Count == procVM.Procedure.MeasurementNames.Count) continue;
				procVM.MeasurementNames.Clear();
				foreach (string measName in procVM.Procedure.MeasurementNames)
				{
					procVM.MeasurementNames.Add(new(measName, procVM.Procedure.Name));
				}
			}
			Sessions = tempSessions;

			if (selectedId.HasValue)
			{
				// A previously selected session that no longer exists yields null, which clears
				// App.ActiveSession through the setter.
				SelectedSession = tempSessions.FirstOrDefault(viewModel => viewModel.Session.Id == selectedId);
			}
			else
			{
				SelectedSession = null;
			}

			// The hardware interface is rebuilt when either the width or the height differs
			// from the last used camera size.
			if (SelectedSession is not null &&
				(App.HardwareInterface.HorizontalResolution != App.Current.LastCamWidth ||
				App.HardwareInterface.VerticalResolution != App.Current.LastCamHeight))
			{
				HardwareInterface hardwareInterface = HardwareInterface.CreateAndReturnHWInterface(
					App.Current.LastCamWidth, App.Current.LastCamHeight);
				// A null result leaves the current hardware interface in place.
				if (hardwareInterface != null) AppManager.AssignAndInitializeHardwareInterface(hardwareInterface, true);
			}

			// Skipped when no session is active.
			App.ActiveSession?.CompileActiveData();
		}

		public void RefreshCheckedProcedures()
		{
			// Each procedure view model recomputes its own checked state.
			foreach (ProcedureViewModel procedure in Procedures)
			{
				procedure.RefreshIsChecked();
			}
		}

		/// <summary>
		/// Requires an active session; when App.ActiveSession is null, the call throws
		/// NullReferenceException.
		/// </summary>
		public void SessionChanged()
		{
			Session activeSession = App.ActiveSession;
			activeSession.CompileActiveData();
		}

		public void ClearCheckedProcedures()
		{
			// Unchecks every procedure view model without changing any session's active
			// procedures.
			foreach (ProcedureViewModel procedure in Procedures)
			{
				procedure.IsChecked = false;
			}
		}
		#endregion

		#region Private Methods
		private void OnSessionSelectedChanged(object sender, EventArgs e)
		{
			Session activeSession = App.ActiveSession;
			// Builds a fresh view model around the active session instead of reusing one from
			// Sessions; a null session clears the selection.
			SelectedSession = activeSession == null ? null : new(activeSession);
		}

		/// <summary>
		/// Parses the procedures collection and marks any active procedures as checked.
		/// </summary>
		private void RefreshProcedures()
		{
			// Only procedures whose model appears in the selected session's active procedures are
			// set checked, and the others keep their current state. The Procedures change
			// notification is raised in every case.
			if (SelectedSession is not null && SelectedSession.ActiveProcedures.Count() > 0)
			{
				foreach (ProcedureViewModel pvm in Procedures.Where(p => SelectedSession.ActiveProcedures.Contains(p.Procedure)))
				{
					Procedures.First(p => p.Name == pvm.Name).IsChecked = true;
				}
			}
			OnPropertyChanged("Procedures", false);
		}

		private void DetermineIfSequenceComplete(object sender, EventArgs e)
		{
			// Returns true at once when sequence control is off. Otherwise the result is true only
			// when the active session has at least one location definition: two definitions give
			// true, none give false, and a missing session throws NullReferenceException, which is
			// caught and gives false.
			if (!App.Current.SequenceControl)
			{
				SequenceComplete = true;
				return;
			}

			bool newSeqComplete = true;
			try
			{
				newSeqComplete &= (App.ActiveSession.LocDefinitions.Count > 0);
			}
			catch (NullReferenceException)
			{
				newSeqComplete = false;
			}
			catch (Exception)
			{
				// Any other exception calls Debugger.Break and leaves the result true.
				Debugger.Break();
			}

			SequenceComplete = newSeqComplete;
		}

		private void SubscribeToChangedEvents(object sender, EventArgs e)
		{
			// Called with this from the constructor, this branch hooks App.ActiveSessionChanged
			// and MainViewModel.Current.ViewModelsLoaded, removing each handler first so repeated
			// calls never add it twice, then calls itself with null. The null branch hooks the
			// current session's LocDefinitionsChanged the same way and does nothing when no
			// session is active. Any other sender is ignored.
			if (sender == this)
			{
				App.ActiveSessionChanged -= DetermineIfSequenceComplete;
				App.ActiveSessionChanged += DetermineIfSequenceComplete;
				App.ActiveSessionChanged -= SubscribeToChangedEvents;
				App.ActiveSessionChanged += SubscribeToChangedEvents;
				MainViewModel.Current.ViewModelsLoaded -= DetermineIfSequenceComplete;
				MainViewModel.Current.ViewModelsLoaded += DetermineIfSequenceComplete;
				SubscribeToChangedEvents(null, EventArgs.Empty);
			}
			else if (sender == null)
			{
				if (App.ActiveSession == null) return;
				App.ActiveSession.LocDefinitionsChanged -= DetermineIfSequenceComplete;
				App.ActiveSession.LocDefinitionsChanged += DetermineIfSequenceComplete;
			}
		}
		#endregion
	}
}
