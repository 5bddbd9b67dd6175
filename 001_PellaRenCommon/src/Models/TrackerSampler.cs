/*
 * Collects repeated pose samples from a live acquisition and turns them into measurement results.
 * Sampler holds one Acquisition, and each Take method runs the same polling loop: wait for the
 * session's delegate tasks, restart a stopwatch when more unpredicted ensembles appear or a fresh
 * pose is accepted, and stop once enough samples exist or the timeout passes with no progress.
 * When requested, image saving is switched on in the Acquisition before the loop and switched off
 * after waiting for its remaining image count. TakeMeasurement averages one group's transform into
 * a single pose, while the other methods return per-id lists of positions and transforms in
 * TakeMeasurementResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using SMR.CV;
using PellaRen.Common.Extensions;
using PellaRen.Common.Models;
using PellaRen.Common;

namespace PellaRen.Common.Models
{
    /// <summary>
    /// Serialized through the data contract attributes; only the three DataMember properties take
    /// part.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "")]
    public class TrackerCoordinate
    {
        [System.Runtime.Serialization.DataMember]
        public Guid TrackerId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string TrackerName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public Point3D Coordinate { get; set; }

        /// <summary>
        /// Parameter order differs from property order: id, point, then name.
        /// </summary>
        public TrackerCoordinate(Guid trackerId, Point3D point, string name)
        {
            TrackerId = trackerId;
            Coordinate = point;
            TrackerName = name;
        }
    }
    /// <summary>
    /// Every Take method sets the image-saving fields of the shared Acquisition and resets
    /// SampleImages and SaveImagesDir on exit, so overlapping calls on one Acquisition would reset
    /// each other's image settings.
    /// </summary>
    public class Sampler
    {
        public Acquisition Acquisition { get; private set; }
        public bool SaveImages { get; set; }
        public string ImagesDir { get; set; }

        /// <summary>
        /// Leaves ImagesDir null, so if saveImages is true the Acquisition is given a null save
        /// directory.
        /// </summary>
        public Sampler(Acquisition acquisition, bool saveImages = false)
        {
            Acquisition = acquisition;
            SaveImages = saveImages;
        }

        /// <summary>
        /// Defaults saveImages to true, unlike the other constructor.
        /// </summary>
        public Sampler(Acquisition acquisition, string imgsDir, bool saveImages = true)
        {
            Acquisition = acquisition;
            ImagesDir = imgsDir;
            SaveImages = saveImages;
        }

        /// <summary>
        /// Gathers up to numberOfSamples translations for each tracker id in
        /// trackerGroup.ListOfTrackerID. Each time the group's final translation changes, it adds
        /// one point to every list that is not yet full. Passed is set to true whether or not the
        /// lists filled before the timeout, so only the list lengths show how complete the result
        /// is.
        /// </summary>
        public TakeMeasurementResult TakeNoiseMeasurement(TimeSpan timeout,  TrackerGroup trackerGroup, TrackerGroupDefinition tgDef, int numberOfSamples)
        {
            TakeMeasurementResult takeMeasurementResult = new TakeMeasurementResult();

            SMR.CV.Point3D currentaveragePoint = new SMR.CV.Point3D(0, 0, 0);

            // Seeding with the pose at call time means the first sample is taken only after the
            // group's translation has moved from where it was when the call began.
            currentaveragePoint = new SMR.CV.Point3D(trackerGroup.FinalTransformation.Translation.X, trackerGroup.FinalTransformation.Translation.Y, trackerGroup.FinalTransformation.Translation.Z);

							Stopwatch timer = new Stopwatch();
							timer.Start();
							// Keyed by tracker id; a duplicate id in ListOfTrackerID makes
							// Dictionary.Add throw ArgumentException.
							Dictionary<Guid, List<Point3D>> trackerTrackerPosition = new Dictionary<Guid, List<Point3D>>();

							foreach (Guid guid in trackerGroup.ListOfTrackerID)
							{
								trackerTrackerPosition.Add(guid, new List<Point3D>());
							}

							// Image saving is armed for numberOfSamples images before sampling
							// starts; that count is polled after the loop to know when saving has
							// finished.
							if (SaveImages)
							{
								Acquisition.SaveImagesDir = ImagesDir;
								Acquisition.SaveImagesCnt = numberOfSamples;
								Acquisition.SampleImages = true;
							}

								var lastEnsembleCollectionGuids = new List<Guid>();

                // refmeas is true when the first LocDefinition listing this group has a
                // ReferenceTrackerGroupID other than Guid.Empty; each pass then waits for
                // RefApplied.
                bool refmeas = false;
								var loc = App.ActiveSession.LocDefinitions.FirstOrDefault(x => x.TrackerGroupIds.Contains(trackerGroup.Id));
								if (loc != null)
									if (loc.ReferenceTrackerGroupID != Guid.Empty)
										refmeas = true;

                // The timeout limits time without progress, not total time, because the stopwatch
                // restarts on each accepted sample and whenever more ensembles are seen. For
                // example, with a 2 s timeout and a new pose every 1 s, sampling can run well past
                // 2 s.
                while (timer.Elapsed < timeout && trackerTrackerPosition.Any(x => x.Value.Count() < numberOfSamples))
								{
									// Blocks until pending delegate tasks finish, reached through
									// App.ActiveSession rather than through the Acquisition
									// property.
									App.ActiveSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();

									// While the reference is not yet applied, the pass is skipped
									// without restarting the timer, so the timeout still ends this
									// wait.
									if (refmeas && !trackerGroup.RefApplied)
									{
										continue;
									}
                    else
                    {
                        // The flag is cleared on every processed pass, even when refmeas is false,
                        // so with refmeas set each later sample needs RefApplied raised again.
                        trackerGroup.RefApplied = false;
                    }

									// The timer restarts when more ensembles without a predicted
									// cluster are found than the number stored last time. The
									// stored list counts only those ensembles as well.
									if (Acquisition.EnsembleCollection.Where(x => x.EnsembleFound && !x.ClusterA.ClusterPredicted && !x.ClusterB.ClusterPredicted).Count() > lastEnsembleCollectionGuids.Count())
									{
										// Storing the current matching set means the next restart
										// needs a count higher than this one; a drop in the count
										// does not restart the timer.
										lastEnsembleCollectionGuids = Acquisition.EnsembleCollection.Where(x => x.EnsembleFound && !x.ClusterA.ClusterPredicted && !x.ClusterB.ClusterPredicted).Select(x => x.LinkedTrackerId).ToList();
										timer.Restart();
									}

									// A sample is taken only when the group is found, its
									// translation is not NaN, and CoordsAreEqual reports that it
									// differs from the last accepted translation, so an unchanged
									// pose is not sampled twice.
									if (!ExtensionMethods.CoordsAreEqual(currentaveragePoint, trackerGroup.FinalTransformation.Translation) && trackerGroup.TrackerGroupFound && !ExtensionMethods.CoordIsNAN(trackerGroup.FinalTransformation.Translation))
									{
										currentaveragePoint = new SMR.CV.Point3D(trackerGroup.FinalTransformation.Translation.X, trackerGroup.FinalTransformation.Translation.Y, trackerGroup.FinalTransformation.Translation.Z);
										// Only lists still short of numberOfSamples receive a
										// point, so each list stops at exactly numberOfSamples. A
										// tracker missing from TrackerCollection is skipped, its
										// list falls behind, and the loop keeps running until the
										// timeout.
										foreach (var kvp in trackerTrackerPosition.Where(x => x.Value.Count() < numberOfSamples))
										{
												var tracker = Acquisition.TrackerCollection.FirstOrDefault(x => x.Id == kvp.Key);
												if (tracker == null)
													continue;

												// Stores each tracker's own CurrentTransformation
												// translation, not the group's translation.
												kvp.Value.Add(new Point3D(tracker.CurrentTransformation.Translation.X, tracker.CurrentTransformation.Translation.Y, tracker.CurrentTransformation.Translation.Z));
										}
									timer.Restart();
								}
							}

							// When SaveImages is set, the next line spins until SaveImagesCnt is
							// zero or below; that loop changes nothing itself, so it ends only
							// when the count is lowered elsewhere.
							timer.Stop();
							while (SaveImages && Acquisition.SaveImagesCnt > 0);

							// Turns sampling off and clears the directory even when SaveImages was
							// false.
							Acquisition.SampleImages = false;
							Acquisition.SaveImagesDir = null;

							takeMeasurementResult.TrackerTrackerPositions = trackerTrackerPosition;
							takeMeasurementResult.Passed = true;

							return takeMeasurementResult;
        }
				/// <summary>
				/// Runs the same loop as TakeNoiseMeasurement but also records each tracker's full
				/// CurrentTransformation. It always includes refTracker, adding its id when the
				/// group's list lacks it. Passed is always set to true.
				/// </summary>
				public TakeMeasurementResult TakeMasterTrackerRefMeasurement(TimeSpan timeout,  TrackerGroup trackerGroup, Tracker refTracker, TrackerGroupDefinition tgDef, int numberOfSamples = 50)
				{
					TakeMeasurementResult takeMeasurementResult = new TakeMeasurementResult();

					int counter = 0;

					SMR.CV.Point3D currentaveragePoint = new SMR.CV.Point3D(0, 0, 0);

					currentaveragePoint = new SMR.CV.Point3D(trackerGroup.FinalTransformation.Translation.X, trackerGroup.FinalTransformation.Translation.Y, trackerGroup.FinalTransformation.Translation.Z);

					Stopwatch timer = new Stopwatch();
					timer.Start();
					Dictionary<Guid, List<Point3D>> trackerTrackerPosition = new Dictionary<Guid, List<Point3D>>();
					Dictionary<Guid, List<Matrix4x4>> trackerTransformPosition = new Dictionary<Guid, List<Matrix4x4>>();

					foreach (Guid guid in trackerGroup.ListOfTrackerID)
					{
						trackerTrackerPosition.Add(guid, new List<Point3D>());
						trackerTransformPosition.Add(guid, new List<Matrix4x4>());
					}

					// The check prevents a duplicate-key exception when refTracker already belongs
					// to the group.
					if (!trackerTrackerPosition.ContainsKey(refTracker.Id))
					{
						trackerTrackerPosition.Add(refTracker.Id, new List<Point3D>());
						trackerTransformPosition.Add(refTracker.Id, new List<Matrix4x4>());
					}

					if (SaveImages)
					{
						Acquisition.SaveImagesDir = ImagesDir;
						Acquisition.SaveImagesCnt = numberOfSamples;
						Acquisition.SampleImages = true;
					}

					var lastEnsembleCollectionGuids = new List<Guid>();

					bool refmeas = false;
					var loc = App.ActiveSession.LocDefinitions.FirstOrDefault(x => x.TrackerGroupIds.Contains(trackerGroup.Id));
					if (loc != null)
						if (loc.ReferenceTrackerGroupID != Guid.Empty)
							refmeas = true;

					while (trackerTrackerPosition.Any(x => x.Value.Count() < numberOfSamples) && timer.Elapsed < timeout)
					{
						App.ActiveSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();

						if (refmeas && !trackerGroup.RefApplied)
						{
							continue;
						}
						else
						{
							trackerGroup.RefApplied = false;
						}

						if (Acquisition.EnsembleCollection.Where(x => x.EnsembleFound && !x.ClusterA.ClusterPredicted && !x.ClusterB.ClusterPredicted).Count() > lastEnsembleCollectionGuids.Count())
						{
							lastEnsembleCollectionGuids = Acquisition.EnsembleCollection.Where(x => x.EnsembleFound && !x.ClusterA.ClusterPredicted && !x.ClusterB.ClusterPredicted).Select(x => x.LinkedTrackerId).ToList();
							timer.Restart();
						}

						if (!ExtensionMethods.CoordsAreEqual(currentaveragePoint, trackerGroup.FinalTransformation.Translation) && trackerGroup.TrackerGroupFound && !ExtensionMethods.CoordIsNAN(trackerGroup.FinalTransformation.Translation))
						{
							currentaveragePoint = new SMR.CV.Point3D(trackerGroup.FinalTransformation.Translation.X, trackerGroup.FinalTransformation.Translation.Y, trackerGroup.FinalTransformation.Translation.Z);
							// Both dictionaries have the same keys and use the same tracker
							// lookup, so on each pass an id whose tracker is found gets a matrix
							// in one list and its translation in the other.
							foreach (var kvp in trackerTransformPosition.Where(x => x.Value.Count() < numberOfSamples))
							{
									var tracker = Acquisition.TrackerCollection.FirstOrDefault(x => x.Id == kvp.Key);
									if (tracker == null)
										continue;
									kvp.Value.Add(tracker.CurrentTransformation);
							}
							foreach (var kvp in trackerTrackerPosition.Where(x => x.Value.Count() < numberOfSamples))
							{
									var tracker = Acquisition.TrackerCollection.FirstOrDefault(x => x.Id == kvp.Key);
									if (tracker == null)
										continue;

									kvp.Value.Add(new Point3D(tracker.CurrentTransformation.Translation.X, tracker.CurrentTransformation.Translation.Y, tracker.CurrentTransformation.Translation.Z));
							}

							timer.Restart();
						}
					}

					timer.Stop();
					while (SaveImages && Acquisition.SaveImagesCnt > 0);

					Acquisition.SampleImages = false;
					Acquisition.SaveImagesDir = null;

					takeMeasurementResult.TrackerTransformPositions = trackerTransformPosition;
					takeMeasurementResult.TrackerTrackerPositions = trackerTrackerPosition;
					takeMeasurementResult.Passed = true;

					return takeMeasurementResult;
				}
        /// <summary>
        /// Samples several groups at once, keyed by each group's Id, with the first group in the
        /// list acting as the master whose pose change triggers a sample. Values are read from the
        /// group with the same Id in Acquisition.TrackerGroupCollection, not from the passed
        /// objects. Passed is true only when every list reached numberOfSamples, and TimedOut is
        /// its inverse.
        /// </summary>
        public TakeMeasurementResult TakeCalibVerificationMeasurement(TimeSpan timeout, List<TrackerGroup> trackerGroupCollection, int numberOfSamples)
        {
            TakeMeasurementResult takeMeasurementResult = new TakeMeasurementResult();
            int counter = 0;

            var master = trackerGroupCollection.FirstOrDefault();
            SMR.CV.Point3D currentaveragePoint = new SMR.CV.Point3D(0, 0, 0);
            // Seeded from the master's FinalTransformation, while the loop compares against its
            // CurrentTransformation.
            currentaveragePoint = new SMR.CV.Point3D(master.FinalTransformation.Translation.X, master.FinalTransformation.Translation.Y, master.FinalTransformation.Translation.Z);

            Stopwatch timer = new Stopwatch();
            timer.Start();

            Dictionary<Guid, List<Point3D>> trackerTrackerPositions = new Dictionary<Guid, List<Point3D>>();
            Dictionary<Guid, List<Matrix4x4>> trackerTransformPositions = new Dictionary<Guid, List<Matrix4x4>>();

            foreach (TrackerGroup trackerGroup in trackerGroupCollection)
            {
                Guid guid = trackerGroup.Id;
                trackerTrackerPositions.Add(guid, new List<Point3D>());
                trackerTransformPositions.Add(guid, new List<Matrix4x4>());
            }

            if (SaveImages)
            {
                Acquisition.SaveImagesDir = ImagesDir;
                Acquisition.SaveImagesCnt = numberOfSamples;
                Acquisition.SampleImages = true;
            }

            var lastEnsembleCollectionGuids = new List<Guid>();

            while (timer.Elapsed < timeout && trackerTrackerPositions.Any(x => x.Value.Count() < numberOfSamples))
            {
                App.ActiveSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();
		            if (Acquisition.EnsembleCollection.Where(x => x.EnsembleFound && !x.ClusterA.ClusterPredicted && !x.ClusterB.ClusterPredicted).Count() > lastEnsembleCollectionGuids.Count())
			          {
				          lastEnsembleCollectionGuids = Acquisition.EnsembleCollection.Where(x => x.EnsembleFound && !x.ClusterA.ClusterPredicted && !x.ClusterB.ClusterPredicted).Select(x => x.LinkedTrackerId).ToList();
				          timer.Restart();
			          }

                // Unlike the other methods, this test has no TrackerGroupFound check and uses the
                // master's CurrentTransformation.
                if (!ExtensionMethods.CoordsAreEqual(currentaveragePoint, master.CurrentTransformation.Translation) && !ExtensionMethods.CoordIsNAN(master.CurrentTransformation.Translation))
                {
                    currentaveragePoint = new SMR.CV.Point3D(master.CurrentTransformation.Translation.X, master.CurrentTransformation.Translation.Y, master.CurrentTransformation.Translation.Z);

                    foreach (var kvp in trackerTransformPositions.Where(x => x.Value.Count() < numberOfSamples))
                    {
                        var groupToPick = Acquisition.TrackerGroupCollection.FirstOrDefault(x => x.Id == kvp.Key);
                        if (groupToPick == null)
                            continue;

                        kvp.Value.Add(groupToPick.CurrentTransformation);
                    }

                    foreach (var kvp in trackerTrackerPositions.Where(x => x.Value.Count() < numberOfSamples))
                    {
                        var groupToPick = Acquisition.TrackerGroupCollection.FirstOrDefault(x => x.Id == kvp.Key);
                        if (groupToPick == null)
                            continue;

                        kvp.Value.Add(new Point3D(groupToPick.CurrentTransformation.Translation.X, groupToPick.CurrentTransformation.Translation.Y, groupToPick.CurrentTransformation.Translation.Z));
                    }
                    timer.Restart();
                }
            }
            timer.Stop();
            while (SaveImages && Acquisition.SaveImagesCnt > 0);

            Acquisition.SampleImages = false;
            Acquisition.SaveImagesDir = null;

          // With an empty group list the dictionary is empty, the loop never runs, and All returns
          // true, so the result passes with no data.
          var passed = trackerTrackerPositions.All(x => x.Value.Count >= numberOfSamples);

            takeMeasurementResult.TrackerTransformPositions = trackerTransformPositions;
            takeMeasurementResult.TrackerTrackerPositions = trackerTrackerPositions;
            takeMeasurementResult.Passed = passed;
            takeMeasurementResult.TimedOut = !passed;

            return takeMeasurementResult;
        }
        /// <summary>
        /// Averages the group's FinalTransformation over numberOfSamples accepted frames into one
        /// transform, a position, an Euler orientation and a mean TransformationError. Unlike the
        /// sampling methods above, it has no RefApplied gate and keeps only running sums, not
        /// per-sample lists.
        /// </summary>
        public TakeMeasurementResult TakeMeasurement(TimeSpan timeout, TrackerGroup trackerGroup, TrackerGroupDefinition tgDefinition, int numberOfSamples = 50)
        {
            TakeMeasurementResult takeMeasurementResult = new TakeMeasurementResult();
            List<Point3D> trackerPositions = new List<Point3D>();
            int counter = 0;

            Point3D NewAveragePoint = new Point3D(0, 0, 0);
            // Running sums of the twelve rotation and translation entries; the fourth column is
            // not summed because the average rebuilds it as 0, 0, 0, 1.
            float iM11 = 0, iM12 = 0, iM13 = 0, iM21 = 0, iM22 = 0, iM23 = 0, iM31 = 0, iM32 = 0, iM33 = 0, iM41 = 0, iM42 = 0, iM43 = 0;
            double averageTrackerError = 0;
            averageTrackerError = 0;

            SMR.CV.Point3D currentaveragePoint = new SMR.CV.Point3D(0, 0, 0);

            currentaveragePoint = new SMR.CV.Point3D(trackerGroup.FinalTransformation.Translation.X, trackerGroup.FinalTransformation.Translation.Y, trackerGroup.FinalTransformation.Translation.Z); ;

            Stopwatch timer = new Stopwatch();
            timer.Start();

            if (SaveImages)
            {
                Acquisition.SaveImagesDir = ImagesDir;
                Acquisition.SaveImagesCnt = numberOfSamples;
                Acquisition.SampleImages = true;
            }

            var lastEnsembleCollectionGuids = new List<Guid>();

            while (timer.Elapsed < timeout && counter < numberOfSamples)
            {
                App.ActiveSession.ActiveAcquisition.WaitUntilDelegateTasksCompletes();
			          if (Acquisition.EnsembleCollection.Where(x => x.EnsembleFound && !x.ClusterA.ClusterPredicted && !x.ClusterB.ClusterPredicted).Count() > lastEnsembleCollectionGuids.Count())
			          {
				          lastEnsembleCollectionGuids = Acquisition.EnsembleCollection.Where(x => x.EnsembleFound && !x.ClusterA.ClusterPredicted && !x.ClusterB.ClusterPredicted).Select(x => x.LinkedTrackerId).ToList();
				          timer.Restart();
			          }

                if (trackerGroup.TrackerGroupFound && ! ExtensionMethods.CoordsAreEqual(currentaveragePoint, trackerGroup.FinalTransformation.Translation) && !ExtensionMethods.CoordIsNAN(trackerGroup.FinalTransformation.Translation))
                {
                    currentaveragePoint = new SMR.CV.Point3D(trackerGroup.FinalTransformation.Translation.X, trackerGroup.FinalTransformation.Translation.Y, trackerGroup.FinalTransformation.Translation.Z);

                    iM11 += trackerGroup.FinalTransformation.M11;
                    iM12 += trackerGroup.FinalTransformation.M12;
                    iM13 += trackerGroup.FinalTransformation.M13;
                    iM21 += trackerGroup.FinalTransformation.M21;
                    iM22 += trackerGroup.FinalTransformation.M22;
                    iM23 += trackerGroup.FinalTransformation.M23;
                    iM31 += trackerGroup.FinalTransformation.M31;
                    iM32 += trackerGroup.FinalTransformation.M32;
                    iM33 += trackerGroup.FinalTransformation.M33;
                    iM41 += trackerGroup.FinalTransformation.M41;
                    iM42 += trackerGroup.FinalTransformation.M42;
                    iM43 += trackerGroup.FinalTransformation.M43;

                    // TransformationError is summed alongside the matrix so that both averages
                    // divide by the same counter.
                    averageTrackerError += trackerGroup.TransformationError;
                    counter += 1;
                    timer.Restart();
                }
            }
            timer.Stop();

            while (SaveImages && Acquisition.SaveImagesCnt > 0);

            Acquisition.SampleImages = false;
            Acquisition.SaveImagesDir = null;

            // The loop ends either when counter reaches numberOfSamples or at the timeout. Because
            // the timer restarts after each accepted sample, Elapsed is small on success; if both
            // conditions hold, the counter check below runs afterwards and overrides this with a
            // pass.
            if (timer.Elapsed >= timeout)
            {
                takeMeasurementResult.Passed = false;
                takeMeasurementResult.TimedOut = true;
            }

            // Takes the element-wise mean: for three samples with M41 values of 10, 11 and 12, the
            // sum 33 divided by a counter of 3 gives 11. With numberOfSamples of zero or less the
            // loop never runs, counter is 0, and these divisions yield NaN instead of throwing.
            if (counter >= numberOfSamples)
            {
                takeMeasurementResult.AverageTransform = new Matrix4x4(iM11 / counter, iM12 / counter, iM13 / counter, 0,
                                                                       iM21 / counter, iM22 / counter, iM23 / counter, 0,
                                                                       iM31 / counter, iM32 / counter, iM33 / counter, 0,
                                                                       iM41 / counter, iM42 / counter, iM43 / counter, 1
                                                                      );
                takeMeasurementResult.AveragePosition = new SMR.CV.Point3D(takeMeasurementResult.AverageTransform.Translation.X,
                    takeMeasurementResult.AverageTransform.Translation.Y,
                    takeMeasurementResult.AverageTransform.Translation.Z);

                // Euler angles come from the averaged matrix in tgDefinition's angle convention;
                // AveragePosition above is that matrix's translation, M41 to M43.
                takeMeasurementResult.AverageOrientation = new Orientation(takeMeasurementResult.AverageTransform.GetEulerAngles(tgDefinition.AngleConvention));
                takeMeasurementResult.AverageError = averageTrackerError / counter;
                takeMeasurementResult.Passed = true;
                takeMeasurementResult.TimedOut = false;
            }

            return takeMeasurementResult;
        }
    }

    /// <summary>
    /// Shared result type: TakeMeasurement fills the average fields, while the other Sampler
    /// methods fill the per-id dictionaries and the Passed and TimedOut flags.
    /// </summary>
    public class TakeMeasurementResult
    {
        public SMR.CV.Point3D AveragePosition { get; set; }
        public List<SMR.CV.Point3D> TrackerPosition { get; set; }
        public List<Matrix4x4> TrackerTransforms { get; set; }
        public Orientation AverageOrientation { get; set; }
        public double AverageError { get; set; }
        public Matrix4x4 AverageTransform { get; set; }
        public Dictionary<Guid, List<Point3D>> TrackerTrackerPositions { get; set; }
        public Dictionary<Guid, List<Matrix4x4>> TrackerTransformPositions { get; set; }

        public bool Passed { get; set; }
        public bool TimedOut { get; set; }

        /// <summary>
        /// new Matrix4x4() is the all-zero matrix, not Identity, so a timed-out TakeMeasurement
        /// returns zeros; the lists and dictionaries stay null until a Take method sets them.
        /// </summary>
        public TakeMeasurementResult()
        {
            AveragePosition = new SMR.CV.Point3D();
            AverageOrientation = new Orientation();
            AverageTransform = new Matrix4x4();
            AverageError = 0;
            Passed = false;
            TimedOut = false;
        }

    }
}
