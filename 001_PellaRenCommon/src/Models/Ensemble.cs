/*
 * Links one tracker to one camera pair and turns a pair of images into a tracker pose.
 * FindImagePoints starts one search task per camera on the live frame buffers. After those tasks
 * finish, CalculateEnsemble shifts the found points by each camera's ROI origin and triangulates
 * them with the pair's calibration. It then maps them through the global reference transform and
 * fits them to the tracker definition. EnsembleFound, CurrentPosition and
 * CurrentTransformationError are always set together: either the fit result, or not found with an
 * empty matrix and zero error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Threading.Tasks;
using PellaRen.Common.ViewModels;
using SMR.CV;
using PellaRen.Common.Extensions;
using PellaRen.Common.Models.Utilites;

namespace PellaRen.Common.Models
{
    public class Ensemble
    {
        private bool trackerFound;
        private bool ensembleSorted;

        public Guid LinkedCameraId { get; set; }

        public Guid LinkedTrackerId { get; set; }

        public LocationEnum EnsembleLocation { get; set; }

        public ICameraSettings CameraA { get; set; }

        public ICameraSettings CameraB { get; set; }

        public Cluster ClusterA { get; set; }

        public Cluster ClusterB { get; set; }

        public Cluster PreviousKnownClusterA { get; set; }

        public Cluster PreviousKnownClusterB { get; set; }

        public bool PreviouslyFound { get; set; }

        public bool PreviouslySorted { get; set; }

        public double Weight { get; set; }

        public Guid ID { get; set; }

        public Matrix4x4 CurrentPosition { get; private set; }

        public double CurrentTransformationError { get; private set; }

        public bool EnsembleFound
        {
            get
            {
                return trackerFound;
            }
            set
            {
                trackerFound = value;
            }
        }

        public bool EnsembleLost { get; set; }

        public bool EnsembleSorted
        {
            get
            {
                return ensembleSorted;
            }

            set
            {
                ensembleSorted = value;
            }
        }

        public PointCollection Recon { get; set; }

        public bool IsCloudSorted { get; set; }

        public double? MatchQuality { get; set; }

        /// <summary>
        /// The clusters' default settings are discarded and replaced with fresh settings filled
        /// from the tracker. The hardware ROI offset is first copied to both clusters, then
        /// replaced by each camera's own ROIOffset.
        /// </summary>
        public Ensemble(Tracker tracker, CameraPair cp, ICameraSettings camA, ICameraSettings camB)
        {
            ID = Guid.NewGuid();
            LinkedCameraId = cp.Id;
            LinkedTrackerId = tracker.Id;
            CameraA = camA;
            CameraB = camB;
            ClusterA = new Cluster();         
            ClusterB = new Cluster();
            ClusterA.SearchRegion = camA.MaxImageSize;
            ClusterB.SearchRegion = camB.MaxImageSize;
            ClusterA.ProcessorSettings = new ImageProcessorSettings();
            ClusterB.ProcessorSettings = new ImageProcessorSettings();
            ClusterB.ProcessorSettings.ROIOffset = ClusterA.ProcessorSettings.ROIOffset = App.HardwareInterface.GetROIOffset();
            ClusterB.ProcessorSettings.DotDiameter = ClusterA.ProcessorSettings.DotDiameter = tracker.DotDiameter;
            ClusterB.ProcessorSettings.NominalDotDistance = ClusterA.ProcessorSettings.NominalDotDistance = tracker.NominalStep;
            ClusterB.ProcessorSettings.NominalSize = ClusterA.ProcessorSettings.NominalSize = new Size(tracker.NominalWidth, tracker.NominalHeight);
            ClusterB.ProcessorSettings.NominalRatio = ClusterA.ProcessorSettings.NominalRatio = tracker.NominalRatio;
            ClusterB.ProcessorSettings.NominalContour = ClusterA.ProcessorSettings.NominalContour = tracker.NominalContour;
            ClusterB.ProcessorSettings.Targets = ClusterA.ProcessorSettings.Targets = tracker.Targets;
            ClusterB.ProcessorSettings.Uses1Nominal = ClusterA.ProcessorSettings.Uses1Nominal = tracker.Uses1Nom;
            // The processors see only the ROI, with its origin at zero, so found points are
            // ROI-relative; CalculateEnsemble adds Roi.X and Roi.Y back.
            ClusterA.ProcessorSettings.ImageSize = new Rectangle(0, 0, camA.Roi.Width, camA.Roi.Height);
            ClusterA.ProcessorSettings.ROIOffset = camA.ROIOffset;
            ClusterB.ProcessorSettings.ImageSize = new Rectangle(0, 0, camB.Roi.Width, camB.Roi.Height);
            ClusterB.ProcessorSettings.ROIOffset = camB.ROIOffset;            
        }

        /// <summary> Calculates the 3d location, rotation, and error of an ensemble given the positions of each target in two images </summary> 
        public bool CalculateEnsemble(CameraPair LinkedCamera, Tracker LinkedTracker, Point2D offsetA, Point2D offsetB)
        {
            if (LinkedCamera.Calibration != null && LinkedCamera.Calibration.CameraMatrixA.Data[2][2] != 0)
            {
                return CalculateEnsemble(null, null, LinkedCamera, LinkedTracker, offsetA, offsetB);
            }

            return false;
        }

        /// <summary> 
        /// Calculates the 3d location, rotation, and error of an ensemble given the positions of each target in two images
        /// </summary>        
        public bool CalculateEnsemble(PointCollection reference, PointCollection current, CameraPair LinkedCamera, Tracker LinkedTracker, Point2D offsetA, Point2D offsetB)
        {
            List<Point2D> tempA = new List<Point2D>(), tempB = new List<Point2D>();
           
            // Reset first, so a failed triangulation leaves an empty collection, which leads to
            // the not-found branch below.
            Recon = new PointCollection();
            try
            {
                // While importing, the two cameras' points are offset independently. In the live
                // branch they are paired by index using camera A's count, so if B has fewer points
                // the indexer throws, the catch logs, Recon stays empty and the ensemble is
                // reported not found.
                if (MainViewModel.Current.AppManager.AppIsImporting)
                {
                    if (LinkedTracker.Uses1Nom)
                    {
                        // One averaged point per camera. For example, an average of (10, 20) in an
                        // ROI at (100, 50) becomes (110, 70).
                        tempA.Add(new Point2D(ClusterA.SymAverageTargetLocation.X + CameraA.Roi.X, ClusterA.SymAverageTargetLocation.Y + CameraA.Roi.Y));
                        tempB.Add(new Point2D(ClusterB.SymAverageTargetLocation.X + CameraB.Roi.X, ClusterB.SymAverageTargetLocation.Y + CameraB.Roi.Y));
                    }
                    else
                    {
                        foreach (Point2D pt in ClusterA.TargetLocations)
                        {
                            tempA.Add(new Point2D(pt.X + CameraA.Roi.X, pt.Y + CameraA.Roi.Y));
                        }
                        foreach (Point2D pt in ClusterB.TargetLocations)
                        {
                            tempB.Add(new Point2D(pt.X + CameraB.Roi.X, pt.Y + CameraB.Roi.Y));
                        }
                    }

                    Recon = LinkedCamera.Calibration.Triangulate(tempA, tempB);
                }
                else
                {
                    // Use_1Nom optimization
                    if (LinkedTracker.Uses1Nom)
                    {
                        tempA.Add(new Point2D(ClusterA.SymAverageTargetLocation.X + CameraA.Roi.X, ClusterA.SymAverageTargetLocation.Y + CameraA.Roi.Y));
                        tempB.Add(new Point2D(ClusterB.SymAverageTargetLocation.X + CameraB.Roi.X, ClusterB.SymAverageTargetLocation.Y + CameraB.Roi.Y));
                    }
                    else
                    {
                        for (int i = 0; i < ClusterA.TargetLocations.Count; i++)
                        {
                            tempA.Add(new Point2D(ClusterA.TargetLocations[i].X + CameraA.Roi.X, ClusterA.TargetLocations[i].Y + CameraA.Roi.Y));
                            tempB.Add(new Point2D(ClusterB.TargetLocations[i].X + CameraB.Roi.X, ClusterB.TargetLocations[i].Y + CameraB.Roi.Y));
                        }
                    }

                    Recon = LinkedCamera.Calibration.Triangulate(tempA, tempB);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Cannot triangulate ensemble. Framerate will be lower than usual!");
            }

            if (Recon.Count > 0)
            {
                EnsembleFound = true;

                Matrix4x4 _currentPosition = new Matrix4x4();
                double _currentTransformationError = 0;
                // Triangulated points are mapped into the pair's global frame before being fitted
                // to the tracker definition.
                var cloudReconstruct = LinkedCamera.GlobalReferenceTransform.TransformPoints(Recon);

                Recon = cloudReconstruct;

                try
                {
                    // Fits the measured points to the tracker definition, producing the pose and a
                    // fit error.
                    _currentPosition = _currentPosition.FindTransformation(Recon, new PointCollection(LinkedTracker.Definition), out _currentTransformationError);

                    CurrentPosition = _currentPosition;
                    
                    // A single-point fit has zero error, so it is raised to .01 to keep it apart
                    // from the 0 that the failure branches write.
                    if (LinkedTracker.Uses1Nom && _currentTransformationError == 0)
                        _currentTransformationError = .01;


                    CurrentTransformationError = _currentTransformationError;
                }
                catch (Exception)
                {
                    Console.Write("Cannot not find transformation of ensemble. Framerate will be lower than usual!");
                    EnsembleFound = false;
                    CurrentPosition = new Matrix4x4();
                    CurrentTransformationError = 0;
                }
            }
            else
            {
                EnsembleFound = false;
                CurrentPosition = new Matrix4x4();
                CurrentTransformationError = 0;
            }

            return EnsembleFound;
        }
        
        /// <summary>
        /// Locates target in images.
        /// </summary>
        public List<Task> FindImagePoints()
        {
            var taskList = new List<Task>();
            var camAFrameBuffer = IntPtr.Zero;
            var camBFrameBuffer = IntPtr.Zero;
            if (!MainViewModel.Current.AppManager.AppIsImporting)
            {
                camAFrameBuffer = ImageUtiliies.GetCameraBufferPtr(CameraA, App.HardwareInterface);
                camBFrameBuffer = ImageUtiliies.GetCameraBufferPtr(CameraB, App.HardwareInterface);
            }
            else
            {
                System.Diagnostics.Debugger.Break();
                throw new Exception();
            }

            var taskA = new Task(()=> ClusterA.FindImagePoints(camAFrameBuffer, CameraA.ROIOffset,  MainViewModel.Current.AppManager.AppIsImporting));
            var taskB = new Task(()=> ClusterB.FindImagePoints(camBFrameBuffer, CameraB.ROIOffset,  MainViewModel.Current.AppManager.AppIsImporting));

            taskA.Start();
            taskB.Start();

            taskList.Add(taskA);
            taskList.Add(taskB);

            return taskList;

        }


    }
}
