using PellaRen.Common.Models;
using EZMetrology.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PellaRen.Common.Models
{

    /// <summary>
    /// Helper class for tracked object name decisions and enumerations.
    /// </summary>
    public static class TrackedObjectName {

        #region Default Tracked Object Names
        /// <summary>
        /// Tracked object name that will be used by default if there are no prioritized named specified.
        /// </summary>
        /// <param name="cloudGroup"></param>
        /// <returns></returns>
        public static string GetDefaultCloudTrackerCenter(TrackerGroup cloudGroup) {

            // Explicit check, so a null group fails here under this parameter name rather than
            // inside GetDefaultGroup.
            if (cloudGroup == null) throw new ArgumentNullException(nameof(cloudGroup));

            // Default to the tracker group's name.
            return GetDefaultGroup(cloudGroup);
        }

        /// <summary>
        /// Tracked object name that will be used by default if there are no priotitized named specified.
        /// </summary>
        /// <param name="cloudTracker"></param>
        /// <returns></returns>
        public static string GetDefaultCloudTracker(Tracker cloudTracker) {

            if (cloudTracker == null) throw new ArgumentNullException(nameof(cloudTracker));

            // Default to the tracker's name.
            return cloudTracker.Name;

        }

        /// <summary>
        /// Tracked object name that will be used by default if there are no prioritized names specified.
        /// </summary>
        /// <param name="tracker"></param>
        /// <param name="cloudGroup"></param>
        /// <returns></returns>
        public static string GetDefaultCloud(Tracker tracker, TrackerGroup cloudGroup) {

            if (tracker == null) throw new ArgumentNullException(nameof(tracker));
            if (cloudGroup == null) throw new ArgumentNullException(nameof(cloudGroup));

            // Only position 0 counts as the center. A tracker missing from the list gives -1 and
            // falls through to its own tracker name.
            int index = cloudGroup.ListOfTrackerID.IndexOf(tracker.Id);
            bool isCenter = index.Equals(0);

            // Special case of the tracked object name being associated with the center tracker of a cloud group.
            if (isCenter) {

                return GetDefaultCloudTrackerCenter(cloudGroup);
            }

            // General case of being associated with any other cloud tracker.
            return GetDefaultCloudTracker(tracker);
        }

        /// <summary>
        /// Tracked object name that will be used by default if there are no prioritized names specified.
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public static string GetDefaultGroup(TrackerGroup group) {
            if (group == null) throw new ArgumentNullException(nameof(group));

            return group.Name;
        }

        /// <summary>
        /// Tracked object name that will be used by default if there are no prioritized names specified.
        /// </summary>
        /// <param name="tracker"></param>
        /// <param name="group"></param>
        /// <returns></returns>
        public static string GetDefault(Tracker tracker, TrackerGroup group) {
            if (tracker == null) throw new ArgumentNullException(nameof(tracker));
            if (group == null) throw new ArgumentNullException(nameof(group));

            // Only cloud groups distinguish trackers. Any other type takes the group name.
            if (group.Type == TrackerGroupType.Cloud) {

                return GetDefaultCloud(tracker, group);
            }

            return GetDefaultGroup(group);
        }
        #endregion

        #region Prioritized Named Retrieval
        /// <summary>
        /// Tracked object name assigned to a tracker group at its highest priority in a currently-active session.
        /// If there is no prioritized name or there is no active session, returns false (no exception).
        /// </summary>
        /// <param name="trackerGroupId"></param>
        /// <param name="trackedObjectName"></param>
        /// <returns></returns>
        public static bool TryGetPriority(Guid trackerGroupId, out string trackedObjectName) {

            // Reads the active session once, so the null check and the lookup use the same
            // instance.
            Session session = App.ActiveSession;
            if (session != null) return TryGetPriority(session, trackerGroupId, out trackedObjectName);

            trackedObjectName = null;
            return false;
        }

        /// <summary>
        /// Tracked object name assigned to a tracker group at its highest priority in the specified session.
        /// If there is no prioritized name, returns false (no exception).
        /// </summary>
        /// <param name="session"></param>
        /// <param name="trackerGroupId"></param>
        /// <param name="trackedObjectName"></param>
        /// <returns></returns>
        public static bool TryGetPriority(Session session, Guid trackerGroupId, out string trackedObjectName) {

            if (session == null) throw new ArgumentNullException(nameof(session));

            // The first definition whose TrackerGroupId matches wins. Later definitions with the
            // same id are ignored, even when that first match holds no names.
            foreach (TrackerGroupDefinition definition in session.TGDefinitions) {

                // Returns as soon as a matching definition is found, whether or not it yields a
                // name. No later definition is tried.
                if (definition.TrackerGroupId == trackerGroupId) return TryGetPriority(definition, out trackedObjectName);
            }

            trackedObjectName = null;
            return false;
        }

        /// <summary>
        /// Tracked object name assigned to the specified tracker group definition at its highest priority.
        /// If there is no prioritized name, returns false (no exception).
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="trackedObjectName"></param>
        /// <returns></returns>
        public static bool TryGetPriority(TrackerGroupDefinition definition, out string trackedObjectName) {

            if (definition == null) throw new ArgumentNullException(nameof(definition));

            // Highest priority will be the first one.
            if (definition.TrackedObjectNames.Count > 0) {

                // Count is checked first because First() on an empty collection throws. This
                // overload therefore returns false instead.
                trackedObjectName = definition.TrackedObjectNames.Values.First();
                return true;
            }

            trackedObjectName = null;
            return false;
        }
        #endregion

        #region Enumeration Logic
        /// <summary>
        /// Gets the optionally-prioritized tracked object name to be used for the given tracker, as specified by the given tracker group within the given tracker group definition.
        /// </summary>
        /// <param name="tracker"></param>
        /// <param name="group"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static string Get(Tracker tracker, TrackerGroup group, TrackerGroupDefinition definition = null) {

            if (tracker == null) throw new ArgumentNullException(nameof(tracker));
            if (group == null) throw new ArgumentNullException(nameof(group));

            // A null definition selects the default-naming delegates, which never consult
            // prioritized names.
            Func<string> Retrieve = GetRetrievalDelegate(tracker, group, definition);

            return Retrieve();
        }

        /// <summary>
        /// Yields an enumeration of all tracker group names for the currently-active session and all trackers therein.
        /// Returns an empty enumeration if there is no currently-active session.
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<string> Enumerate() {
            // ActiveSession is read twice. The sequence returned is built from whatever the second
            // read returns.
            if (App.ActiveSession == null) return Enumerable.Empty<string>();
            return Enumerate(App.ActiveSession);
        }

        /// <summary>
        /// Yields an enumeration of all tracker group names for the specified session and all trackers therein.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static IEnumerable<string> Enumerate(Session session) {

            if (session == null) throw new ArgumentNullException(nameof(session));

            // Deferred: each enumeration rebuilds the delegates and calls them again, so names
            // reflect the session state at enumeration time, not at call time.
            return EnumerateRetrievalDelegates(session).Select(
                Retrieve => Retrieve()
            );
        }

        /// <summary>
        /// Generates a lookup in which the key is a tracker group from the current acquisition's collection of tracker groups,
        /// and the values are the effective tracked object names of the trackers in that group that are present in the current acquisition.
        /// </summary>
        /// <returns></returns>
        public static ILookup<TrackerGroup, string> LookupByTrackerGroup() {

            // Each of the three sources falls back to an empty sequence when the session or
            // acquisition is null, so the result is then an empty lookup rather than an exception.
            IEnumerable<TrackerGroup> trackerGroups = App.ActiveSession?.ActiveAcquisition?.TrackerGroupCollection ?? Enumerable.Empty<TrackerGroup>();
            IEnumerable<TrackerGroupDefinition> definitions = App.ActiveSession?.TGDefinitions ?? Enumerable.Empty<TrackerGroupDefinition>();
            IEnumerable<Tracker> trackers = App.ActiveSession?.ActiveAcquisition?.TrackerCollection ?? Enumerable.Empty<Tracker>();

            // Groups without a definition are kept here. FirstOrDefault gives null and Get then
            // uses default naming. The retrieval and assignment lookups by tracker drop such
            // groups instead.
            return (from TrackerGroup in trackerGroups
                    join TrackerGroupDefinition in definitions on
                    TrackerGroup.Id equals TrackerGroupDefinition.TrackerGroupId
                    into TrackerGroupDefinitions
                    select new
                    {
                        TrackerGroup = TrackerGroup,
                        TrackerGroupDefinition = TrackerGroupDefinitions.FirstOrDefault(),
                    } into Retried
                    from TrackerId in Retried.TrackerGroup.ListOfTrackerID
                    join Tracker in trackers on
                    TrackerId equals Tracker.Id
                    select new {
                        Tracker = Tracker,
                        TrackerGroup = Retried.TrackerGroup,
                        TrackerGroupDefinition = Retried.TrackerGroupDefinition,
                    } into Use
                    let Name = Get(Use.Tracker, Use.TrackerGroup, Use.TrackerGroupDefinition)
                    select new
                    {
                        TrackerGroup = Use.TrackerGroup,
                        Name = Name,
                    }
            ).ToLookup(
                selected => selected.TrackerGroup,
                selected => selected.Name
            );
        }

        /// <summary>
        /// Generates a lookup in which the key is a tracker within a tracker group in the current acquistion,
        /// and the values are the effective tracked object names of that tracker within each tracker group containing it.
        /// </summary>
        /// <returns></returns>
        public static ILookup<Tracker, string> LookupByTracker() {

            // The result is empty when there is no session or acquisition.
            IEnumerable<TrackerGroup> trackerGroups = App.ActiveSession?.ActiveAcquisition?.TrackerGroupCollection ?? Enumerable.Empty<TrackerGroup>();
            IEnumerable<TrackerGroupDefinition> definitions = App.ActiveSession?.TGDefinitions ?? Enumerable.Empty<TrackerGroupDefinition>();
            IEnumerable<Tracker> trackers = App.ActiveSession?.ActiveAcquisition?.TrackerCollection ?? Enumerable.Empty<Tracker>();

            // A tracker in several groups appears once as a key, with one name per containing
            // group. Groups without a definition still contribute their default names.
            return (from TrackerGroup in trackerGroups
                    join TrackerGroupDefinition in definitions on
                    TrackerGroup.Id equals TrackerGroupDefinition.TrackerGroupId
                    into TrackerGroupDefinitions
                    select new
                    {
                        TrackerGroup = TrackerGroup,
                        TrackerGroupDefinition = TrackerGroupDefinitions.FirstOrDefault(),
                    } into Retried
                    from TrackerId in Retried.TrackerGroup.ListOfTrackerID
                    join Tracker in trackers on
                    TrackerId equals Tracker.Id
                    select new {
                        Tracker = Tracker,
                        TrackerGroup = Retried.TrackerGroup,
                        TrackerGroupDefinition = Retried.TrackerGroupDefinition,
                    } into Use
                    let Name = Get(Use.Tracker, Use.TrackerGroup, Use.TrackerGroupDefinition)
                    select new
                    {
                        Tracker = Use.Tracker,
                        Name = Name,
                    }
            ).ToLookup(
                selected => selected.Tracker,
                selected => selected.Name
            );
        }

        /// <summary>
        /// Generates a lookup in which the key is an ensemble of the current acquisition linked to the given camera pair,
        /// and the values are the effective tracked object names of the tracker linked to that ensemble.
        /// </summary>
        /// <returns></returns>
        public static ILookup<Ensemble, string> LookupByEnsemble(CameraPair cameraPair) {

            if (cameraPair == null) throw new ArgumentNullException(nameof(cameraPair));

            IEnumerable<Ensemble> ensembles = App.ActiveSession?.ActiveAcquisition?.EnsembleCollection ?? Enumerable.Empty<Ensemble>();

            // Ensembles linked to another camera are filtered out before the join. An ensemble
            // whose linked tracker has no entry in LookupByTracker gets no key.
            return (from Ensemble in ensembles
                    where Ensemble.LinkedCameraId == cameraPair.Id
                    join Selected in (from Grouping in LookupByTracker()
                                      select new
                                      {
                                          Grouping = Grouping,
                                          Tracker = Grouping.Key,
                                      } into Pair
                                      select new
                                      {
                                          Tracker = Pair.Tracker,
                                          TrackedObjectNames = Pair.Grouping.AsEnumerable(),
                                      } into a
                                      select new
                                      { Tracker = a.Tracker, TrackedObjectNames = a.TrackedObjectNames }) on
                    Ensemble.LinkedTrackerId equals Selected.Tracker.Id
                    select new
                    {
                        Ensemble = Ensemble,
                        Selected = Selected,
                    } into a
                    from TrackedObjectName in a.Selected.TrackedObjectNames
                    select new
                    {
                        Ensemble = a.Ensemble,
                        TrackedObjectName = TrackedObjectName,
                    } into pair
                    select new
                    {
                        Ensemble = pair.Ensemble,
                        TrackedObjectName = pair.TrackedObjectName,
                    }
            ).ToLookup(
                pair => pair.Ensemble,
                pair => pair.TrackedObjectName
            );
        }

        /// <summary>
        /// Retrieval delegate for getting the effective tracked object name for the given cloud's center.
        /// </summary>
        /// <param name="cloudGroup"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static Func<string> GetRetrievalDelegateCloudTrackerCenter(TrackerGroup cloudGroup, TrackerGroupDefinition definition = null) {

            if (cloudGroup == null) throw new ArgumentNullException(nameof(cloudGroup));

            // With no definition there is nothing to override the name, so the delegate always
            // returns the group name.
            if (definition == null) {

                return () => GetDefaultCloudTrackerCenter(cloudGroup);
            }

            // Only the getter of the pair is used, so this delegate reads key 0 live on every
            // call.
            return GetAssignmentDelegatesCloudTrackerCenter(cloudGroup, definition).Item1;
        }

        /// <summary>
        /// Retrieval delegate for getting the effective tracked object name for the given cloud's tracker.
        /// </summary>
        /// <param name="cloudTracker"></param>
        /// <param name="priority"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static Func<string> GetRetrievalDelegateCloudTracker(Tracker cloudTracker, int priority, TrackerGroupDefinition definition = null) {

            if (cloudTracker == null) throw new ArgumentNullException(nameof(cloudTracker));

            // With no definition the tracker's own name is used regardless of the priority passed
            // in.
            if (definition == null) {

                return () => GetDefaultCloudTracker(cloudTracker);
            }

            // The getter reads the given priority live. Nothing checks that the priority matches
            // the tracker's position in any group.
            return GetAssignmentDelegatesCloudTracker(cloudTracker, definition, priority).Item1;
        }

        /// <summary>
        /// Retrieval delegate for getting the effective tracked object name for the given tracker and its given cloud.
        /// </summary>
        /// <param name="tracker"></param>
        /// <param name="cloudGroup"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static Func<string> GetRetrievalDelegateCloud(Tracker tracker, TrackerGroup cloudGroup, TrackerGroupDefinition definition = null) {

            if (tracker == null) throw new ArgumentNullException(nameof(tracker));
            if (cloudGroup == null) throw new ArgumentNullException(nameof(cloudGroup));

            // A tracker whose id is not in ListOfTrackerID gets index -1; that is not 0, so it
            // takes the general branch with -1 as its priority.
            int index = cloudGroup.ListOfTrackerID.IndexOf(tracker.Id);
            bool isCenter = index.Equals(0);

            // Special case of the tracked object name being associated with the center tracker of a cloud group.
            if (isCenter) {

                return GetRetrievalDelegateCloudTrackerCenter(cloudGroup, definition);
            }

            // General case of being associated with any other cloud tracker.
            return GetRetrievalDelegateCloudTracker(tracker, index, definition);
        }

        /// <summary>
        /// Retrieval delegate for getting the effective tracked object name for the given rigid body tracker group.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static Func<string> GetRetrievalDelegateGroup(TrackerGroup group, TrackerGroupDefinition definition = null) {

            if (group == null) throw new ArgumentNullException(nameof(group));

            // Without a definition, a rigid group always resolves to its group name.
            if (definition == null) {

                return () => GetDefaultGroup(group);
            }

            // Only the getter is taken. It falls back to the group name while the definition holds
            // no names.
            return GetAssignmentDelegatesGroup(group, definition).Item1;
        }

        /// <summary>
        /// Gets a delegate that retrieves the prioritized tracked object name for the given tracker group definition.
        /// Note that this can be used to create an enumeration of retrieval delegates for all tracker groups and priority.
        /// </summary>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static Func<string> GetRetrievalDelegate(TrackerGroupDefinition definition, int priority) {

            // Priority is not range-checked. Any int, including negative ones, is accepted as a
            // dictionary key.
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            // Only the getter of the pair is returned. On a missing key it yields null, not a
            // default name.
            return GetAssignmentDelegates(definition, priority).Item1;
        }

        /// <summary>
        /// Gets a delegate that decides the tracked object name to be used for the given tracker, as specified by the given tracker group within the given tracker group definition.
        /// If the tracker group definition is null, the default naming logic is used.
        /// </summary>
        /// <param name="tracker"></param>
        /// <param name="group"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static Func<string> GetRetrievalDelegate(Tracker tracker, TrackerGroup group, TrackerGroupDefinition definition = null) {

            if (tracker == null) throw new ArgumentNullException(nameof(tracker));
            if (group == null) throw new ArgumentNullException(nameof(group));

            // Cloud groups name each tracker separately. Every other group type gives all its
            // trackers the single group-level name.
            if (group.Type == TrackerGroupType.Cloud) {

                return GetRetrievalDelegateCloud(tracker, group, definition);
            }

            return GetRetrievalDelegateGroup(group, definition);
        }

        /// <summary>
        /// Yields an enumeration of all retrieval delegates for getting the tracked object names for all trackers
        /// in all tracker groups of the currently-active session.
        /// Returns an empty enumeration if there is no currently-active session.
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<Func<string>> EnumerateRetrievalDelegates() {
            Session session = App.ActiveSession;
            if (session == null) return Enumerable.Empty<Func<string>>();
            return EnumerateRetrievalDelegates(session);
        }

        /// <summary>
        /// Yields an enumeration of all retrieval delegates for getting the tracked object names for all trackers
        /// in all tracker groups of the given session's location definitions, using its active acquisition.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static IEnumerable<Func<string>> EnumerateRetrievalDelegates(Session session) {

            if (session == null) throw new ArgumentNullException(nameof(session));

            // Groups come from App.TrackerGroups, not the session's acquisition, so a group can
            // resolve here even when the active acquisition lacks it.
            IEnumerable<TrackerGroup> trackerGroups = App.TrackerGroups ?? Enumerable.Empty<TrackerGroup>();
            // Active and inactive location definitions are both included. Distinct drops only
            // entries that are equal by default equality, so two distinct definitions listing the
            // same group still produce that group's delegates twice.
            IEnumerable<LocationDefinition> locationDefinitions = (session.LocDefinitions ?? Enumerable.Empty<LocationDefinition>()).Concat(session.InactiveLocDefinitions ?? Enumerable.Empty<LocationDefinition>()).Distinct();
            IEnumerable<TrackerGroupDefinition> definitions = session.TGDefinitions ?? Enumerable.Empty<TrackerGroupDefinition>();

            // Group ids that appear in a location definition but have no TrackerGroupDefinition
            // produce nothing, because of the null filter below. The first definition per id is
            // used.
            return (from LocationDefinition in locationDefinitions
                    from TrackerGroupId in LocationDefinition.TrackerGroupIds
                    join TrackerGroupDefinition in definitions
                    on TrackerGroupId equals TrackerGroupDefinition.TrackerGroupId
                    into TrackerGroupDefinitions
                    select new
                    {
                        LocationDefinition = LocationDefinition,
                        TrackerGroupDefinition = TrackerGroupDefinitions.FirstOrDefault(),
                    }).Where(
                a => a.TrackerGroupDefinition != null
            ).GroupJoin(
                trackerGroups,
                a => a.TrackerGroupDefinition.TrackerGroupId,
                TrackerGroup => TrackerGroup.Id,
                (a, TrackerGroups) => new
                {
                    WithDefinition = a,
                    TrackerGroups = TrackerGroups,
                }
            ).Select(
                a => new
                {
                    LocationDefinition = a.WithDefinition.LocationDefinition,
                    TrackerGroupDefinition = a.WithDefinition.TrackerGroupDefinition,
                    TrackerGroup = a.TrackerGroups.FirstOrDefault(),
                }
            ).SelectMany(
                a => EnumerateRetrievalDelegates(a.TrackerGroupDefinition, a.TrackerGroup, session.ActiveAcquisition),
                (a, RetrievalDelegate) => RetrievalDelegate
            );
        }

        /// <summary>
        /// Yields an enumeration of all retrieval delegates for getting the tracked object names for all trackers
        /// in the given tracker group, as specified by the given definition.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="group"> If null, retrieves for all priority levels of the definition. </param>
        /// <param name="acquisition"> Only applicable if group is given and is a cloud; if given, retrieves for only trackers present in the given acquisition. </param>
        /// <returns></returns>
        public static IEnumerable<Func<string>> EnumerateRetrievalDelegates(TrackerGroupDefinition definition = null, TrackerGroup group = null, Acquisition acquisition = null) {
			
			// With no group there is no tracker context. One delegate is yielded per stored
			// priority key, and the delegates return null, not a default, when a key is later
			// removed. A null definition here gives an empty sequence rather than an exception.
			if(group == null) {
				
				IEnumerable<int> priorities = definition?.TrackedObjectNames.Keys ?? Enumerable.Empty<int>();

				return priorities.Select(
					Priority => GetRetrievalDelegate(definition, Priority)
				);
			}

			else if (group.Type == TrackerGroupType.Cloud) {

                if (acquisition == null) {

                    IEnumerable<Func<string>> retrieval = TrackerGroup.GenerateCloudTrackersFor(group).Select(
                        (Tracker, Index) => new { Tracker = Tracker, Index = Index, }
                    ).Select(
                        Selected => new { Selected = Selected, Priority = Selected.Index + 1, }
                    ).Select(
                        a => GetRetrievalDelegateCloudTracker(a.Selected.Tracker, a.Priority, definition)
                    );

                    // The center delegate goes first, so the sequence runs in priority order: 0,
                    // 1, 2, and so on.
                    return retrieval.Prepend(
                        GetRetrievalDelegateCloudTrackerCenter(group, definition)
                    );
                }

                else {

                    IEnumerable<Tracker> trackers = acquisition.TrackerCollection ?? Enumerable.Empty<Tracker>();

                    // This is an inner join. Ids with no matching tracker in the acquisition
                    // produce no delegate, and a tracker listed twice produces two. The delegates
                    // follow ListOfTrackerID order, not TrackerCollection order.
                    return group.ListOfTrackerID.Join(
                        trackers,
                        TrackerId => TrackerId,
                        Tracker => Tracker.Id,
                        (TrackerId, Tracker) => GetRetrievalDelegateCloud(Tracker, group, definition)
                    );
                }
            }

            else {

                // A non-cloud group yields exactly one delegate whatever its tracker count,
                // because all its trackers share the group name.
                return GetRetrievalDelegateGroup(group, definition).Yield();
            }
        }

        /// <summary>
        /// Generates a lookup table in which the key is a tracker group of any type in the active acquisition of the current session,
        /// and the values are the retrieval delegates for the trackers of that group present in the active acquisition.
        /// Each resulting tracked object name will be effective-- that is, if a specific tracker within the collection has
        /// a different name than is inclosed in its tracker collection, that difference will be reflected in the lookup table.
        /// </summary>
        /// <returns></returns>
        public static ILookup<TrackerGroup, Func<string>> LookupRetrievalDelegatesByTrackerGroup() {

            // Unlike LookupRetrievalDelegatesByTracker, undefined groups are kept here and get
            // default-naming delegates.
            IEnumerable<TrackerGroup> trackerGroups = App.ActiveSession?.ActiveAcquisition?.TrackerGroupCollection ?? Enumerable.Empty<TrackerGroup>();
            IEnumerable<TrackerGroupDefinition> definitions = App.ActiveSession?.TGDefinitions ?? Enumerable.Empty<TrackerGroupDefinition>();
            IEnumerable<Tracker> trackers = App.ActiveSession?.ActiveAcquisition?.TrackerCollection ?? Enumerable.Empty<Tracker>();

            return (from TrackerGroup in trackerGroups
                    join TrackerGroupDefinition in definitions on
                    TrackerGroup.Id equals TrackerGroupDefinition.TrackerGroupId
                    into TrackerGroupDefinitions
                    select new
                    {
                        TrackerGroup = TrackerGroup,
                        TrackerGroupDefinition = TrackerGroupDefinitions.FirstOrDefault(),
                    } into Retried
                    from TrackerId in Retried.TrackerGroup.ListOfTrackerID
                    join Tracker in trackers on
                    TrackerId equals Tracker.Id
                    select new {
                        Tracker = Tracker,
                        TrackerGroup = Retried.TrackerGroup,
                        TrackerGroupDefinition = Retried.TrackerGroupDefinition,
                    } into Use
                    let RetrievalDelegate = GetRetrievalDelegate(Use.Tracker, Use.TrackerGroup, Use.TrackerGroupDefinition)
                    select new
                    {
                        TrackerGroup = Use.TrackerGroup,
                        RetrievalDelegate = RetrievalDelegate,
                    }
            ).ToLookup(
                selected => selected.TrackerGroup,
                selected => selected.RetrievalDelegate
            );
        }

        /// <summary>
        /// Generates a lookup table in which the key is a tracker within a defined tracker group in the active acquisition of the current session,
        /// and the values are the retrieval delegates for that tracker within each such tracker group.
        /// Each resulting tracked object name will be effective-- that is, if a specific tracker within the collection has
        /// a different name than is inclosed in its tracker collection, that difference will be reflected in the lookup table.
        /// </summary>
        /// <returns></returns>
        public static ILookup<Tracker, Func<string>> LookupRetrievalDelegatesByTracker() {

            IEnumerable<TrackerGroup> trackerGroups = App.ActiveSession?.ActiveAcquisition?.TrackerGroupCollection ?? Enumerable.Empty<TrackerGroup>();
            IEnumerable<TrackerGroupDefinition> definitions = App.ActiveSession?.TGDefinitions ?? Enumerable.Empty<TrackerGroupDefinition>();
            IEnumerable<Tracker> trackers = App.ActiveSession?.ActiveAcquisition?.TrackerCollection ?? Enumerable.Empty<Tracker>();

            return (from TrackerGroup in trackerGroups
                    join TrackerGroupDefinition in definitions on
                    TrackerGroup.Id equals TrackerGroupDefinition.TrackerGroupId
                    into TrackerGroupDefinitions
                    select new
                    {
                        TrackerGroup = TrackerGroup,
                        TrackerGroupDefinition = TrackerGroupDefinitions.FirstOrDefault(),
                    } into Retried
                    where Retried.TrackerGroupDefinition != null
                    from TrackerId in Retried.TrackerGroup.ListOfTrackerID
                    join Tracker in trackers on
                    TrackerId equals Tracker.Id
                    select new {
                        Tracker = Tracker,
                        TrackerGroup = Retried.TrackerGroup,
                        TrackerGroupDefinition = Retried.TrackerGroupDefinition,
                    } into Use
                    let RetrievalDelegate = GetRetrievalDelegate(Use.Tracker, Use.TrackerGroup, Use.TrackerGroupDefinition)
                    select new
                    {
                        Tracker = Use.Tracker,
                        RetrievalDelegate = RetrievalDelegate,
                    }
            ).ToLookup(
                selected => selected.Tracker,
                selected => selected.RetrievalDelegate
            );
        }

        /// <summary>
        /// Generates a lookup table in which the key is an ensemble of the active acquisition linked to the given camera pair,
        /// and the values are the retrieval delegates of the tracker linked to that ensemble.
        /// Each resulting tracked object name will be effective-- that is, if a specific tracker within the collection has
        /// a different name than is inclosed in its tracker collection, that difference will be reflected in the lookup table.
        /// </summary>
        /// <returns></returns>
        public static ILookup<Ensemble, Func<string>> LookupRetrievalDelegatesByEnsemble(CameraPair cameraPair) {

            if (cameraPair == null) throw new ArgumentNullException(nameof(cameraPair));

            IEnumerable<Ensemble> ensembles = App.ActiveSession?.ActiveAcquisition?.EnsembleCollection ?? Enumerable.Empty<Ensemble>();

            return (from Ensemble in ensembles
                    where Ensemble.LinkedCameraId == cameraPair.Id
                    join Selected in (from Grouping in LookupRetrievalDelegatesByTracker()
                                      select new
                                      {
                                          Grouping = Grouping,
                                          Tracker = Grouping.Key,
                                      } into Pair
                                      select new
                                      {
                                          Tracker = Pair.Tracker,
                                          RetrievalDelegates = Pair.Grouping.AsEnumerable(),
                                      } into a
                                      select new
                                      { Tracker = a.Tracker, RetrievalDelegates = a.RetrievalDelegates }) on
                    Ensemble.LinkedTrackerId equals Selected.Tracker.Id
                    select new
                    {
                        Ensemble = Ensemble,
                        Selected = Selected,
                    } into a
                    from RetrievalDelegate in a.Selected.RetrievalDelegates
                    select new
                    {
                        Ensemble = a.Ensemble,
                        RetrievalDelegate = RetrievalDelegate,
                    } into pair
                    select new
                    {
                        Ensemble = pair.Ensemble,
                        RetrievalDelegate = pair.RetrievalDelegate,
                    }
            ).ToLookup(
                pair => pair.Ensemble,
                pair => pair.RetrievalDelegate
            );
        }
        #endregion

        #region Assignment Logic
        /// <summary>
        /// The tuple of Item1 (a delegate that reads the name of the tracked object at priority 0 of the given cloud's center) and Item2 (a delegate that writes it).
        /// </summary>
        /// <param name="cloudGroup"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static (Func<string>, Action<string>) GetAssignmentDelegatesCloudTrackerCenter(TrackerGroup cloudGroup, TrackerGroupDefinition definition) {

            if (cloudGroup == null) throw new ArgumentNullException(nameof(cloudGroup));
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            // Both delegates capture the same definition instance. A write through Item2 is seen
            // by Item1 and by any other delegate built over that definition.
            return (
                // Item1 is the getter delegate.
                () => {

                    // The center always reads key 0. A missing key falls back to the group name on
                    // every call and never writes the default back.
                    if (!definition.TrackedObjectNames.TryGetValue(0, out string trackedObjectName)) {

                        trackedObjectName = GetDefaultCloudTrackerCenter(cloudGroup);
                    }

                    return trackedObjectName;
                },
                // Item2 is the setter delegate.
                (string unassigned) => {

                    // Passing null removes the center's override, so the getter returns to the
                    // group-name default.
                    if (unassigned == null) {

                        definition.TrackedObjectNames.Remove(0);
                    }

                    else {

                        definition.TrackedObjectNames[0] = unassigned;
                    }
                }
            );
        }

        /// <summary>
        /// The tuple of Item1 (a delegate that reads the name of the tracked object at the specified priority of the given cloud's tracker) and Item2 (a delegate that writes it).
        /// </summary>
        /// <param name="cloudTracker"></param>
        /// <param name="definition"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public static (Func<string>, Action<string>) GetAssignmentDelegatesCloudTracker(Tracker cloudTracker, TrackerGroupDefinition definition, int priority) {

            if (cloudTracker == null) throw new ArgumentNullException(nameof(cloudTracker));
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            return (
                // Item1 is the getter delegate.
                () => {

                    // The lookup happens each time the delegate is called, not when it is created.
                    // Later edits to the definition therefore show up in earlier-created getters.
                    if (!definition.TrackedObjectNames.TryGetValue(priority, out string trackedObjectName)) {

                        trackedObjectName = GetDefaultCloudTracker(cloudTracker);
                    }

                    return trackedObjectName;
                },
                // Item2 is the setter delegate.
                (string unassigned) => {

                    if (unassigned == null) {

                        // Removing the key restores the default, which is this tracker's own name.
                        definition.TrackedObjectNames.Remove(priority);
                    }

                    else {

                        definition.TrackedObjectNames[priority] = unassigned;
                    }
                }
            );
        }

        /// <summary>
        /// The tuple of Item1 (a delegate that reads the name of the tracked object at the specified priority of the given cloud's tracker) and Item2 (a delegate that writes it).
        /// </summary>
        /// <param name="tracker"></param>
        /// <param name="cloudGroup"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static (Func<string>, Action<string>) GetAssignmentDelegatesCloud (Tracker tracker, TrackerGroup cloudGroup, TrackerGroupDefinition definition) {

            if (tracker == null) throw new ArgumentNullException(nameof(tracker));
            if (cloudGroup == null) throw new ArgumentNullException(nameof(cloudGroup));
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            // Same position-to-priority rule as the retrieval path. The getter and setter for a
            // tracker touch the same dictionary key, so changing this mapping on one side only
            // would split reads from writes.
            int index = cloudGroup.ListOfTrackerID.IndexOf(tracker.Id);
            bool isCenter = index.Equals(0);

            // Special case of the tracked object name being associated with the center tracker of a cloud group.
            if (isCenter) {

                return GetAssignmentDelegatesCloudTrackerCenter(cloudGroup, definition);
            }

            // General case of being associated with any other cloud tracker.
            return GetAssignmentDelegatesCloudTracker(tracker, definition, index);
        }

        /// <summary>
        /// The tuple of Item1 (a delegate that reads the name of the tracked object at the highest priority of the given rigid body group) and Item2 (a delegate that writes it).
        /// </summary>
        /// <param name="group"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static (Func<string>, Action<string>) GetAssignmentDelegatesGroup(TrackerGroup group, TrackerGroupDefinition definition) {

            if (group == null) throw new ArgumentNullException(nameof(group));
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            return (
                // Item1 is the getter delegate.
                () => {

                    // Reads through TryGetPriority, which takes the first stored value rather than
                    // key 0.
                    if (!TryGetPriority(definition, out string trackedObjectName)) {

                        trackedObjectName = GetDefaultGroup(group);
                    }

                    return trackedObjectName;
                },
                // Item2 is the setter delegate.
                (string unassigned) => {

                    // Passing null clears every priority, not just key 0. The getter then falls
                    // back to the group name, because TryGetPriority finds nothing.
                    if (unassigned == null) {

                        definition.TrackedObjectNames.Clear();
                    }

                    else {

                        // Writes always go to key 0, while the getter reads whatever
                        // TryGetPriority returns first. If other keys exist, the value just
                        // written may not be the one read back.
                        definition.TrackedObjectNames[0] = unassigned;
                    }
                }
            );
        }

        /// <summary>
        /// The tuple of Item1 (a delegate that reads the name of the tracked object at the given priority of any tracker group, given the definition)
        /// and Item2 (a delegate that writes it).
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public static (Func<string>, Action<string>) GetAssignmentDelegates(TrackerGroupDefinition definition, int priority) {

            // Priority is used as a raw key with no range check.
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            return (
                // Item1 is the getter delegate.
                () => {

                    // The return value of TryGetValue is ignored on purpose. On a miss, the out
                    // value is already null, which is the result wanted.
                    definition.TrackedObjectNames.TryGetValue(priority, out string trackedObjectName);

                    return trackedObjectName;
                },
                // Item2 is the setter delegate.
                (string unassigned) => {

                    // Passing null removes this one priority. Removing an absent key does nothing,
                    // so clearing twice is harmless.
                    if (unassigned == null) {

                        definition.TrackedObjectNames.Remove(priority);
                    }

                    else {

                        definition.TrackedObjectNames[priority] = unassigned;
                    }
                }
            );
        }

        /// <summary>
        /// Gets a tuple that holds delegates that can be used to get and set the tracked object names for the given tracker and tracker group, as specified by the given tracker group definition.
        /// Item1 is the getter delegate, and Item2 is the setter delegate.
        /// The getter delegate retrieves the prioritized name for the tracker group, or the default name if none is assigned (and does not set a prioritized name in that case).
        /// The setter delegate sets the prioritized name for the tracker group, and removes the prioritized name if given null.
        /// </summary>
        /// <param name="tracker"></param>
        /// <param name="group"></param>
        /// <param name="definition"></param>
        /// <returns></returns>
        public static (Func<string>, Action<string>) GetAssignmentDelegates(Tracker tracker, TrackerGroup group, TrackerGroupDefinition definition) {

            if (tracker == null) throw new ArgumentNullException(nameof(tracker));
            if (group == null) throw new ArgumentNullException(nameof(group));
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            // A non-cloud group shares one name for all its trackers, so the tracker argument is
            // checked but otherwise unused on that path.
            if (group.Type == TrackerGroupType.Cloud) {

                return GetAssignmentDelegatesCloud(tracker, group, definition);
            }

            else return GetAssignmentDelegatesGroup(group, definition);
        }

        /// <summary>
        /// Yields an enumeration of all assignment delegate tuples for all trackers in all tracker groups in the current session.
        /// Returns an empty enumeration if there is no currently-active session.
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<(Func<string> GetName, Action<string> SetName)> EnumerateAssignmentDelegates() {
            Session session = App.ActiveSession;
            if (session == null) return Enumerable.Empty<(Func<string>, Action<string>)>();
            return EnumerateAssignmentDelegates(session);
        }

        /// <summary>
        /// Yield an enumeration of all assignment delegate tuples for all trackers in all tracker groups of the given session's location definitions, using its active acquisition.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static IEnumerable<(Func<string> GetName, Action<string> SetName)> EnumerateAssignmentDelegates(Session session) {

            if (session == null) throw new ArgumentNullException(nameof(session));

            // Same sourcing as the retrieval enumeration. The groups are application-wide, while
            // the definitions and acquisition come from the session.
            IEnumerable<TrackerGroup> trackerGroups = App.TrackerGroups ?? Enumerable.Empty<TrackerGroup>();
            // A group referenced from both an active and an inactive location definition is
            // enumerated once per referencing definition.
            IEnumerable<LocationDefinition> locationDefinitions = (session.LocDefinitions ?? Enumerable.Empty<LocationDefinition>()).Concat(session.InactiveLocDefinitions ?? Enumerable.Empty<LocationDefinition>()).Distinct();
            IEnumerable<TrackerGroupDefinition> definitions = session.TGDefinitions ?? Enumerable.Empty<TrackerGroupDefinition>();

            return (from LocationDefinition in locationDefinitions
                    from TrackerGroupId in LocationDefinition.TrackerGroupIds
                    join TrackerGroupDefinition in definitions
                    on TrackerGroupId equals TrackerGroupDefinition.TrackerGroupId
                    into TrackerGroupDefinitions
                    select new
                    {
                        LocationDefinition = LocationDefinition,
                        TrackerGroupDefinition = TrackerGroupDefinitions.FirstOrDefault(),
                    }).Where(
                a => a.TrackerGroupDefinition != null
            ).GroupJoin(
                trackerGroups,
                a => a.TrackerGroupDefinition.TrackerGroupId,
                TrackerGroup => TrackerGroup.Id,
                (a, TrackerGroups) => new
                {
                    WithDefinition = a,
                    TrackerGroups = TrackerGroups,
                }
            ).Select(
                a => new
                {
                    LocationDefinition = a.WithDefinition.LocationDefinition,
                    TrackerGroupDefinition = a.WithDefinition.TrackerGroupDefinition,
                    TrackerGroup = a.TrackerGroups.FirstOrDefault(),
                }
            ).SelectMany(
                a => EnumerateAssignmentDelegates(a.TrackerGroupDefinition, a.TrackerGroup, session.ActiveAcquisition),
                (a, AssignmentDelegates) => AssignmentDelegates
            );
        }

        /// <summary>
        /// Yield an enumeration of all assignment delegate tuples for all trackers in the given tracker group, as inclosed in the given definition.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="group"> If null, enumerates only the priority levels without the context of a specific tracker group. </param>
        /// <param name="acquisition"> Only applicable if group is given and is a cloud; if given, retrieves for only trackers present in the given acquisition. </param>
        /// <returns></returns>
        public static IEnumerable<(Func<string>, Action<string>)> EnumerateAssignmentDelegates(TrackerGroupDefinition definition, TrackerGroup group = null, Acquisition acquisition = null) {

            // Unlike the retrieval counterpart, a null definition is rejected here, because every
            // setter needs a dictionary to write into.
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            // Without a group, one tuple is produced per priority key stored at the time of
            // enumeration. Keys added afterwards are not covered until the sequence is enumerated
            // again.
            if(group == null) {
				
				// This is a lazy Select over the live Keys collection. Calling a setter from the
				// resulting tuples while enumerating it changes that collection during the
				// enumeration.
				return definition.TrackedObjectNames.Keys.Select(
					Priority => GetAssignmentDelegates(definition, Priority)
				);
			}

            else if (group.Type == TrackerGroupType.Cloud) {

                if (acquisition == null) {

                    IEnumerable<(Func<string>, Action<string>)> retrieval = TrackerGroup.GenerateCloudTrackersFor(group).Select(
                        (Tracker, Index) => new { Tracker = Tracker, Index = Index, }
                    ).Select(
                        Selected => new { Selected = Selected, Priority = Selected.Index + 1, }
                    ).Select(
                        a => GetAssignmentDelegatesCloudTracker(a.Selected.Tracker, definition, a.Priority)
                    );

                    return retrieval.Prepend(
                        GetAssignmentDelegatesCloudTrackerCenter(group, definition)
                    );
                }

                else {

                    IEnumerable<Tracker> trackers = acquisition.TrackerCollection ?? Enumerable.Empty<Tracker>();

                    // Inner join against the acquisition's trackers. Missing trackers are skipped,
                    // and duplicate ids yield duplicate tuples, each resolving priority by
                    // position.
                    return group.ListOfTrackerID.Join(
                        trackers,
                        TrackerId => TrackerId,
                        Tracker => Tracker.Id,
                        (TrackerId, Tracker) => GetAssignmentDelegatesCloud(Tracker, group, definition)
                    );
                }
            }

            else {

                // A single tuple for the whole group. Its setter writes key 0 for every tracker in
                // the group.
                return GetAssignmentDelegatesGroup(group, definition).Yield();
            }
        }

        /// <summary>
        /// Generates a lookup table in which the key is a defined tracker group of any type in the active acquisition of the current session,
        /// and the values are the assignment delegate tuples for the trackers of that group present in the active acquisition.
        /// Each resulting tuple of assignment delegates will be effective-- that is, if a specific tracker within the collection must override a particular
        /// tracked object name in its tracker group definition, it will do so through its respective assignment delegate tuple within the lookup table.
        /// </summary>
        /// <returns></returns>
        public static ILookup<TrackerGroup, (Func<string>, Action<string>)> LookupAssignmentDelegatesByTrackerGroup() {

            IEnumerable<TrackerGroup> trackerGroups = App.ActiveSession?.ActiveAcquisition?.TrackerGroupCollection ?? Enumerable.Empty<TrackerGroup>();
            IEnumerable<TrackerGroupDefinition> definitions = App.ActiveSession?.TGDefinitions ?? Enumerable.Empty<TrackerGroupDefinition>();
            IEnumerable<Tracker> trackers = App.ActiveSession?.ActiveAcquisition?.TrackerCollection ?? Enumerable.Empty<Tracker>();

            return (from TrackerGroup in trackerGroups
                    join TrackerGroupDefinition in definitions on
                    TrackerGroup.Id equals TrackerGroupDefinition.TrackerGroupId
                    into TrackerGroupDefinitions
                    select new
                    {
                        TrackerGroup = TrackerGroup,
                        TrackerGroupDefinition = TrackerGroupDefinitions.FirstOrDefault(),
                    } into Retried
                    where Retried.TrackerGroupDefinition != null
                    from TrackerId in Retried.TrackerGroup.ListOfTrackerID
                    join Tracker in trackers on
                    TrackerId equals Tracker.Id
                    select new {
                        Tracker = Tracker,
                        TrackerGroup = Retried.TrackerGroup,
                        TrackerGroupDefinition = Retried.TrackerGroupDefinition,
                    } into Use
                    let AssignmentDelegates = GetAssignmentDelegates(Use.Tracker, Use.TrackerGroup, Use.TrackerGroupDefinition)
                    select new
                    {
                        TrackerGroup = Use.TrackerGroup,
                        AssignmentDelegates = AssignmentDelegates,
                    }
            ).ToLookup(
                selected => selected.TrackerGroup,
                selected => selected.AssignmentDelegates
            );
        }

        /// <summary>
        /// Generates a lookup table in which the key is a tracker within a defined tracker group in the active acquisition of the current session,
        /// and the values are the assignment delegate tuples for that tracker within each such tracker group.
        /// Each resulting tuple of assignment delegates will be effective-- that is, if a specific tracker within the collection must override a particular
        /// tracked object name in its tracker group definition, it will do so through its respective assignment delegate tuple within the lookup table.
        /// </summary>
        /// <returns></returns>
        public static ILookup<Tracker, (Func<string>, Action<string>)> LookupAssignmentDelegatesByTracker() {

            IEnumerable<TrackerGroup> trackerGroups = App.ActiveSession?.ActiveAcquisition?.TrackerGroupCollection ?? Enumerable.Empty<TrackerGroup>();
            IEnumerable<TrackerGroupDefinition> definitions = App.ActiveSession?.TGDefinitions ?? Enumerable.Empty<TrackerGroupDefinition>();
            IEnumerable<Tracker> trackers = App.ActiveSession?.ActiveAcquisition?.TrackerCollection ?? Enumerable.Empty<Tracker>();

            return (from TrackerGroup in trackerGroups
                    join TrackerGroupDefinition in definitions on
                    TrackerGroup.Id equals TrackerGroupDefinition.TrackerGroupId
                    into TrackerGroupDefinitions
                    select new
                    {
                        TrackerGroup = TrackerGroup,
                        TrackerGroupDefinition = TrackerGroupDefinitions.FirstOrDefault(),
                    } into Retried
                    where Retried.TrackerGroupDefinition != null
                    from TrackerId in Retried.TrackerGroup.ListOfTrackerID
                    join Tracker in trackers on
                    TrackerId equals Tracker.Id
                    select new {
                        Tracker = Tracker,
                        TrackerGroup = Retried.TrackerGroup,
                        TrackerGroupDefinition = Retried.TrackerGroupDefinition,
                    } into Use
                    let AssignmentDelegates = GetAssignmentDelegates(Use.Tracker, Use.TrackerGroup, Use.TrackerGroupDefinition)
                    select new
                    {
                        Tracker = Use.Tracker,
                        AssignmentDelegates = AssignmentDelegates,
                    }
            ).ToLookup(
                selected => selected.Tracker,
                selected => selected.AssignmentDelegates
            );
        }

        /// <summary>
        /// Generates a lookup table in which the key is an ensemble of the active acquisition linked to the given camera pair,
        /// and the values are the assignment delegate tuples of the tracker linked to that ensemble.
        /// Each resulting tuple of assignment delegates will be effective-- that is, if a specific tracker within the collection must override a particular
        /// tracked object name in its tracker group definition, it will do so through its respective assignment delegate tuple within the lookup table.
        /// </summary>
        /// <returns></returns>
        public static ILookup<Ensemble, (Func<string>, Action<string>)> LookupAssignmentDelegatesByEnsemble(CameraPair cameraPair) {

            if (cameraPair == null) throw new ArgumentNullException(nameof(cameraPair));

            IEnumerable<Ensemble> ensembles = App.ActiveSession?.ActiveAcquisition?.EnsembleCollection ?? Enumerable.Empty<Ensemble>();

            return (from Ensemble in ensembles
                    where Ensemble.LinkedCameraId == cameraPair.Id
                    join Selected in (from Grouping in LookupAssignmentDelegatesByTracker()
                                      select new
                                      {
                                          Grouping = Grouping,
                                          Tracker = Grouping.Key,
                                      } into Pair
                                      select new
                                      {
                                          Tracker = Pair.Tracker,
                                          AssignmentDelegates = Pair.Grouping.AsEnumerable(),
                                      } into a
                                      select new
                                      { Tracker = a.Tracker, AssignmentDelegates = a.AssignmentDelegates }) on
                    Ensemble.LinkedTrackerId equals Selected.Tracker.Id
                    select new
                    {
                        Ensemble = Ensemble,
                        Selected = Selected,
                    } into a
                    from AssignmentDelegateTuple in a.Selected.AssignmentDelegates
                    select new
                    {
                        Ensemble = a.Ensemble,
                        AssignmentDelegates = AssignmentDelegateTuple,
                    } into pair
                    select new
                    {
                        Ensemble = pair.Ensemble,
                        AssignmentDelegates = pair.AssignmentDelegates,
                    }
            ).ToLookup(
                pair => pair.Ensemble,
                pair => pair.AssignmentDelegates
            );
        }
        #endregion

    }
}
