/*
 * Holds a verification's definition (name, serial number and nominal target positions) and its
 * computed results. It collects measured positions per target for CSV export and turns multi-cycle
 * tracker-group positions into precision and accuracy statistics. Adding a measurement clears
 * Results, so ComputeResults must run again before export, which reads the results timestamp.
 * ComputeResults merges cycles per tracker group and compares pairwise measured distances between
 * the first four groups against the matching nominal distances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PellaRen.Common.Utilities;
using SMR.CV;
using MathNet.Numerics.Statistics;
using MM = MathNet.Numerics.Statistics.Statistics;

namespace PellaRen.Common.Models
{
    [DataContract]
    public sealed class Verification
    {
        [DataMember]
        public VerificationDefinition? Definition { get; private set; }

        [DataMember]
        public VerificationResults? Results { get; private set; }

        /// <summary>
        /// These pass through to the definition and the results, and they are null while either is
        /// absent.
        /// </summary>
        public string Name => Definition?.Name;
        public List<Point3D> ListOfNominalPositions => Definition?.ListOfNominalPositions;
        public DateTime? DateVerified => Results?.DateTime;

        /// <summary>
        /// Measured positions per target, in the order they were added. This is not a data member,
        /// so it is left out of the serialized state.
        /// </summary>
        Dictionary<string, List<Point3D>> _measurements = new Dictionary<string, List<Point3D>>();

        public Verification()
        {
        }

        public Verification(VerificationDefinition definition)
        {
            Definition = definition;
        }

        public Verification(List<Point3D> listOfnominalPositions, String name = "N/A", String serialNumber = "N/A") : this(new VerificationDefinition(name, serialNumber, listOfnominalPositions)) { }

        public Verification(VerificationTool verifTool) : this(new VerificationDefinition(verifTool.Name, verifTool.SerialNumber, verifTool.ListOfNominalPositions)) { }

        /// <summary>
        /// Clears Results because an earlier computation no longer covers all measurements. The
        /// first measurement for a target creates its list, and later ones append to it.
        /// </summary>
        public void AddTargetMeasurement(string targetName, Point3D measuredPosition)
        {
            Results = null;

            if (!_measurements.ContainsKey(targetName))
            {
                _measurements[targetName] = new List<Point3D> { measuredPosition };
            }
            else
            {
                _measurements[targetName].Add(measuredPosition);
            }
        }

        /// <summary>
        /// Each cycle's TrackerTrackerPositions maps a tracker-group ID to its measured points. The
        /// points of one group from all cycles are joined, in key enumeration order, into one list
        /// per group.
        /// </summary>
        public void ComputeResults(Dictionary<int, TakeMeasurementResult> verificationMeasurments)
        {
            Dictionary<Guid, List<Point3D>> allCycleMeasurements = new Dictionary<Guid, List<Point3D>>();

            foreach (int cycleNummer in verificationMeasurments.Keys)
            {
                foreach (Guid tg in verificationMeasurments[cycleNummer].TrackerTrackerPositions.Keys)
                {

                    // The first cycle's list is copied, so later cycles leave the caller's list as it is.
                    if (!allCycleMeasurements.ContainsKey(tg))
                        allCycleMeasurements[tg] = new List<Point3D>(verificationMeasurments[cycleNummer].TrackerTrackerPositions[tg]);
                    else
                        allCycleMeasurements[tg].AddRange(verificationMeasurments[cycleNummer].TrackerTrackerPositions[tg]);
                }
            }
                Dictionary<Guid, double> tgDistances = new Dictionary<Guid, double>();
                List<double> truckDistToDouble = new List<double>();
                List<double> deltaTruckDistToNominal = new List<double>();

                // The reported average position is that of the first group only. An empty input
                // makes ElementAt(0) throw, and a first group with no points makes Average throw.
                double averageTruckX = allCycleMeasurements.ElementAt(0).Value.Average(x => x.X);
                double averageTruckY = allCycleMeasurements.ElementAt(0).Value.Average(x => x.Y);
                double averageTruckZ = allCycleMeasurements.ElementAt(0).Value.Average(x => x.Z);
                // Pairs are (0,1), (0,2), (0,3), (1,2), (1,3), (2,3): six pairs, which needs at
                // least four tracker groups and four nominal positions, in matching order.
                for (int i = 0; i < 3; i++)
                {
                    if(!tgDistances.ContainsKey(allCycleMeasurements.ElementAt(i).Key))
                    {
                        tgDistances.Add(allCycleMeasurements.ElementAt(i).Key, 0);
                    }
                    for (int j = i + 1; j < 4; j++)
                    {
                        List<double> truckDistTemp = new List<double>();
                        // Euclidean distance between nominal positions i and j: (0,0,0) and
                        // (3,4,0) give 5.
                        double nominalDist = Math.Sqrt(Math.Pow(Math.Abs(ListOfNominalPositions[i].X - ListOfNominalPositions[j].X), 2) +
                                Math.Pow(Math.Abs(ListOfNominalPositions[i].Y - ListOfNominalPositions[j].Y), 2) +
                                Math.Pow(Math.Abs(ListOfNominalPositions[i].Z - ListOfNominalPositions[j].Z), 2));
                        // Samples are paired by index, so the k-th point of group i is measured
                        // against the k-th point of group j. With 10 and 8 points, only 8
                        // distances are taken.
                        int repeat = Math.Min(allCycleMeasurements.ElementAt(i).Value.Count, allCycleMeasurements.ElementAt(j).Value.Count);
                        // A pair with no paired samples adds nothing to either list.
                        if (repeat == 0) continue;
                        for (int k = 0; k < repeat; k++)
                        {
                            truckDistTemp.Add(Math.Sqrt(Math.Pow(Math.Abs(allCycleMeasurements.ElementAt(i).Value[k].X - allCycleMeasurements.ElementAt(j).Value[k].X), 2) +
                                Math.Pow(Math.Abs(allCycleMeasurements.ElementAt(i).Value[k].Y - allCycleMeasurements.ElementAt(j).Value[k].Y), 2) +
                                Math.Pow(Math.Abs(allCycleMeasurements.ElementAt(i).Value[k].Z - allCycleMeasurements.ElementAt(j).Value[k].Z), 2)));
                        }
                        // The spread of this pair's measured distance across samples. Math.NET
                        // returns NaN for fewer than two values, and that NaN then carries into
                        // the aggregates below.
                        truckDistToDouble.Add(MM.StandardDeviation(truckDistTemp));
                        // The distance error for this pair: a mean measured distance of 500.3
                        // against a nominal 500 adds 0.3.
                        deltaTruckDistToNominal.Add(Math.Abs(MM.Mean(truckDistTemp)-nominalDist));
                    }
                }
                // Each figure below aggregates up to six pair values, either as a mean or as twice
                // the standard deviation.
                double accuracyUncertainty = MM.Mean(truckDistToDouble);
                double accuracy = 2 * MM.StandardDeviation(truckDistToDouble);

                double precisionUncertainty = MM.Mean(deltaTruckDistToNominal);
                double precision = 2 * MM.StandardDeviation(deltaTruckDistToNominal);

                // The local-time stamp becomes DateVerified and the suffix of the export file
                // name.
                Results = new VerificationResults(new Point3D(averageTruckX, averageTruckY, averageTruckZ), precision, precisionUncertainty, accuracy, accuracyUncertainty, DateTime.Now);

        }

        /// <summary>
        /// Writes the session name taken from the export file name, then one row per target whose
        /// nested table receives each measurement's X, Y and Z in columns A, B and C. Returns what
        /// WriteToFile reports.
        /// </summary>
        public bool ExportVerificationData(string exportPath)
        {
            CSVBuilder csv = new CSVBuilder();
            var name = System.IO.Path.GetFileNameWithoutExtension(exportPath);
            csv.AddRow("Session Name:," + name);
            csv.AddRow();
            var table = csv.Row.AddTable().Table;
            table.AddHeaderRow().HeaderRow
                .AddHeader("Cycles,,,Initial")
                .AddHeaderAuto("Cycle {0:00}", index => index-2) // to take into account the first initial measurements
                .Back()
                .AddHeaderRow().HeaderRow.AddHeader("Locations,Targets,Direction")
                .AddHeaderAuto("mm");
            table.AddRow("Location 001").Row.AddTable();
            CSVBuilder.CSVTable row;
            foreach (var item in _measurements)
            {
                row = table.Row.Table.AddRow(item.Key).Row.AddTable().Table;
                foreach(var pos in item.Value)
                {
                    row["A"].AddValue(pos.X);
                    row["B"].AddValue(pos.Y);
                    row["C"].AddValue(pos.Z);
                }
            }

            // The extension is replaced by an underscore, the result timestamp as yyMMddHHmmss,
            // and .csv. Results must be set, since reading Value of an empty Nullable throws.
            exportPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(exportPath), System.IO.Path.GetFileNameWithoutExtension(exportPath));
            exportPath = exportPath + "_" + $"{Results.Value.DateTime:yyMMddHHmmss}" + ".csv";

            return csv.WriteToFile(exportPath);
        }

        /// <summary>
        /// An immutable definition. The nominal list is stored by reference, so the caller and this
        /// struct share the same list.
        /// </summary>
        [DataContract]
        public readonly struct VerificationDefinition
        {
            [DataMember]
            public readonly string Name;

            [DataMember]
            public readonly string SerialNumber;

            [DataMember]
            public readonly List<Point3D> ListOfNominalPositions;

            public VerificationDefinition(string name, string serialNumber, List<Point3D> listOfNominalPositions)
            {
                Name = name;
                SerialNumber = serialNumber;
                ListOfNominalPositions = listOfNominalPositions;
            }
        }

        /// <summary>
        /// An immutable result record that is serialized together with the verification.
        /// </summary>
        [DataContract]
        public readonly struct VerificationResults
        {
            [DataMember]
            public readonly DateTime DateTime;

            [DataMember]
            public readonly double AccuracyUncertainty;

            [DataMember]
            public readonly double Accuracy;

            [DataMember]
            public readonly double PrecisionUncertainty;

            [DataMember]
            public readonly double Precision;

            [DataMember]
            public readonly Point3D AveragePosition;

            public VerificationResults(Point3D averagePosition,double accuracyUncertainty, double accuracy, double precisionUncertainty, double precision, DateTime dateTime)
            {
                DateTime = dateTime;
                PrecisionUncertainty = precisionUncertainty;
                Precision = precision;
                AccuracyUncertainty = accuracyUncertainty;
                Accuracy = accuracy;
                AveragePosition = averagePosition;
            }
        }
    }
}
