/*
 * Keeps a list of preview tabs, one for each session location whose camera pair is found and
 * connected, and drives live capture through those tabs. ReloadData builds the whole list from
 * scratch. RebuildAvailableTrackers updates the existing list in place, and LocationAdded reports
 * when an update may be needed. StartCapturing connects each tab's preview to a shared 50 ms timer
 * and subscribes ProcessAvailableFrame to the hardware's FrameAvailable event, and StopCapturing
 * undoes this. ReloadData has to run first, because StartCapturing does nothing while
 * CameraPairPreviewTab is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using EZMetrology.MVVM;
using System.Windows;
using PellaRen.Common.ViewModels.Enums;
using PellaRen.Common.Models;
using SMR.CV;

namespace PellaRen.Common.ViewModels
{
    public class VerifyViewModel : BindableBase
    {
        /// <summary>
        /// The tabs shown in the view. Most methods below cast each tab's Content to
        /// CameraPairPreviewViewModel, so every tab added here must carry one.
        /// </summary>
        private ObservableCollection<TabPageViewModel> _cameraPairPreviewTab;
        public ObservableCollection<TabPageViewModel> CameraPairPreviewTab
        {
            get { return _cameraPairPreviewTab; }
            set { SetValue(ref _cameraPairPreviewTab, value); }
        }

        /// <summary>
        /// Guards StartCapturing and StopCapturing so that each one runs only from the opposite
        /// state.
        /// </summary>
        private bool _isCapturing;

        public bool IsCapturing
        {
            get { return _isCapturing; }
            set
            {
                SetValue(ref _isCapturing, value);
            }
        }

        /// <summary>
        /// When true, ProcessAvailableFrame returns at once, but the FrameAvailable subscription
        /// stays in place.
        /// </summary>
        public bool IgnoreFrames { get; set; }
        /// <summary>
        /// These display flags are plain fields with no change notification. They reach the
        /// previews only through the Adjust methods, or when ReloadData or RebuildAvailableTrackers
        /// copies ShowOverlay into a newly built preview.
        /// </summary>
        public bool ShowOverlay;
        public bool ShowROIs;
        public bool ShowBinary;


        /// <summary>
        /// One timer is shared by every preview. It is started in the constructor with no handlers,
        /// so its ticks do nothing until StartCapturing attaches each preview's
        /// BufferTimerOnElapsed. Because no SynchronizingObject is set, the handlers run on
        /// thread-pool threads.
        /// </summary>
        private readonly Timer updateTimer;
        private AppSettingsViewModel _appSettingsViewModel;

        public AppSettingsViewModel AppSettingsViewModel
        {
            get { return _appSettingsViewModel; }
            set { SetValue(ref _appSettingsViewModel, value); }
        }

        /// <summary>
        /// The parameter is named like the field, so the property is what gets assigned, and that
        /// raises change notification. _isCapturing is written directly and raises no notification.
        /// ShowOverlay starts as true.
        /// </summary>
        public VerifyViewModel(AppSettingsViewModel _appSettingsViewModel, RecordingStatusViewModel recStatusVM = null)
        {
            AppSettingsViewModel = _appSettingsViewModel;
            RecordingStatusViewModel = recStatusVM;
            updateTimer = new Timer(50);
            updateTimer.Start();
            _isCapturing = false;
            ShowOverlay = true;
        }

        private RecordingStatusViewModel _recordingStatusViewModel;

        public RecordingStatusViewModel RecordingStatusViewModel
        {
            get { return _recordingStatusViewModel; }
            set { SetValue(ref _recordingStatusViewModel, value); }
        }

        public void UnsubscribeAllEventListeners()
        {

        }

        public void SubscribeAllEventListeners()
        {

        }

        public void ReloadData()
        {
            var session = App.ActiveSession;
            if (session != null)
            {
                //Build Camera Pair Preview Tabs
                //Get RefEdgeLocationDefinition and build Camera Preview Pairs from there.

                var locationPairs = from ldef in App.ActiveSession.LocDefinitions
                                    where ldef.CameraPairId != null
                                    select new Tuple<LocationDefinition, CameraPair>(ldef,
                                        (from cp in App.CameraPairs
                                         where cp.Id == ldef.CameraPairId
                                         select cp).FirstOrDefault());

                // A single AutoROIViewModel is shared by every preview built in this call, and
                // each preview registers itself in its CameraPairPreviews.
                AutoROIViewModel curAutoROIViewModel = new AutoROIViewModel(AppSettingsViewModel);
                List<TabPageViewModel> tabPage = new List<TabPageViewModel>();


                //get mutiple loc definitions
                foreach (var locPair in locationPairs)
                {

                    // A location gets a tab only when its CameraPairId matches a pair in
                    // App.CameraPairs and that pair is connected. All other locations are skipped
                    // without notice.
                    if (locPair.Item2 != null && locPair.Item2.IsConnected)
                    {
                        var camPairPrev = new CameraPairPreviewViewModel(locPair.Item2, AppSettingsViewModel, curAutoROIViewModel, RecordingStatusViewModel);
                        curAutoROIViewModel.CameraPairPreviews.Add(camPairPrev);

                        var requiredTGIds = locPair.Item1.TrackerGroupIds;
                        // The groups keep the order of App.TrackerGroups, not the order of the
                        // location's id list. Ids that match no group add nothing, so the list can
                        // end up empty and ActiveTrackerGroup null.
                        var requiredTGs = from tg in App.TrackerGroups
                                          where locPair.Item1.TrackerGroupIds.Contains(tg.Id)
                                          select new TrackerGroupViewModel(tg);
                        camPairPrev.TrackerGroups = new ObservableCollection<TrackerGroupViewModel>(requiredTGs);
                        camPairPrev.ActiveTrackerGroup = camPairPrev.TrackerGroups.FirstOrDefault(); /* Only showing the 1st tracker group to use in Verify */

                        TabPageViewModel tabPVM = new TabPageViewModel(locPair.Item1.GetLocationNameStr(), camPairPrev);
                        camPairPrev.ShowOverlay = ShowOverlay;
                        tabPage.Add(tabPVM);
                    }
                }

                // Replaces the collection instead of clearing it, so bindings receive a new
                // instance. The previous previews are dropped here without any other cleanup.
                CameraPairPreviewTab = new ObservableCollection<TabPageViewModel>(tabPage);
            }
            else
            {
                // With no session the list becomes empty rather than null, so the loops over
                // CameraPairPreviewTab in the other methods still work.
                CameraPairPreviewTab = new ObservableCollection<TabPageViewModel>();
            }
        }

        /// <summary>
        /// Updates the existing tabs in three passes: add tabs for newly connected pairs, sync each
        /// tab's tracker groups, then drop tabs whose pair no longer backs any location. It calls
        /// Any on CameraPairPreviewTab, so ReloadData must have set it first. The locationPairs
        /// query is deferred and runs again in each pass.
        /// </summary>
        public void RebuildAvailableTrackers()
        {
            var session = App.ActiveSession;

            if (session != null)
            {
                //Build Camera Pair Preview Tabs
                //Get RefEdgeLocationDefinition and build Camera Preview Pairs from there.

                var locationPairs = from ldef in session.LocDefinitions
                                    where ldef.CameraPairId != null
                                    select new Tuple<LocationDefinition, CameraPair>(ldef,
                                        (from cp in App.CameraPairs
                                         where cp.Id == ldef.CameraPairId
                                         select cp).FirstOrDefault());

                //get mutiple loc definitions
                foreach (var tuple in locationPairs)
                {
                    // A tab is built only for a known, connected pair that has no tab yet;
                    // locations whose pair is unknown or disconnected are skipped.
                    if (tuple.Item2 != null && tuple.Item2.IsConnected &&
                        !CameraPairPreviewTab.Any(x => ((CameraPairPreviewViewModel)x.Content).CameraPair.Pair.Id == tuple.Item1.CameraPairId))
                    {
                        // Each added tab gets its own AutoROIViewModel, unlike ReloadData, where
                        // every tab shares one.
                        AutoROIViewModel curAutoROIViewModel = new AutoROIViewModel(AppSettingsViewModel);
                        CameraPairPreviewViewModel camPairPrev = new CameraPairPreviewViewModel(tuple.Item2, AppSettingsViewModel, curAutoROIViewModel, RecordingStatusViewModel);
                        curAutoROIViewModel.CameraPairPreviews.Add(camPairPrev);

                        var requiredTGIds = tuple.Item1.TrackerGroupIds;
                        var requiredTGs = from tg in App.TrackerGroups
                                          where tuple.Item1.TrackerGroupIds.Contains(tg.Id)
                                          select new TrackerGroupViewModel(tg);
                        camPairPrev.TrackerGroups = new ObservableCollection<TrackerGroupViewModel>(requiredTGs);
                        camPairPrev.ActiveTrackerGroup = camPairPrev.TrackerGroups.FirstOrDefault(); /* Only showing the 1st tracker group to use in Verify */

                        TabPageViewModel tabPVM = new TabPageViewModel(tuple.Item1.GetLocationNameStr(), camPairPrev);
                        camPairPrev.ShowOverlay = ShowOverlay;
                        CameraPairPreviewTab.Add(tabPVM);
                    }
                }

                // The second pass matches each connected pair to its tab using the same Pair.Id
                // key as the first pass, then brings the tab's tracker groups in line with the
                // location's list.
                foreach (var locPair in locationPairs)
                {

                    if (locPair.Item2 != null && locPair.Item2.IsConnected)
                    {
                        var camPairPrevVM =
                                    CameraPairPreviewTab.FirstOrDefault(
                                        x => ((CameraPairPreviewViewModel)x.Content).CameraPair.Pair.Id ==
                                             locPair.Item2.Id)?.Content as CameraPairPreviewViewModel;

                        var requiredTGIds = locPair.Item1.TrackerGroupIds;
                        // requiredTGs is deferred, so every Any below runs the query again and
                        // builds new TrackerGroupViewModels. Matches are therefore made by
                        // TrackerGroup.Id, never by instance.
                        var requiredTGs = from tg in App.TrackerGroups
                                          where locPair.Item1.TrackerGroupIds.Contains(tg.Id)
                                          select new TrackerGroupViewModel(tg);

                        // Removals are collected first and applied afterwards, because removing
                        // from an ObservableCollection while a foreach walks it throws
                        // InvalidOperationException.
                        List<TrackerGroupViewModel> remList = new List<TrackerGroupViewModel>();
                        foreach (var existingTG in camPairPrevVM.TrackerGroups)
                        {
                            if (!requiredTGs.Any(x => x.TrackerGroup.Id == existingTG.TrackerGroup.Id))
                            {
                                remList.Add(existingTG);
                            }
                        }
                        remList.ForEach(x => camPairPrevVM.TrackerGroups.Remove(x));

                        // Only missing groups are added, so existing view models are kept.
                        // Example: existing {A, B} and required {B, C} remove A, keep B, add a new
                        // C, and give {B, C}.
                        foreach (var tg in requiredTGs)
                        {
                            if (camPairPrevVM.TrackerGroups.Any(x => x.TrackerGroup.Id == tg.TrackerGroup.Id))
                                continue;
                            else
                                camPairPrevVM.TrackerGroups.Add(tg);
                        }

                        // After every sync the active group is reset to the first remaining one.
                        // In the example above that is B, whatever was selected before.
                        camPairPrevVM.ActiveTrackerGroup = camPairPrevVM.TrackerGroups.FirstOrDefault(); /* Only showing the 1st tracker group to use in Verify */
                    }
                }

                // Tabs whose pair no longer backs any location are dropped; locations whose pair
                // lookup returned null are ignored.
                List<Guid> locationPairIds = locationPairs.Where(x => x.Item2 != null).Select(x => x.Item2.Id).ToList();
                // A tab is kept as long as its pair appears in the location list. A pair that is
                // present but disconnected still counts, so its tab stays.
                List<TabPageViewModel> remPairs = new List<TabPageViewModel>();
                foreach (var tpvm in CameraPairPreviewTab)
                {
                    //cast to child view
                    Guid id = (tpvm.Content as CameraPairPreviewViewModel).CameraPair.Pair.Id;
                    if (!locationPairIds.Contains(id))
                    {
                        remPairs.Add(tpvm); //mark to remove
                    }
                }
                remPairs.ForEach(x => CameraPairPreviewTab.Remove(x));
            }
        }


        /// <summary>
        /// Stops hardware capture first, so the early returns below also leave capture stopped. It
        /// needs at least two cameras, and every active location must have a connected pair.
        /// </summary>
        public void StartCapturing()
        {
            if (IsCapturing)
                return;

            App.HardwareInterface.StopCapture();

            if (App.HardwareInterface.Cameras == null || App.HardwareInterface.Cameras.Length <= 1)
                return;

            // App.ActiveSession is used here without a null check, so an active session must exist
            // before this is called.
            if (App.ActiveSession.ActiveLocations.Any(x => x.CameraPair == null))
                return;
            if (App.ActiveSession.ActiveLocations.Any(x => x.CameraPair.IsConnected == false))
                return;

            if (CameraPairPreviewTab == null)
                return;

            foreach (TabPageViewModel tab in CameraPairPreviewTab)
            {
                if (tab.Content is CameraPairPreviewViewModel)
                {
                    CameraPairPreviewViewModel camPairPreviewVM = (CameraPairPreviewViewModel)tab.Content;
                    camPairPreviewVM.IsPairCapturing = true;
                    camPairPreviewVM.CurrentTrackerOverlayState = UIOverlayState.OrangeBox;
                    camPairPreviewVM.ViewableSettingState = UISettingsState.ROI;
                    // Finds the location bound to this preview's pair so that its saved user ROIs
                    // can be applied again.
                    var locCAM = App.ActiveSession.LocDefinitions.FirstOrDefault(ld => ld.CameraPairId == camPairPreviewVM.CameraPair.Pair.Id);
                    if (App.ActiveSession != null && locCAM != null)
                    {
                        // Rectangle.Empty means no ROI was saved. When a saved ROI is applied and
                        // the result differs from the camera's MaxImageSize, a reduced ROI is in
                        // effect, so Clear is enabled. Apply is disabled because the saved ROI has
                        // just been applied.
                        if(locCAM.CameraAUserROI != System.Drawing.Rectangle.Empty)
                        {
                            if (!camPairPreviewVM.AttemptROIChangeCameraA(locCAM.CameraAUserROI).
                                    Equals(camPairPreviewVM.CameraPair.CameraA.CameraSettings.MaxImageSize))
                                camPairPreviewVM.RoiAClearButtonEnabled = true;

                            camPairPreviewVM.RoiAApplyButtonEnabled = false;
                        }
                        
                        if (locCAM.CameraBUserROI != System.Drawing.Rectangle.Empty)
                        {
                            if (!camPairPreviewVM.AttemptROIChangeCameraB(locCAM.CameraBUserROI).
                                    Equals(camPairPreviewVM.CameraPair.CameraB.CameraSettings.MaxImageSize))
                                camPairPreviewVM.RoiBClearButtonEnabled = true;

                            camPairPreviewVM.RoiBApplyButtonEnabled = false;
                        }
                    }
                       

                    // Each preview's buffer handler is attached to the shared timer. StopCapturing
                    // detaches the same delegates.
                    updateTimer.Elapsed += camPairPreviewVM.BufferTimerOnElapsed;
                }

            }

            // Hardware capture starts before FrameAvailable is subscribed and before IsCapturing
            // is set. The call on the active acquisition then runs before the method returns.
            App.HardwareInterface.StartCapture();

            App.HardwareInterface.FrameAvailable += ProcessAvailableFrame;
            IsCapturing = true;
            var acq = App.ActiveSession.ActiveAcquisition;
            acq.WaitUntilDelegateTasksCompletes();
        }

        /// <summary>
        /// Undoes StartCapturing in reverse order: detach the timer handlers, unsubscribe
        /// FrameAvailable, stop the hardware, wait on the acquisition, and clear IsCapturing last.
        /// </summary>
        public void StopCapturing()
        {
            if (!IsCapturing)
                return;

            foreach (TabPageViewModel tab in CameraPairPreviewTab)
            {
                CameraPairPreviewViewModel camPairPreviewVM = tab.Content as CameraPairPreviewViewModel;
                if (camPairPreviewVM != null)
                {
                    camPairPreviewVM.IsPairCapturing = false;
                    updateTimer.Elapsed -= camPairPreviewVM.BufferTimerOnElapsed;
                }
            }

            App.HardwareInterface.FrameAvailable -= ProcessAvailableFrame;
            App.HardwareInterface.StopCapture();

            var acq = App.ActiveSession.ActiveAcquisition;
            acq.WaitUntilDelegateTasksNotRunning();

            IsCapturing = false;
        }

        /// <summary>
        /// Clears Freeze on every preview. The cast result is used without a null check, so every
        /// tab must hold a CameraPairPreviewViewModel.
        /// </summary>
        public void TurnOffFreezeRoi()
        {
            if (CameraPairPreviewTab != null)
                foreach (TabPageViewModel tab in CameraPairPreviewTab)
                {
                    CameraPairPreviewViewModel camPairPreviewVM = tab.Content as CameraPairPreviewViewModel;
                    camPairPreviewVM.Freeze = false;
                }
        }

        /// <summary>
        /// Forwards UpdateFreeze to every preview, under the same rule that every tab holds a
        /// CameraPairPreviewViewModel.
        /// </summary>
        public void UpdateFreeze()
        {
            if (CameraPairPreviewTab != null)
                foreach (TabPageViewModel tab in CameraPairPreviewTab)
                {
                    CameraPairPreviewViewModel camPairPreviewVM = tab.Content as CameraPairPreviewViewModel;
                    camPairPreviewVM.UpdateFreeze();
                }
        }

        /// <summary>
        /// Handles the hardware's FrameAvailable event. It passes zero pointers and (0,0) points to
        /// the acquisition's DelegateTasks, then has every preview refresh its frame buffers. Tab
        /// contents are cast directly, so a tab of another type would throw here.
        /// </summary>
        private void ProcessAvailableFrame(object sender, EventArgs eventArgs)
        {
            if (IgnoreFrames)
                return;

            var acq = App.ActiveSession.ActiveAcquisition;

            //update model based on current buffer
            acq.DelegateTasks(IntPtr.Zero, IntPtr.Zero, new Point2D(0,0), new Point2D(0,0));

            //application of commands
            foreach (TabPageViewModel tab in CameraPairPreviewTab)
            {
                CameraPairPreviewViewModel camPairPreviewVM = (CameraPairPreviewViewModel)tab.Content;

                camPairPreviewVM.UpdateCameraFrameBuffers();
            }
        }

        /// <summary>
        /// Pushes ShowOverlay to every preview. DoNotSendBack is true only around the single
        /// assignment; if that setter threw, the flag would stay true.
        /// </summary>
        public void AdjustShowTracker()
        {
            if (CameraPairPreviewTab != null)
                foreach (TabPageViewModel tab in CameraPairPreviewTab)
                {
                    if (tab.Content is CameraPairPreviewViewModel)
                    {
                        CameraPairPreviewViewModel camPairPreviewVM = (CameraPairPreviewViewModel)tab.Content;
                        //prevent back and forth property change and bypass checks
                        camPairPreviewVM.DoNotSendBack = true;
                        camPairPreviewVM.ShowOverlay = ShowOverlay;
                        camPairPreviewVM.DoNotSendBack = false;
                    }
                }
        }

        /// <summary>
        /// Pushes ShowROIs to every preview and skips tabs of other types, with the same
        /// DoNotSendBack bracketing as AdjustShowTracker.
        /// </summary>
        public void AdjustShowRois()
        {
            if (CameraPairPreviewTab != null)
            {
                foreach (TabPageViewModel tab in CameraPairPreviewTab)
                {
                    if (tab.Content is CameraPairPreviewViewModel)
                    {
                        CameraPairPreviewViewModel camPairPreviewVM = (CameraPairPreviewViewModel)tab.Content;
                        //prevent back and forth property change and bypass checks
                        camPairPreviewVM.DoNotSendBack = true;
                        camPairPreviewVM.ShowROIs = ShowROIs;
                        camPairPreviewVM.DoNotSendBack = false;
                    }
                }
            }
        }

        /// <summary>
        /// Pushes ShowBinary to every preview in the same way as AdjustShowRois.
        /// </summary>
        public void AdjustShowBinaries()
        {
            if (CameraPairPreviewTab != null)
            {
                foreach (TabPageViewModel tab in CameraPairPreviewTab)
                {
                    if (tab.Content is CameraPairPreviewViewModel)
                    {
                        CameraPairPreviewViewModel camPairPreviewVM = (CameraPairPreviewViewModel)tab.Content;
                        //prevent back and forth property change and bypass checks
                        camPairPreviewVM.DoNotSendBack = true;
                        camPairPreviewVM.ShowBinary = ShowBinary;
                        camPairPreviewVM.DoNotSendBack = false;
                    }
                }
            }
        }

        /// <summary>
        /// Reports true when some located camera pair lacks a tab or is disconnected, so a true
        /// result means a rebuild may be needed.
        /// Returns false when there is no session or no tabs yet.
        /// </summary>
        public bool LocationAdded()
        {
            bool NewLocation = false;

            var session = App.ActiveSession;
            if (session != null && CameraPairPreviewTab != null)
            {
                //Build Camera Pair Preview Tabs
                //Get RefEdgeLocationDefinition and build Camera Preview Pairs from there.

                var locationPairs = from ldef in session.LocDefinitions
                                    where ldef.CameraPairId != null
                                    select new Tuple<LocationDefinition, CameraPair>(ldef,
                                        (from cp in App.CameraPairs
                                         where cp.Id == ldef.CameraPairId
                                         select cp).FirstOrDefault());

                //get mutiple loc definitions
                foreach (var tuple in locationPairs)
                {
                    // The flag is raised when no tab both matches the location's CameraPairId and
                    // has a found, connected pair; once raised, it stays true. Example: a location
                    // whose pair exists but is disconnected matches no tab, so the result is true.
                    // Locations with a null CameraPairId are filtered out above.
                    if (!CameraPairPreviewTab.Any(x => ((CameraPairPreviewViewModel)x.Content).CameraPair.Pair.Id == tuple.Item1.CameraPairId &&
                                                      tuple.Item2 != null && tuple.Item2.IsConnected))
                    {
                        NewLocation = true;
                    }
                }
            }

            return NewLocation;
        }
    }
}
