/*
 * Shows one tab per location of the active session whose camera pair is connected, and keeps the
 * tab images current. Hardware frame events update the buffers of every tab. A 50 ms timer renders
 * only the visible tabs on the UI dispatcher. Per-pair view models are cached in locationMap, so
 * ReloadData rebuilds the tab list but reuses the view model it made earlier for the same pair.
 */
using PellaRen.Common.Models;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace PellaRen.Common.ViewModels.IdentifyView
{
	public class IdentifyViewModel : EZMetrology.MVVM.BindableBase
	{
		/// <summary>
		/// Kept in a field so the timer stays referenced for as long as the view model lives.
		/// </summary>
		private readonly Timer renderTimer;

		private CommonTrackedObjectsViewModel _commonTrackedObjectsVM;
		public CommonTrackedObjectsViewModel CommonTrackedObjectsVM
		{
			get => _commonTrackedObjectsVM;
			set => SetValue(ref _commonTrackedObjectsVM, value);
		}

		private readonly Dictionary<CameraPair, IdentifyOnLocationViewModel> locationMap = new();
		public ObservableCollection<TabPageViewModel<IdentifyOnLocationViewModel>> Locations { get; } = new();

		public IdentifyViewModel(CommonTrackedObjectsViewModel commonTrackedObjects)
		{
			CommonTrackedObjectsVM = commonTrackedObjects;

			DispatcherOperation lastRenderOperation = null;
			// Fires on a thread pool thread every 50 ms, starting at once. A render is queued only
			// after the previous dispatcher operation has finished, so slow renders cause ticks to
			// be skipped rather than piled up. If Application.Current is null, nothing is queued
			// and the next tick tries again.
			renderTimer = new Timer((_) =>
			{
				if (Locations.Count <= 0) return;
				else if (lastRenderOperation?.Status == DispatcherOperationStatus.Pending ||
						 lastRenderOperation?.Status == DispatcherOperationStatus.Executing)
					return;

				lastRenderOperation = Application.Current?.Dispatcher.InvokeAsync(() =>
				{
					foreach (var location in Locations.Where((Location) => Location.IsVisible).Select((Location) => Location.ContentVM))
					{
						location.RenderFrameAndOverlay();
					}
				});
			}, null, 0, 50);
		}

		public void ReloadData()
		{
			Locations.Clear();

			if ((App.ActiveSession is Session session))
			{
				var locationDefinitions = session.LocDefinitions ?? Enumerable.Empty<LocationDefinition>();
				var cameraPairs = App.CameraPairs ?? Enumerable.Empty<CameraPair>();

				// Inner join on CameraPairId: definitions with no matching pair are dropped, and a
				// null collection on either side counts as empty.
				foreach (var (location, cameraPair) in locationDefinitions
					.Join(cameraPairs, (Location) => Location.CameraPairId,
						  (CameraPair) => CameraPair.Id,
						  (Location, CameraPair) => (Location, CameraPair)))
				{
					// Skip disconnected camera pairs
					if (!cameraPair.IsConnected)
						continue;

					IdentifyOnLocationViewModel identifyVM;
					identifyVM = GetIdentifyOnLocationVM(cameraPair, CommonTrackedObjectsVM);
					identifyVM.RefreshTrackedObjects();
					Locations.Add(new TabPageViewModel<IdentifyOnLocationViewModel>(location.GetLocationNameStr(), identifyVM));
				}
			}

		}

		public void UnsubscribeAllEventListeners()
		{
			App.HardwareInterface.FrameAvailable -= HardwareInterface_FrameAvailable;
		}

		public void SubscribeAllEventListeners()
		{
			// Removing the handler first keeps repeated calls from attaching it twice.
			UnsubscribeAllEventListeners();
			App.HardwareInterface.FrameAvailable += HardwareInterface_FrameAvailable;
		}

		private void HardwareInterface_FrameAvailable(object sender, EventArgs e)
		{
			// Updates the buffers of every tab, visible or not, unlike the timer's render.
			foreach (var location in Locations.Select((tab) => tab.ContentVM))
			{
				location.UpdateCameraFrameBuffers();
			}
		}

		private void RenderFrameAndOverlay()
		{
			foreach (var location in Locations.Where((Location) => Location.IsVisible).Select((Location) => Location.ContentVM))
			{
				location.RenderFrameAndOverlay();
			}
		}

		private IdentifyOnLocationViewModel GetIdentifyOnLocationVM(CameraPair cameraPair,
			CommonTrackedObjectsViewModel commonTrackedObjects)
		{
			// Creates and stores a view model the first time a pair is requested, and returns the
			// cached one afterwards.
			if (!locationMap.TryGetValue(cameraPair, out var identifyVM))
				return locationMap[cameraPair] = new IdentifyOnLocationViewModel(cameraPair, commonTrackedObjects);
			else
				return identifyVM;
		}
	}
}
