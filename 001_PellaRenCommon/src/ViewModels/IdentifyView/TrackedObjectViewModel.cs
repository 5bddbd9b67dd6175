/*
 * Holds one tracked object's name and offers reset, rename and exchange commands that change it in
 * the active session. Each command looks for the session's assignment delegate pair whose getter
 * returns the current name. It calls that pair's setter, updates Name and saves the session. The
 * can-execute checks use TrackedObjectName.Enumerate so that a command is enabled only when its
 * names can be resolved.
 */
using System;
using System.Linq;
using GalaSoft.MvvmLight.CommandWpf;
using PellaRen.Common.Models;
using System.Windows.Input;

namespace PellaRen.Common.ViewModels.IdentifyView
{
	public class TrackedObjectViewModel : EZMetrology.MVVM.BindableBase
	{
		private string _name;
		public string Name
		{
			get => _name;
			private set => SetValue(ref _name, value);
		}

		public ICommand ResetCommand { get; }

		private string _renameText;
		public string RenameText
		{
			get => _renameText;
			set => SetValue(ref _renameText, value);
		}

		public ICommand RenameCommand { get; }

		private TrackedObjectViewModel _exchangeTarget;
		public TrackedObjectViewModel ExchangeTarget
		{
			get => _exchangeTarget;
			set => SetValue(ref _exchangeTarget, value);
		}

		public ICommand ExchangeCommand { get; }

		public TrackedObjectViewModel(string name)
		{
			Name = name ?? throw new ArgumentNullException(nameof(name));

			// Reset Command
			ResetCommand = new RelayCommand(() =>
			{
				var currentName = Name;
				var activeSession = App.ActiveSession;

				// If no getter returns the current name, FirstOrDefault yields a tuple of two
				// nulls, which the check below skips.
				var assignmentAction = TrackedObjectName.EnumerateAssignmentDelegates(activeSession)
					.Where((Name) => currentName == Name.GetName());
				(Func<string> GetName, Action<string> SetName) = assignmentAction.FirstOrDefault();

				if ((GetName is not null) && (SetName is not null))
				{
					// Clearing the assignment and then reading the getter yields whatever name the
					// session falls back to. That value is written back and shown, or "Unassigned"
					// is shown when it is null.
					SetName(null);
					var defaultName = GetName();

					SetName(defaultName);
					Name = defaultName ?? "Unassigned";

					activeSession.Save();
				}

			}, () =>
			{
				var name = Name;
				return (App.ActiveSession is Session session) &&
					   TrackedObjectName.Enumerate(session).Contains(name);
			}, true);

			// Rename Command
			RenameCommand = new RelayCommand(() =>
			{
				var oldName = Name;
				var newName = RenameText;

				var activeSession = App.ActiveSession;
				var assignmentAction = GetAssignmenetAction(oldName, activeSession);
                if (assignmentAction is not null)
                {
                    assignmentAction(newName);
                    Name = newName;

                    activeSession.Save();
                }

            }, () =>
			{
				// Rename is enabled only when the new text is non-null and not already one of the
				// session's names.
				return (App.ActiveSession is Session activeSession) &&
					   (RenameText is string newName) &&
					   !TrackedObjectName.Enumerate(activeSession).Contains(newName);
			}, true);

			// Exchange Command
			ExchangeCommand = new RelayCommand(() =>
			{
				var oldName = Name;
				var exchangeName = ExchangeTarget.Name;

				var newName = exchangeName;
				var exchangeNewName = oldName;

				var activeSession = App.ActiveSession;
				// Uses the overload that returns a setter only when exactly one assignment matches
				// the name.
				var assignmentAction = GetAssignmenetAction(oldName);
				var exchangeAction = GetAssignmenetAction(exchangeName);
				if ((assignmentAction is not null) && (exchangeAction is not null))
				{
					assignmentAction(newName);
					exchangeAction(exchangeNewName);

					Name = newName;
					// Name has a private setter, which is reachable here because ExchangeTarget is
					// the same class.
					ExchangeTarget.Name = exchangeNewName;

					activeSession.Save();
				}

			}, () =>
			{
				// Both names must be non-null and different, and each must occur exactly once in
				// the session.
				return (App.ActiveSession is Session activeSession) &&
					   (ExchangeTarget is TrackedObjectViewModel exchangeTarget) &&
					   (Name is string name &&
						exchangeTarget.Name is string exchangeName &&
						name != exchangeName) &&
					   (Exists(name, activeSession) && Exists(exchangeName, activeSession));
			}, true);
		}

		/// <summary>
		/// Returns the setter of the first assignment whose getter matches, or null when none does.
		/// </summary>
		private static Action<string> GetAssignmenetAction(string nameToFind, Session activeSession)
		{
			return TrackedObjectName.EnumerateAssignmentDelegates(activeSession)
				.Where((Name) => nameToFind == Name.GetName())
				.Select((Name) => Name.SetName)
				.FirstOrDefault();
		}

		/// <summary>
		/// Returns the matching setter only when it is unique; no match or a second match yields
		/// null. Enumerates assignments without passing a session.
		/// </summary>
		internal static Action<string> GetAssignmenetAction(string nameToFind)
		{
			var actions = TrackedObjectName.EnumerateAssignmentDelegates()
				.Where((Name) => nameToFind == Name.GetName())
				.Select((Name) => Name.SetName);
			var enumarator = actions.GetEnumerator();

			if (enumarator.MoveNext())
			{
				var action = enumarator.Current;

				// NOTE: Check whether there have same assignment target
				if (!enumarator.MoveNext())
					return action;
			}

			return null;
		}

		/// <summary>
		/// True only when the name occurs exactly once; Take(2) stops enumerating after a second
		/// hit. nameToCheck must not be null, since its Equals is used as the predicate.
		/// </summary>
		private static bool Exists(string nameToCheck, Session activeSession)
		{
			return TrackedObjectName.Enumerate(activeSession)
				.Where(nameToCheck.Equals).Take(2).Count().Equals(1);
		}
	}
}
