/*
 * Searches a grid of camera setups for those that can image an X by Y area, Z deep, under the
 * configured speed and pitch and yaw ranges. CreateValidList sweeps standoff, height, offset,
 * lens, bar length, tracker size, aperture, material and light, and calls CalculateModel for each
 * combination. It keeps only the models flagged valid. CalculateModel works out the geometry,
 * frame rate and exposure time. It then threads one isValid flag by ref through
 * CalcCircleOfConfusion and CalcDotSize, which can only clear it, before running its own checks.
 * The light needed comes from calcLux, which combines a material table lookup with aperture and
 * exposure multipliers.
 */
using PellaRen.Common.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace PellaRen.Common.ViewModels.EnvironmentSetupView
{
	public class EnvironmentSetupCalculation
	{
		public const double PI = Math.PI;
		public EventHandler ReloadEvent;
		public double X { get; private set; }
		public double Y { get; private set; }
		public double Z { get; private set; }
		public double Speed { get; private set; }
		public double Pitch { get; private set; }
		public double Yaw { get; private set; }
		public double PitchRange { get; private set; }
		public double YawRange { get; private set; }

		public double[] LensSizeList { get; private set; }
		public double[] BarLengthList { get; private set; }
		public int[] TrackerSizeList { get; private set; }
		public double[] ApertureList { get; private set; }

		public LightModel[] lightList { get; private set; }
		public ObservableCollection<EnvironmentModel> modelList { get; private set; }

		/// <summary>
		/// Sensor resolution in pixels. The sensor sizes below multiply these by 0.0048, giving
		/// 12.4416 by 9.8304 in the same units as lens, since CalculateModel divides one by the
		/// other.
		/// </summary>
		private int _NumPixelX => 2592;
		private int _NumPixelY => 2048;

		private int _StandoffMinRange => 0;
		private int _StandoffMaxRange => 150;

		private int _HeightMinRange => 0;
		private int _HeightMaxRange => 20;

		private int _OffsetMinRange => 0;
		private int _OffsetMaxRange => 10;

		private double _SensorSizeX => 0.0048 * _NumPixelX;
		private double _SensorSizeY => 0.0048 * _NumPixelY;
		/// <summary>
		/// Upper limit for the blur computed in CalcCircleOfConfusion; any larger value fails the
		/// setup.
		/// </summary>
		private double _MaxCOC => 0.005;

		#region CONSTRUCTORS
		/// <summary>
		/// Pitch and yaw ranges arrive as full spans and are halved, so a yawRange of 20 stores 10,
		/// and CalcDotSize tests Yaw plus and minus 10.
		/// </summary>
		public EnvironmentSetupCalculation(double x = 1, double y = 1, double z = 1, double speed = 0, double pitch = 0, double yaw = 0, double pitchRange = 0, double yawRange = 0)
		{
			X = x;
			Y = y;
			Z = z;
			Speed = speed;
			Pitch = pitch;
			Yaw = yaw;
			PitchRange = pitchRange / 2;
			YawRange = yawRange / 2;

			// apertureMultiplier matches these values exactly, so an entry added here needs a case
			// there or CalculateModel throws.
			ApertureList = new Double[] { 1.4, 2, 2.8, 4, 8 };
			LensSizeList = new Double[] { 8, 12.5, 25 };

			BarLengthList = new Double[] { 0.6, 1, 2 };
			TrackerSizeList = new Int32[] { 8, 16, 21, 27 };

			// The four lights tried for every setup; CalculateModel reads Lumens, ObjectRadius and
			// Offset from each.
			lightList = new[]{ new LightModel(LightModel.LightName.Spotlight_2X3, 1260, 0.5, 0.1, 0.0225),
								   new LightModel(LightModel.LightName.Floodlight_2X3, 1260, 0.38, 0.4, 0.0225),
								   new LightModel(LightModel.LightName.Spotlight_2X10, 24000, 0.72, 0.125, 0.0225),
								   new LightModel(LightModel.LightName.Spotlight_Circle, 40800, 1, 0.2, 0.09)};

			modelList = new ObservableCollection<EnvironmentModel>();
		}
		#endregion

		#region HELPER_FUNCTIONS
		private double toRadians(double deg) { return deg * Math.PI / 180; }

		private double toDegrees(double rad) { return rad * 180 / Math.PI; }

		/// <summary>
		/// Returns the index of the last entry not above n, stopping at the first larger one, so
		/// the list must be ascending. Values below the first entry also return 0. Example: in {1,
		/// 1.5, 2, 2.5}, n = 2.2 gives 2.
		/// </summary>
		public int LowerBound(double[] list, double n)
		{
			int l = 0;
			for (int i = 0; i < list.Length; i++)
			{
				if (list[i] <= n)
					l = i;
				else
					break;
			}
			return l;
		}
		#endregion

		/// <summary>
		/// Scales standoff by 100 to the table's X scale, so 0.9 looks up 90. Inside the table it
		/// interpolates linearly: 90 lies between 80 and 100, so for paper it returns (116*10 +
		/// 102*10) / 20 = 109. Both arrays must have the same length and at least two points.
		/// </summary>
		private double findInterpolation(double standoff, double[] distanceFunctionX, double[] distanceFunctionY, Material material)
		{
			standoff *= 100;
			if (distanceFunctionX.Length != distanceFunctionY.Length)
				throw new System.Exception("Distance function size are not equal");
			// At or below the first point, the line through the first two points is extended:
			// paper at 50 gives (116 - 122) / 20 * (50 - 80) + 116 = 125.
			if (standoff <= distanceFunctionX[0])
			{
				var x1 = 0.0;
				var x2 = 0.0;
				var y1 = 0.0;
				var y2 = 0.0;
				x1 = distanceFunctionX[0];
				x2 = distanceFunctionX[1];
				y1 = distanceFunctionY[0];
				y2 = distanceFunctionY[1];
				var newVal = (y2 - y1) / (x2 - x1) * (standoff - x2) + y2;
				return newVal;
			}
			// From the last table point on, Paper and Reflective use a power curve in the scaled
			// standoff instead of the table.
			if (standoff >= distanceFunctionX[distanceFunctionX.Length - 1])
			{
				if (material == Material.Paper)
					return 323.59 * Math.Pow(standoff, -0.242);
				else if (material == Material.Reflective)
					return 15263 * Math.Pow(standoff, -1.304);
			}
			var lowerBound = LowerBound(distanceFunctionX, standoff);
			var x = 0.0;
			var xNext = 0.0;
			var y = 0.0;
			var yNext = 0.0;
			x = distanceFunctionX[lowerBound];
			xNext = distanceFunctionX[lowerBound + 1];
			y = distanceFunctionY[lowerBound];
			yNext = distanceFunctionY[lowerBound + 1];
			var interpolated = (y * (xNext - standoff) + yNext * (standoff - x)) / (xNext - x);
			return interpolated;
		}

		/// <summary>
		/// Power curve from ROI pixel count to frame rate, capped at 1000. A 1,000,000 pixel ROI
		/// gives 111498 * 1000^-0.81, about 414; smaller ROIs give higher rates.
		/// </summary>
		public double RoiToFramerate(double roi)
		{
			var newVal = 111498 * Math.Pow(roi / 1000, -0.81);
			if (newVal >= 1000)
			{
				newVal = 1000;
			}

			return newVal;
		}

		/// <summary>
		/// Takes the midpoint of the front and back standoffs as the focus distance and estimates
		/// the blur at both ends. The larger blur is compared with _MaxCOC. It only clears isValid
		/// and never sets it, so a failure from an earlier check survives.
		/// </summary>
		public void CalcCircleOfConfusion(ref double standoff, ref double standoffBack, ref double lens, ref double aperture, ref Boolean isValid)
		{
			var standoff_z = standoffBack;
			var universal_focal = (standoff + standoff_z) / 2;
			var focal_length = lens / (universal_focal * 1000 - lens);
			var diameter = (lens / aperture) * Math.Abs(universal_focal - standoff) / standoff;
			var diameter_back = (lens / aperture) * Math.Abs(universal_focal - standoff_z) / standoff_z;
			var confusion_of_circle = diameter * focal_length;
			var confusion_of_circle_back = diameter_back * focal_length;

			if (Math.Max(confusion_of_circle, confusion_of_circle_back) > _MaxCOC)
			{
				isValid = false;
			}
		}

		/// <summary>
		/// Checks that the tracker dot still spans at least 10 pixels in each image axis at the
		/// back standoff, after foreshortening by the worst angle within the allowed yaw or pitch
		/// range. The Y axis is checked only when X passes. Like CalcCircleOfConfusion, it can only
		/// clear isValid.
		/// </summary>
		public void CalcDotSize(ref double angleOfViewX, ref double angleOfViewY, ref double standoff, ref double standoffBack, ref double standoffBackZ, ref int trackerSize, ref double avgTilt, ref double height, ref double offset, ref Boolean isValid)
		{
			// This is the full field width at the back standoff, so pixel_size is the width one
			// pixel covers, times 1000.
			var fov_x_half = Math.Tan(angleOfViewX) * 2 * standoffBack;
			var pixel_size = fov_x_half / _NumPixelX * 1000;
			var dot_size = trackerSize / pixel_size;
			var offset_angle = toDegrees(Math.Atan(offset / standoffBackZ));
			// Worst case over the yaw range: an offset angle of 10 with Yaw 0 and YawRange 5 picks
			// max(15, 5) = 15.
			offset_angle = Math.Max(Math.Abs(offset_angle - Yaw + YawRange), Math.Abs(offset_angle - Yaw - YawRange));
			var dot_size_pic_x = dot_size * Math.Cos(toRadians(offset_angle) + toRadians(avgTilt));
			if (dot_size_pic_x < 10)
				isValid = false;
			else
			{
				var fov_y_half = Math.Tan(angleOfViewY) * 2 * standoffBack;
				var pixel_size_y = fov_y_half / _NumPixelY * 1000;
				var dot_size_2 = trackerSize / pixel_size_y;
				var height_angle = (height - Y / 2) / standoffBackZ;
				// A ratio above 1 is inverted, so the angle from Math.Atan stays at or below 45
				// degrees.
				if (height_angle > 1)
					height_angle = 1 / height_angle;
				height_angle = toDegrees(Math.Atan(height_angle));
				height_angle = Math.Max(Math.Abs(height_angle - Pitch + PitchRange), Math.Abs(height_angle - Pitch - PitchRange));
				var dot_size_pic_y = dot_size_2 * Math.Cos(toRadians(height_angle));
				if (dot_size_pic_y < 10)
					isValid = false;
			}
		}

		/// <summary>
		/// Replaces both arrays through ref with the table for the material; any other Material
		/// value throws.
		/// </summary>
		private void materialFunction(Material material, ref double[] distanceFunctionX, ref double[] distanceFunctionY)
		{
			switch (material)
			{
				case Material.Paper:
					distanceFunctionX = new double[] { 60.0, 80.0, 100.0, 120.0, 140.0, 160.0, 180.0, 200.0 };
					distanceFunctionY = new double[] { 122.0, 116.0, 102.0, 101.0, 94.0, 94.0, 94.0, 93.0 };
					break;

				case Material.Reflective:
					distanceFunctionX = new double[] { 60, 80, 100, 120, 140, 160, 180, 200 };
					distanceFunctionY = new double[] { 66, 55, 39, 31, 26, 19, 17, 15 };
					break;

				default:
					throw new System.Exception("not a valid material");
			}
		}

		/// <summary>
		/// Matches exact double values, so only the ApertureList entries are accepted; any other
		/// value throws.
		/// </summary>
		private double apertureMultiplier(double aperture)
		{
			var x = aperture;
			switch (x)
			{
				case 1.4: return 0.44;
				case 2: return 0.57;
				case 2.8: return 1.00;
				case 4: return 2.15;
				case 8: return 8.60;
				default: throw new System.Exception("not a valid aperture");
			}
		}
		/// <summary>
		/// Multiplies exposure by 1000 and snaps it down to a list entry: 0.0027 becomes 2.7, snaps
		/// to 2.5 and returns 0.48. Values under 1 use the first entry, and values over 5 use the
		/// last.
		/// </summary>
		private double exposureMultiplier(double exposure)
		{
			exposure = exposure * 1000;
			double[] exposuresList = new double[] { 1, 1.5, 2, 2.5, 3, 3.5, 4, 4.5, 5 };
			var lowerBound = LowerBound(exposuresList, exposure);
			var x = exposuresList[lowerBound];
			switch (x)
			{
				case 1: return 1;
				case 1.5: return 0.74;
				case 2: return 0.55;
				case 2.5: return 0.48;
				case 3: return 0.31;
				case 3.5: return 0.31;
				case 4: return 0.26;
				case 4.5: return 0.25;
				case 5: return 0.21;
				default: throw new System.Exception("did not find exposure");
			}
		}

		/// <summary>
		/// calculates the Lux for a spot
		/// </summary>
		/// <param name="aperture">A single aperture value between 1.4 and 8</param>
		/// <param name="exposure">A single exposure value in seconds</param>
		private double calcLux(ref double standoff, ref Material material, ref double aperture, ref double exposure)
		{
			double[] distanceFunctionX = new double[0];
			double[] distanceFunctionY = new double[0];

			materialFunction(material, ref distanceFunctionX, ref distanceFunctionY);
			// findInterpolation receives standoff by value, so its scaling by 100 does not change
			// the caller's standoff.
			double newVal = findInterpolation(standoff, distanceFunctionX, distanceFunctionY, material);
			newVal *= apertureMultiplier(aperture);
			newVal *= exposureMultiplier(exposure);
			return newVal;
		}

		/// <summary>
		/// Builds one candidate setup and decides whether it is valid. The ref arguments passed to
		/// the helpers are only read, except isValid.
		/// </summary>
		public EnvironmentModel CalculateModel(double standoff, double lens, double bar,
			int trackerDotSize, double aperture, Material material, LightModel light, double height, double offset)
		{
			var isValid = true;
			// The standoff must be at least as long as the combined height and offset, or no depth
			// component exists. In that case a bare EnvironmentModel is returned, and
			// CreateValidList keeps it only if its Valid reads true.
			if (standoff * standoff < offset * offset + height * height)
			{
				isValid = false;
				return new EnvironmentModel();
			}

			// Takes the depth part of the standoff, then adds Z to reach the back of the volume;
			// standoffBack is the straight-line distance to that point.
			var standoffZ = Math.Sqrt(standoff * standoff - offset * offset - height * height);
			double standoffBackX = standoffZ + Z;
			var standoffBack = Math.Sqrt(height * height + offset * offset + standoffBackX * standoffBackX);
			// Half angle of view from sensor size and lens: for a lens of 8, atan(6.2208 / 8) is
			// about 37.9 degrees in X.
			var angleOfViewX = Math.Atan(_SensorSizeX / 2 / lens);
			var angleOfViewY = Math.Atan(_SensorSizeY / 2 / lens);

			var fovX = Math.Tan(angleOfViewX) * 2 * standoff;
			var fovY = Math.Tan(angleOfViewY) * 2 * standoff;
			// Pixels the X by Y area covers at the front standoff. Their product sets the frame
			// rate, and the exposure time is its inverse.
			var roiX = (X / fovX) * _NumPixelX;
			var roiY = (Y / fovY) * _NumPixelY;
			var roi = roiX * roiY;
			var frameRate = RoiToFramerate(roi);
			var exposureTime = 1 / frameRate;
			// These reduce algebraically to fovX and fovY.
			var boxSizeX = X / (roiX / _NumPixelX);
			var boxSizeY = Y / (roiY / _NumPixelY);
			var avgAngle = toDegrees(Math.Atan((bar + boxSizeX) / (2 * standoff)) - angleOfViewX);
			var backAvgAngle = toDegrees(Math.Atan((bar - boxSizeX) / (2 * standoffBack)) + angleOfViewX);
			// Mean of the front and back tilt. The setup stays valid only if this is at most 30
			// degrees and avgAngle does not exceed backAvgAngle.
			var avgTilt = (avgAngle + backAvgAngle) / 2;
			var proportion = Math.Sqrt(X * X + Y * Y) / Math.Sqrt(fovX * fovX + fovY * fovY);

			CalcCircleOfConfusion(ref standoff, ref standoffBack, ref lens, ref aperture, ref isValid);
			CalcDotSize(ref angleOfViewX, ref angleOfViewY, ref standoff, ref standoffBack, ref standoffBackX,
								  ref trackerDotSize, ref avgTilt, ref height, ref offset, ref isValid);

			// Pixels per unit width at the front standoff. Times Speed this gives padding, and
			// Speed times exposure time times 1000 gives the stored motion blur.
			var dotsPerPixel = _NumPixelX / fovX;
			var padding = dotsPerPixel * Speed;
			var motionBlur = padding * exposureTime;
			var motionBlurMm = Speed * exposureTime * 1000;

			var lux = calcLux(ref standoff, ref material, ref aperture, ref exposureTime);
			// The light spot grows with distance: ObjectRadius is scaled by (standoff + Offset) /
			// Offset before squaring.
			var surfaceArea = PI * Math.Pow(light.ObjectRadius * (standoff + light.Offset) / light.Offset, 2);
			var lumens = lux * surfaceArea;

			// Lights per spot, rounded up, times the spots needed to cover X * Y, also rounded up.
			// Example: 3000 lumens from 1260-lumen lights gives 3, an area of 1 over spots of 0.5
			// gives 2, so the total is 6.
			var amountOfLight = (int)Math.Ceiling(lumens / light.Lumens);
			amountOfLight *= (int)Math.Ceiling((X * Y) / surfaceArea);

			if (avgAngle > backAvgAngle)
			{
				isValid = false;
			}
			if (fovX < X || fovY < Y)
			{
				isValid = false;
			}
			if (avgTilt > 30)
			{
				isValid = false;
			}
			// When the tilt exceeds the half angle of view, this computes the nearest back
			// distance that still fits the bar and the box. The setup fails if that distance is
			// below the standoff.
			if (avgTilt > toDegrees(angleOfViewX))
			{
				var smallDistanceBack = (bar - boxSizeX) / (2 * Math.Tan(toRadians(avgTilt) - angleOfViewX)) - Z;
				if (smallDistanceBack < standoff)
					isValid = false;
			}
			// Paper additionally needs a standoff of at least 0.5.
			if (material == Material.Paper)
				if (standoff < 0.5)
					isValid = false;

			EnvironmentModel model = new EnvironmentModel();
			model.X = X;
			model.Y = Y;
			model.Z = Z;
			model.Speed = Speed;
			model.Valid = isValid;
			model.Framerate = frameRate;
			model.Standoff = standoff;
			model.AvgTilt = avgTilt;
			model.BarLength = bar;
			model.Lens = lens;
			model.Proportion = proportion;
			model.TrackerDotSize = trackerDotSize;
			model.Aperture = aperture;
			model.Padding = padding;
			model.Material = material.ToString();
			model.Lux = lux;
			model.Lumens = lumens;
			model.Light = light;
			model.AmountOfLight = amountOfLight;
			model.MotionBlur = motionBlurMm;
			model.Height = height;
			model.Offset = offset;

			model.Pitch = Pitch;
			model.PitchRange = PitchRange;
			model.Yaw = Yaw;
			model.YawRange = YawRange;

			model.StandoffZ = standoffZ;

			return model;
		}

		/// <summary>
		/// Replaces modelList with a new collection rather than clearing it, so holders of the old
		/// reference keep its contents. Standoff runs from 0 to 14.5 (30 values), height from 0 to
		/// 10 (21) and offset from 0 to 5 (11), all in steps of 0.5. With 3 lenses, 3 bars, 4
		/// tracker sizes, 5 apertures and 4 lights, that is 4,989,600 CalculateModel calls per
		/// Material value.
		/// </summary>
		public void CreateValidList()
		{
			modelList = new ObservableCollection<EnvironmentModel>();

			for (int d_int = _StandoffMinRange; d_int < _StandoffMaxRange; d_int += 5)
			{
				double d = d_int / 10.0;

				for (int h_int = _HeightMinRange; h_int <= _HeightMaxRange; h_int++)
				{
					double h = h_int / 2.0;

					for (int o_int = _OffsetMinRange; o_int <= _OffsetMaxRange; o_int++)
					{
						double o = o_int / 2.0;

						foreach (var l in this.LensSizeList)
						{
							foreach (var b in this.BarLengthList)
							{
								foreach (var t in this.TrackerSizeList)
								{
									foreach (var f in this.ApertureList)
									{
										foreach (Material material in (Material[])Enum.GetValues(typeof(Material)))
										{
											foreach (var light in this.lightList)
											{
												var model = CalculateModel(d, l,
													b, t, f, material, light, h, o);

												if (model.Valid)
													modelList.Add(model);
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
	}
}
