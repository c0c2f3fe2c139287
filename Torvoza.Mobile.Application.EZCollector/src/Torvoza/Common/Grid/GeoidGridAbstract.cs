using System;
using System.IO;

namespace Torvoza.Common.Grid
{
    /// <summary>
    /// Extent and spacing of one geoid grid, in degrees. The m_ properties of GeoidGridAbstract
    /// read and write these fields, so both views always hold the same values.
    /// </summary>
    internal class GeoidGridParameters
    {
        public double NorthLimit;// Northward limit of grid [degrees]
        public double SouthLimit;// Southward limit of grid [degrees]
        public double WestLimit; // Westward limit of grid [degrees]
        public double EastLimit; // Eastward limit of grid [degrees]

        /// <summary>Spacings
        /// North-South spacing [degrees];
        /// also known as Y-axis resolution.
        /// </summary>
        public double NSSpacing;  // North-South spacing [degrees]

        /// <summary>East-West spacing [degrees]; also known as X-axis resolution.</summary>
        public double EWSpacing;  // East-West spacing [degrees]

        /// <summary>Cotations</summary>
        public long NbNSCotations;  // Number of cotations in North-South direction
        public long NbEWCotations;  // Number of cotations in East-West direction
    }

    /// <summary>
    /// Base for geoid grids stored as binary float files. A subclass places a point in a cell and
    /// gives the header size and the dummy flag. This class reads the 3x3 block around that cell
    /// and interpolates it.
    /// </summary>
    internal abstract class GeoidGridAbstract
    {
        internal GeoidGridParameters GridParams { get; } = new GeoidGridParameters();

        protected System.IO.FileInfo gridFileInfo;

        protected double m_NorthLimit { get => GridParams.NorthLimit; set { GridParams.NorthLimit = value; } }
        protected double m_SouthLimit { get => GridParams.SouthLimit; set { GridParams.SouthLimit = value; } }
        protected double m_WestLimit { get => GridParams.WestLimit; set { GridParams.WestLimit = value; } }
        protected double m_EastLimit { get => GridParams.EastLimit; set { GridParams.EastLimit = value; } }

        /// <summary>
        /// North-South spacing [degrees]; also known as Y-axis resolution.
        /// </summary>
        protected double m_NSSpacing { get => GridParams.NSSpacing; set { GridParams.NSSpacing = value; } }
        /// East-West spacing [degrees]; also known as X-axis resolution.
        protected double m_EWSpacing { get => GridParams.EWSpacing; set { GridParams.EWSpacing = value; } }

        protected long m_NbNSCotations { get => GridParams.NbNSCotations; set { GridParams.NbNSCotations = value; } }
        protected long m_NbEWCotations { get => GridParams.NbEWCotations; set { GridParams.NbEWCotations = value; } }

        //Use to optimize memory rebuild if 2 consecutive points are in same grid zone
        protected int iLastRow;
        protected int iLastCol;
        /// <summary>
        /// The last block read is cached by row and column. A point in the same cell as the
        /// previous call reuses it and does not open the file again.
        /// </summary>
        protected bool m_LastInited = false;                    // Used to store last values before search again same information
        protected double[] m_LastClosestPoints = new double[9];

        /// <summary>
        /// Grid values outside ±500 are treated as no data. The whole block is then rejected and
        /// GetClosestPoints returns null.
        /// </summary>
        private const float MIN_GEOID = -500.0f;         // Minimum ondulation minimum value in grid files
        private const float MAX_GEOID = 500.0f;          // Maximum ondulation maximum value in grid files

        #region BaseCalculateOndulationAltitudes
        internal class PointLocationInGrid
        {
            public int Row { get; set; }
            public int Column { get; set; }
            public double EastingWithinCell { get; set; }
            public double NorthingWithinCell { get; set; }
        }

        protected abstract PointLocationInGrid GetNbRowsAndCols(double latitudeDegrees, double longitudeDegrees);

        /// <summary>
        /// Determines whether the passed in latitude and longitude fall within the bbox
        /// of this grid.
        /// </summary>
        /// <param name="latitudeDegree">The latitude in degrees.</param>
        /// <param name="longitudeDegree">The longitude in degrees.</param>
        /// <returns>
        ///   <c>true</c> if point is in grid area; otherwise, <c>false</c>.
        /// </returns>
        protected bool PointIsInArea(double latitudeDegree, double longitudeDegree)
        {
            // Test if we use the correct grid from the coordinates, else skip this point
            if (latitudeDegree > m_NorthLimit || latitudeDegree < m_SouthLimit || longitudeDegree > m_EastLimit || longitudeDegree < m_WestLimit)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tolerance in degrees for points that fall on or just beyond a grid limit.
        /// </summary>
        private const double cdLatLonDegIsNearEnoughToBorderPrecision = 9e-9;
        /// <summary>
        /// A coordinate within 9e-9 degrees of a limit is moved 9e-9 inside that limit, so a point
        /// on the border still uses this grid. Example: with NorthLimit 50.0, a latitude of
        /// 50.000000005 becomes 49.999999991. Coordinates farther out are left as they are and
        /// still fail the area test.
        /// </summary>
        protected bool PointIsNearEnoughToAreaToUse(double latitudeDegree, double longitudeDegree, out double nearPointLatitude, out double nearPointLongitude)
        {
            nearPointLatitude = latitudeDegree;
            nearPointLongitude = longitudeDegree;

            if (Math.Abs(latitudeDegree - m_NorthLimit) < cdLatLonDegIsNearEnoughToBorderPrecision)
            {
                nearPointLatitude = m_NorthLimit - cdLatLonDegIsNearEnoughToBorderPrecision;
            }

            if (Math.Abs(latitudeDegree - m_SouthLimit) < cdLatLonDegIsNearEnoughToBorderPrecision)
            {
                nearPointLatitude = m_SouthLimit + cdLatLonDegIsNearEnoughToBorderPrecision;
            }

            if (Math.Abs(longitudeDegree - m_EastLimit) < cdLatLonDegIsNearEnoughToBorderPrecision)
            {
                nearPointLongitude = m_EastLimit - cdLatLonDegIsNearEnoughToBorderPrecision;
            }

            if (Math.Abs(longitudeDegree - m_WestLimit) < cdLatLonDegIsNearEnoughToBorderPrecision)
            {
                nearPointLongitude = m_WestLimit + cdLatLonDegIsNearEnoughToBorderPrecision;
            }

            return PointIsInArea(nearPointLatitude, nearPointLongitude);
        }

        /// <summary>
        /// Returns null when the point lies outside this grid, the cell lookup fails, or the block
        /// cannot be read or holds values out of range.
        /// </summary>
        public virtual double? GetUndulation(double latitudeDegrees, double longitudeDegrees)
        {
            //Force coordinate to fit inside reference grid
            if (longitudeDegrees < m_WestLimit)
            {
                // Only one 360 degree shift is applied per side. Example: with a grid spanning 0
                // to 360, a longitude of -10 becomes 350.
                longitudeDegrees += 360;
            }

            if (longitudeDegrees > m_EastLimit)
            {
                longitudeDegrees -= 360;
            }

            if (!PointIsInArea(latitudeDegrees, longitudeDegrees))
            {
                double newLatitudeDegrees, newlongitudeDegrees;
                if (!PointIsNearEnoughToAreaToUse(latitudeDegrees, longitudeDegrees, out newLatitudeDegrees, out newlongitudeDegrees))
                {
                    // Not our grid to use!
                    return null;
                }

                latitudeDegrees = newLatitudeDegrees;
                longitudeDegrees = newlongitudeDegrees;
                // Else we are near the border enough, we use that point in this grid
            }

            // Extract nearest points (point P1) and position within cell (Point P2)
            PointLocationInGrid pointLocation = GetNbRowsAndCols(latitudeDegrees, longitudeDegrees);// Rows of point P1

            if (pointLocation == null)
            {
                return null;
            }

            double[] closestPoints;
            if (m_LastInited
                && (pointLocation.Column == iLastCol)
                && (pointLocation.Row == iLastRow))
            {
                // A copy is handed on, so the cache array itself is never passed out.
                closestPoints = new double[9];
                Array.Copy(m_LastClosestPoints, closestPoints, 9);
            }
            else
            {
                closestPoints = GetClosestPoints(pointLocation.Column, pointLocation.Row);
                if (closestPoints == null)
                {
                    return null;
                }
            }

            // Calculate ondulation around point P2
            double? dVerticalPosition = ComputeOndulation(pointLocation.NorthingWithinCell, pointLocation.EastingWithinCell, closestPoints);

            // The cache is refreshed after every block that was read or reused successfully.
            m_LastInited = true;
            iLastRow = pointLocation.Row;
            iLastCol = pointLocation.Column;
            Array.Copy(closestPoints, m_LastClosestPoints, 9);
            return dVerticalPosition;
        }
        #endregion

        #region BaseGetGeoidGridClosestPoints
        protected abstract long FileHeaderSize { get; }
        protected abstract bool HaveDummy { get; }

        /// <summary>
        /// File layout: FileHeaderSize bytes, then one record per row. Each record holds an
        /// optional 8-byte dummy followed by NbEWCotations 4-byte floats. Records rowNumber-1 to
        /// rowNumber+1 are read, and columns columnNumber-1 to columnNumber+1 within each, so the
        /// requested node sits at the centre. Both indexes must be at least 1. Example: header 44,
        /// no dummy, 100 columns gives 400-byte records; row 5, column 10 first seeks to 44 + 4*400
        /// + 9*4 = 1680.
        /// </summary>
        protected virtual double[] GetClosestPoints(int columnNumber, int rowNumber)
        {
            // 3x3 grid
            double[] returnValue = new double[9];

            // Set beginning of headers
            long lSeekPos = FileHeaderSize;

            // Calculate start of dummy value positions
            long lDummySize = HaveDummy ? 8L : 0L;

            // Move to start of data array
            long lRecordSize = lDummySize + m_NbEWCotations * 4;

            // Move to start of array for column data
            long lStartOfColumn = lDummySize + (columnNumber - 1) * 4;
            try
            {
                // A missing file gives null rather than an exception.
                if (gridFileInfo == null || !gridFileInfo.Exists)
                {
                    return null;
                }

                using (Stream reader = gridFileInfo.OpenRead())
                {
                    using (BinaryReader BinReader = new BinaryReader(reader))
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            // Seek to start of row data and start of column data
                            BinReader.BaseStream.Seek(lSeekPos + ((long)rowNumber + i - 1) * lRecordSize + lStartOfColumn, SeekOrigin.Begin);

                            // Read 3 cell data from this row and the next two
                            for (int j = 0; j < 3; j++)
                            {
                                float geoidValue = BinReader.ReadSingle();
                                if (geoidValue < MIN_GEOID || geoidValue > MAX_GEOID)
                                {
                                    return null;
                                }
                                // The block is stored row-major: index i*3+j, where i is the row
                                // offset and j the column offset.
                                returnValue[(i * 3) + j] = geoidValue;
                            }
                        }
                    }
                }                    
            }
            catch (Exception e)
            {
                // Any read error, including a seek past the end of the file, is written to the
                // console and reported as null.
                Console.WriteLine(e.Message);
                returnValue = null;
            }
            return returnValue;
        }
        #endregion

        #region BaseComputeOndulation
        // calc the undulation from the grids
        protected double? ComputeOndulation(double dNSValue, double dEWValue, double[] gridPoints)
        {
            if (gridPoints.Length != 9)
            {
                return null;
            }
            double dn0 = NewtonGregQuad(dEWValue, gridPoints[0], gridPoints[1], gridPoints[2]);
            double dn1 = NewtonGregQuad(dEWValue, gridPoints[3], gridPoints[4], gridPoints[5]);
            double dn2 = NewtonGregQuad(dEWValue, gridPoints[6], gridPoints[7], gridPoints[8]);

            return NewtonGregQuad(dNSValue, dn0, dn1, dn2);
        }

        /// <summary>
        /// Newton-Gregory forward-difference quadratic through (0,F0), (1,F1), (2,F2). Example:
        /// F0=1, F1=2, F2=5 gives FPrime=1, FSeconde=2; at x=0.5 the result is 1 + 0.5 +
        /// 0.5*0.5*(-0.5)*2 = 1.25, which is x²+1.
        /// </summary>
        private double NewtonGregQuad(double dX, double dF0, double dF1, double dF2)
        {
            double dFPrime = dF1 - dF0;
            double dFSeconde = dF2 - dF1 - dFPrime;
            return dF0 + dX * dFPrime + 0.5 * dX * (dX - 1) * dFSeconde;
        }

        #endregion

        public abstract bool IsReadyToUse { get; }
    }

}
