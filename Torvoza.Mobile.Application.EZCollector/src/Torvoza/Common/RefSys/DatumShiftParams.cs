/*
 * Helmert parameters and their yearly rates: translations, rotations in arc-seconds with internal
 * radian views, a scale factor and the reference year the values apply at.
 */
namespace Torvoza.Common.RefSys
{
	public class DatumShiftParams
	{
		public double	X { get; set; }
		public double	Y { get; set; }
		public double	Z { get; set; }

		public double	rXSec { get; set; }
		/// <summary>
		/// Converts arc-seconds to radians as sec / 3600 / 180 × π, so 1″ is about 4.848e-6 rad.
		/// The other rotation getters use the same formula.
		/// </summary>
		internal double rX
		{
			get { return (this.rXSec / 3600 / 180) * System.Math.PI; }
		}
		public double rYSec { get; set; }
		internal double rY
		{
			get { return (this.rYSec / 3600 / 180) * System.Math.PI; }
		}
		public double rZSec { get; set; }
		internal double rZ
		{
			get { return (this.rZSec / 3600 / 180) * System.Math.PI; }
		}

		public double DX { get; set; }
		public double DY { get; set; }
		public double DZ { get; set; }
		public double rDXSec { get; set; }
		internal double rDX
		{
			get { return (this.rDXSec / 3600 / 180) * System.Math.PI; }
		}
		public double rDYSec { get; set; }
		internal double rDY
		{
			get { return (this.rDYSec / 3600 / 180) * System.Math.PI; }
		}
		public double rDZSec { get; set; }
		internal double rDZ
		{
			get { return (this.rDZSec / 3600 / 180) * System.Math.PI; }
		}

		/// <summary>
		/// Defaults of Scale 1.0 (no scaling) and RefYear 2022.0. DatumShiftHelper only
		/// extrapolates when RefYear is greater than 0.
		/// </summary>
		public double Scale { get; set; } = 1.0;

		public double DScale { get; set; }

		public double	RefYear { get; set; } = 2022.0;
	}
}
