/*
 * Presents a Sphere model and its camera pair for binding. The date, origin, uncertainty, range
 * and measured getters read straight from Sphere, while the setters go through SetValue on fields
 * of this view model. The constructor stores the model and wraps the CameraPair model in a new
 * CameraPairViewModel.
 */
using EZMetrology.MVVM;
using PellaRen.Common.Models;
using SMR.CV;
using Point3D = SMR.CV.Point3D;
using System;

namespace PellaRen.Common.ViewModels
{
	public class SphereViewModel : BindableBase
	{
		#region Members
		private CameraPairViewModel _cameraPair;
		private DateTime _date;
		private Point3D _origin;
		private double _uncertainty;
		private Point3D range;

		public Sphere Sphere { get; set; }

		public CameraPairViewModel CameraPair
		{
			get => _cameraPair;
			set => SetValue(ref _cameraPair, value);
		}

		public DateTime Date
		{
			get => Sphere.Date;
			set => SetValue(ref _date, value);
		}

		public Point3D Origin
		{
			get => Sphere.Origin;
			set => SetValue(ref _origin, value);
		}

		public double Uncertainty
		{
			get => Sphere.Uncertainty;
			set => SetValue(ref _uncertainty, value);
		}

		public Point3D Range
		{
			get => Sphere.Range;
			set => SetValue(ref range, value);
		}

		public bool IsMeasured => Sphere.IsMeasured;
	    #endregion

		#region Public Methods
		public SphereViewModel(Sphere sphere, CameraPair cameraPair)
		{
			Sphere = sphere;
			CameraPair = new(cameraPair);
		}
		#endregion
	}
}
