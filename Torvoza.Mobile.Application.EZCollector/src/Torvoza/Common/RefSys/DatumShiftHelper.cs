/*
 * Applies a time-dependent seven-parameter Helmert shift to a geodetic position. Shift converts
 * latitude, longitude and ellipsoid height to Earth-centred XYZ on a fixed ellipsoid, undoes
 * translation, scale and rotation, then converts the result back to degrees. The parameters come
 * from the DatumShiftParams given at construction. ComputeParams extrapolates them to the
 * position's reference year and caches them in m_LastShift. The cache is reused while later years
 * stay within one year of it, so an instance carries state between calls.
 */
using System;

using Torvoza.Common.Matrix;

namespace Torvoza.Common.RefSys
{
	/******************************************************************************
	* source:
	* https://gis.stackexchange.com/questions/58973/helmert-transformation-from-wgs-84-to-nad-83
	* http://www.xyht.com/spatial-itinfrastructure/formulae/
	* 
	 *****************************************************************************/
	class DatumShiftResult
	{
		internal double LonDD { get; set; }
		internal double LatDD { get; set; }
		internal double Hgt { get; set; }
	}

	class DatumShiftHelper
	{
		private readonly DatumShiftParams	m_Params;

		private class ParamsForShift
		{
			internal double	ComputedYear { get; set; }
			internal double	X { get; set; }
			internal double	Y { get; set; }
			internal double	Z { get; set; }
			internal double rX { get; set; }
			internal double rY { get; set; }
			internal double rZ { get; set; }
			internal double Scale { get; set; }
		}

		private ParamsForShift m_LastShift;
		private const double ReferenceYearDifferenceToUseSameTime = 1.0;

		internal DatumShiftHelper(DatumShiftParams Params)
		{
			m_Params = Params;
		}

		/// <summary>
		/// Takes and returns degrees. It returns null when CorrectShift yields null or any step
		/// throws, because exceptions are swallowed here, so callers must read null as "no shift".
		/// </summary>
		internal DatumShiftResult Shift(double InLon, double InLat, double InHgt, DateTime? Reference)
		{
			try
			{
				// The LLHStruct initializer turns the degree inputs into radians through its
				// LatDD/LonDD setters, and both conversions work in radians.
				XYZStruct xyzRcs = LLHToXYZ(new LLHStruct(){LatDD =InLat, LonDD = InLon, Hgt = InHgt});
				if (xyzRcs == null)
					return null;

				XYZStruct RawShift = CorrectShift(xyzRcs, Reference);
				if (RawShift == null)
					return null;

				LLHStruct rcsNew = XYZToLLH(RawShift);
				if (rcsNew == null)
					return null;

				return new DatumShiftResult() { LonDD = rcsNew.LonDD, LatDD = rcsNew.LatDD, Hgt = rcsNew.Hgt };
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// dEllipsA and dEllipsB are the semi-major and semi-minor axes used by both conversions.
		/// dEcc2 is the first eccentricity squared, (a²−b²)/a².
		/// </summary>
		private static double dEllipsA = 6378137.0;
		private static double dEllipsB = 6356752.31414;
		private static double dEcc2 = (dEllipsA * dEllipsA - dEllipsB * dEllipsB) / (dEllipsA * dEllipsA);

		private class XYZStruct
		{
			internal double X, Y, Z;
		}
		/// <summary>
		/// Stores angles in radians. LatDD and LonDD read and write them in degrees.
		/// </summary>
		private class LLHStruct
		{
			internal double Lat, Lon, Hgt;

			private double deg2rad(double val) { return (val * Math.PI) / 180.0; }
			private double rad2deg(double val) { return (val * 180.0) / Math.PI; }

			internal double LatDD
			{
				get { return rad2deg(this.Lat); }
				set { this.Lat = deg2rad(value); }
			}
			internal double LonDD
			{
				get { return rad2deg(this.Lon); }
				set { this.Lon = deg2rad(value); }
			}
		}

		/// <summary>
		/// Closed-form, non-iterative conversion from XYZ to geodetic coordinates using the
		/// auxiliary angle theta. Longitude is simply atan2(Y, X).
		/// </summary>
		private static LLHStruct XYZToLLH(XYZStruct rcsXyz)
		{
			LLHStruct rcsPLH = new LLHStruct();

			// dEcc1 holds b², which gives the second eccentricity squared e'² = (a²−b²)/b².
			double dEcc1 = dEllipsB * dEllipsB;
			//Second eccentricity squared
			double dEccPrime2 = (dEllipsA * dEllipsA - dEcc1) / dEcc1;

			double dP = Math.Sqrt( rcsXyz.X * rcsXyz.X + rcsXyz.Y * rcsXyz.Y );
			double dTheta = Math.Atan2( rcsXyz.Z * dEllipsA, dP * dEllipsB );

			// Despite their names, these hold sin θ and cos θ until the next two lines cube them
			// in place.
			double dTheSinCube = Math.Sin( dTheta );
			double dTheCosCube = Math.Cos( dTheta );
			dTheSinCube *= dTheSinCube * dTheSinCube;
			dTheCosCube *= dTheCosCube * dTheCosCube;

			//Longitude
			double dLongitude = Math.Atan2( rcsXyz.Y, rcsXyz.X );

			// Correction of P
			double dCorr = ( rcsXyz.Z + dEccPrime2 * dEllipsB * dTheSinCube );
			double dCorrP = ( dP - dEcc2 * dEllipsA * dTheCosCube );

			// Latitute
			double dLatitude = Math.Atan2( dCorr, dCorrP );

			//Height
			if ( dP == 0.0 )
			{
				if ( rcsXyz.Z > 0.0 )
					rcsPLH.Hgt = rcsXyz.Z - dEllipsB;
				else if ( rcsXyz.Z < 0.0 )
					rcsPLH.Hgt = -rcsXyz.Z - dEllipsB;
				else
					rcsPLH.Hgt = - dEllipsA;
			}
			else
			{
				//Nu
				double dNLat = Math.Sin(dLatitude);
				double dN = dEllipsA / Math.Sqrt(1 - dEcc2 * dNLat * dNLat);
				
				// h = p / cos(lat) − N, where N is the prime vertical radius of curvature at the
				// computed latitude.
				rcsPLH.Hgt = dP / (Math.Cos(dLatitude)) - dN;
			}
			rcsPLH.Lat = dLatitude;
			rcsPLH.Lon = dLongitude;

			return rcsPLH;
		}

		/// <summary>
		/// Geodetic-to-XYZ conversion with N = a / sqrt(1 − e² sin²lat). The Z term b²/(a·denom)
		/// equals N(1 − e²).
		/// </summary>
		private static XYZStruct LLHToXYZ(LLHStruct rcsPlhRad)
		{
			XYZStruct rcsXYZ = new XYZStruct();

			double dNum1 = dEcc2;
			double dCosLat = Math.Cos( rcsPlhRad.Lat );
			double dSinLat =  Math.Sin( rcsPlhRad.Lat );
			double dDenom = Math.Sqrt( 1 - dNum1 * dSinLat * dSinLat );
			//Nu
			double dN = dEllipsA / dDenom;

			rcsXYZ.X = ( dN + rcsPlhRad.Hgt ) * dCosLat * Math.Cos( rcsPlhRad.Lon );
			rcsXYZ.Y = ( dN + rcsPlhRad.Hgt ) * dCosLat * Math.Sin( rcsPlhRad.Lon );
			rcsXYZ.Z = ( dEllipsB * dEllipsB / ( dEllipsA * dDenom ) + rcsPlhRad.Hgt ) * dSinLat;

			return rcsXYZ;
		}
		
		/// <summary>
		/// Runs the Helmert transform in reverse: it subtracts the translation, divides by the
		/// scale, then multiplies by the inverse rotation matrix. Each step is skipped when its
		/// parameters are neutral (all zero, or scale exactly 1). It returns null only when the
		/// matrix can't be inverted.
		/// </summary>
		private XYZStruct CorrectShift(XYZStruct Input, DateTime? Reference)
		{
			ComputeParams(Reference);

			XYZStruct Output = new XYZStruct();

			//Translations
			double dX = Input.X;
			double dY = Input.Y;
			double dZ = Input.Z;

			if (m_LastShift.X!=0 || m_LastShift.Y != 0 || m_LastShift.Z != 0)
			{
				dX -= m_LastShift.X;
				dY -= m_LastShift.Y;
				dZ -= m_LastShift.Z;
			}

			//Scale
			if (m_LastShift.Scale != 1.0)
			{
				dX /= m_LastShift.Scale;
				dY /= m_LastShift.Scale;
				dZ /= m_LastShift.Scale;
			}

			//Rotations
			if (m_LastShift.rX != 0 || m_LastShift.rY != 0 || m_LastShift.rZ != 0)
			{
				// Small-angle rotation matrix built from rX, rY and rZ, which are already in
				// radians from the DatumShiftParams getters.
				VdMat Mat = new VdMat(3, 3, 0);
				{
					Mat[0, 0] = 1;
					Mat[0, 1] = m_LastShift.rZ;
					Mat[0, 2] = -m_LastShift.rY;

					Mat[1, 0] = -m_LastShift.rZ;
					Mat[1, 1] = 1;
					Mat[1, 2] = m_LastShift.rX;

					Mat[2, 0] = m_LastShift.rY;
					Mat[2, 1] = -m_LastShift.rX;
					Mat[2, 2] = 1;
				}
				// The matrix is inverted so that the rotation is undone. A matrix that can't be
				// inverted ends the whole shift with null.
				if (!Mat.Invert())
					return null;

				double dRotX = Mat[0, 0] * dX + Mat[0, 1] * dY + Mat[0, 2] * dZ;
				double dRotY = Mat[1, 0] * dX + Mat[1, 1] * dY + Mat[1, 2] * dZ;
				double dRotZ = Mat[2, 0] * dX + Mat[2, 1] * dY + Mat[2, 2] * dZ;
				dX = dRotX;
				dY = dRotY;
				dZ = dRotZ;
			}

			Output.X = dX;
			Output.Y = dY;
			Output.Z = dZ;
			return Output;
		}

		/// <summary>
		/// Turns the reference date into a decimal year, year + dayOfYear/365. For example, 1 July
		/// 2024 is day 183, which gives 2024 + 0.501 = 2024.501. With no date, the parameters' own
		/// RefYear is used, so no extrapolation happens.
		/// </summary>
		private void ComputeParams(DateTime? Reference)
		{
			//Determine reference year
			double ReferenceYear;
			if (Reference.HasValue)
			{
				ReferenceYear = (Reference.Value.DayOfYear / 365.0) + Reference.Value.Year;
			}
			else
				ReferenceYear = m_Params.RefYear;//Use default year

			bool NeedsRecompute;
			if (m_LastShift == null)
				NeedsRecompute = true;
			else
			{
				//Don't recompute if the params have been computed for less than one year
				//The goal here is to avoid recomputing all the params each time there is a new position, but still
				//be able to compute back in time data with slightly different params
				NeedsRecompute = Math.Abs(m_LastShift.ComputedYear - ReferenceYear) > ReferenceYearDifferenceToUseSameTime;
			}

			if (NeedsRecompute)
			{
				double X = m_Params.X;
				double Y = m_Params.Y;
				double Z = m_Params.Z;
				double rX = m_Params.rX;
				double rY = m_Params.rY;
				double rZ = m_Params.rZ;
				double Scale = m_Params.Scale;

				// Each parameter moves by its rate × elapsed years. For example, DX = 0.001 m/year
				// with RefYear 2022 and reference 2024.5 adds 0.0025 m to X. A RefYear of zero or
				// less disables this step.
				if (m_Params.RefYear > 0 && ReferenceYear != m_Params.RefYear)
				{
					double yearsElapsed = (ReferenceYear - m_Params.RefYear);
					X += m_Params.DX * yearsElapsed;
					Y += m_Params.DY * yearsElapsed;
					Z += m_Params.DZ * yearsElapsed;

					rX += m_Params.rDX * yearsElapsed;
					rY += m_Params.rDY * yearsElapsed;
					rZ += m_Params.rDZ * yearsElapsed;

					Scale += m_Params.DScale * yearsElapsed;
				}

				ParamsForShift NewParams = new ParamsForShift()
				{
					ComputedYear = ReferenceYear,
					X = X,
					Y = Y,
					Z = Z,
					rX = rX,
					rY = rY,
					rZ = rZ,
					Scale = Scale,
				};
				m_LastShift = NewParams;
			}
		}
	}
}
