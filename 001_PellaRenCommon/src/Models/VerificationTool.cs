/*
 * VerificationTool describes a tool with trackers and tracker groups. It picks one group as Target
 * and one as Reference. Those two are serialized only as group ids, and on load each id is looked
 * up among TrackerGroups.
 */
using SMR.CV;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PellaRen.Common.Models
{
	[DataContract(Namespace = "")]
	public sealed class VerificationTool
	{
		[DataMember]
		public string Name { get; private set; }

		[DataMember]
		public string SerialNumber { get; private set; }

		[DataMember]
		public Tracker CalibrationTracker { get; set; }

		[DataMember]
		public IEnumerable<Tracker> Trackers { get; private set; }

		/// <summary>
		/// Explicit Order values make TrackerGroups read before TargetId (1) and ReferenceId (2).
		/// Those setters search TrackerGroups, so the order matters.
		/// </summary>
		[DataMember(Order = 0)]
		public IEnumerable<TrackerGroup> TrackerGroups { get; private set; }

		public TrackerGroup Target { get; private set; }

		public TrackerGroup Reference { get; private set; }
		[DataMember(Order = 1)]
		private Guid TargetId
		{
			get => Target?.Id ?? Guid.Empty;
			// Resolves by id; an id that matches no group, including Guid.Empty, leaves Target
			// null.
			set => Target = TrackerGroups.FirstOrDefault(tg => tg.Id == value);
		}

		[DataMember(Order = 2)]
		private Guid ReferenceId
		{
			// The getter writes Guid.Empty when no Reference is selected.
			get => Reference?.Id ?? Guid.Empty;
			set => Reference = TrackerGroups.FirstOrDefault(tg => tg.Id == value);
		}
		[DataMember]
		public List<Point3D> ListOfNominalPositions { get; private set; }

		public VerificationTool()
		{
			Name = null;
			SerialNumber = null;
			CalibrationTracker = null;
			Trackers = new List<Tracker>();
			TrackerGroups = new List<TrackerGroup>();
			Target = null;
			// Setting the ids to Guid.Empty searches the empty group list, which leaves Target and
			// Reference null.
			TargetId = Guid.Empty;
			ReferenceId = Guid.Empty;
			ListOfNominalPositions = new List<Point3D>();
			// The nominal position list starts with one point at the origin.
			ListOfNominalPositions.Add(new Point3D(0, 0, 0));
		}
	}
}
