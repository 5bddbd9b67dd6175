/*
 * Sphere is a serializable, bindable record of a fitted sphere: its origin, uncertainty, per-axis
 * range, and the camera pair and date it belongs to. Most properties are set through SetValue from
 * BindableBase. IsMeasured is a plain auto-property that the argument constructors set from the
 * uncertainty. When read back through DataContract serialization, the constructors do not run, so
 * IsMeasured comes from the stored value.
 */
using EZMetrology.MVVM;
using SMR.CV;
using System;
using System.Runtime.Serialization;

namespace PellaRen.Common.Models
{
	[DataContract]
	public class Sphere : BindableBase
	{
		private SMR.CV.Point3D origin;
		private double uncertainty;
		private SMR.CV.Point3D range;
		private Guid _cameraPairId;
		private DateTime _date;

		[DataMember]
		public SMR.CV.Point3D Origin
		{
			get { return this.origin; }
			set { SetValue(ref origin, value); }
		}

		[DataMember]
		public double Uncertainty
		{
			get { return this.uncertainty; }
			set
			{
				SetValue(ref uncertainty, value);
			}
		}

		[DataMember]
		public SMR.CV.Point3D Range
		{
			get { return this.range; }
			set { SetValue(ref range, value); }
		}

		[DataMember]
		public bool IsMeasured { get; set; }

		[DataMember]
		public Guid CameraPairId
		{
			get { return _cameraPairId; }
			set { SetValue(ref _cameraPairId, value); }
		}

		[DataMember]
		public DateTime Date
		{
			get { return _date; }
			set { SetValue(ref _date, value); }
		}

		/// <summary>
		/// Starts as an unmeasured sphere: default points and zero uncertainty.
		/// </summary>
		public Sphere()
		{
			this.Origin = new SMR.CV.Point3D();
			this.Uncertainty = 0.0;
			this.Range = new SMR.CV.Point3D();
			IsMeasured = false;
		}

		public Sphere(SMR.CV.Point3D origin, double uncertainty, SMR.CV.Point3D range)
		{
			this.Origin = origin;
			this.Uncertainty = uncertainty;
			this.Range = range;
			// A sphere counts as measured when its uncertainty is non-zero. An exact 0.0, which
			// the fitting code returns for a failed or too-small fit, leaves it unmeasured.
			if (this.Uncertainty != 0)
			{
				IsMeasured = true;
			}
			else
			{
				IsMeasured = false;
			}
		}

		public Sphere(SMR.CV.Point3D origin, double uncertainty, SMR.CV.Point3D range, Guid cameraPairId, DateTime date)
		{
			this.Origin = origin;
			this.Uncertainty = uncertainty;
			this.Range = range;
			if (this.Uncertainty != 0)
			{
				IsMeasured = true;
			}
			else
			{
				IsMeasured = false;
			}
			this.CameraPairId = cameraPairId;
			this.Date = date;
		}
	}
}
