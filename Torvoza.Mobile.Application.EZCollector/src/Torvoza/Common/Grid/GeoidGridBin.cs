/*
 * Reads a binary grid whose 44-byte header gives the south-west corner, the two spacings and the
 * two node counts, and maps a latitude and longitude to a base row, a base column and fractional
 * offsets inside that grid. SetGridFile must succeed before the grid is used. It reads the header
 * through GetGridLimits and only then raises the ready flag that IsReadyToUse reports. Both
 * classes fill and read the inherited limit, spacing and count fields. GeoidGridBinEGM2008Based
 * reads the same header but counts rows from the north, matching files stored north row first,
 * such as those GenerateBIN2008Subset writes.
 */
using System;
using System.IO;

namespace Torvoza.Common.Grid
{
    class GeoidGridBin : GeoidGridAbstract
    {
        /// <summary>
        /// Stays false until a header has been read and validated. Each SetGridFile call clears it
        /// first, so a failed call leaves the grid reported as not ready even if an earlier file
        /// had loaded.
        /// </summary>
        bool m_ReadyToUse = false;

        internal GeoidGridBin()
        {
        }

        /// <summary>
        /// Returns true only when the path is non-empty, the file exists and its header passes
        /// GetGridLimits. Any exception also yields false.
        /// </summary>
        internal bool SetGridFile(string binFilePath)
        {
            try
            {
                m_ReadyToUse = false;

                if (String.IsNullOrEmpty(binFilePath))
                {
                    this.gridFileInfo = null;
                    return false;
                }

                this.gridFileInfo = new FileInfo(binFilePath);

                if (this.gridFileInfo == null || !this.gridFileInfo.Exists)
                {
                    return false;
                }

                if (!GetGridLimits())
                {
                    return false;
                }

                m_ReadyToUse = true;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the header in order: south limit, west limit, north-south spacing, east-west
        /// spacing (both taken as absolute values), north-south count and east-west count. It then
        /// derives the opposite limits; for example, south 40, spacing 1/24 and 241 rows give north
        /// 40 + 240/24 = 50. Reading a file shorter than the header throws, which becomes false.
        /// </summary>
        bool GetGridLimits()
        {
            if (this.gridFileInfo == null || !this.gridFileInfo.Exists)
            {
                return false;
            }

            try
            {
                using (Stream fileStream = this.gridFileInfo.OpenRead())
                {
                    using (BinaryReader binaryReader = new BinaryReader(fileStream))
                    {
                        m_SouthLimit = binaryReader.ReadDouble();
                        m_WestLimit = binaryReader.ReadDouble();
                        m_NSSpacing = Math.Abs(binaryReader.ReadDouble());
                        m_EWSpacing = Math.Abs(binaryReader.ReadDouble());
                        m_NbNSCotations = binaryReader.ReadInt32();
                        m_NbEWCotations = binaryReader.ReadInt32();

                        m_NorthLimit = m_SouthLimit + Convert.ToDouble(m_NbNSCotations - 1) * m_NSSpacing;
                        m_EastLimit = m_WestLimit + Convert.ToDouble(m_NbEWCotations - 1) * m_EWSpacing;
                    }
                }

                if (m_NorthLimit == 0 && m_SouthLimit == 0 && m_WestLimit == 0 && m_EastLimit == 0)
                {
                    return false;
                }

                // A zero spacing would make the row and column arithmetic in GetNbRowsAndCols
                // divide by zero.
                if (m_NSSpacing == 0 || m_EWSpacing == 0)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the base column and row counting from the west and south edges, with offsets
        /// measured from the node before them. Example with west 0, spacing 0.5 and longitude 1.2:
        /// 2.4 + 1 = 3.4 gives column 3 and offset (1.2 - 1.0)/0.5 = 0.4. That offset is under 0.5,
        /// so the column becomes 2 and the offset 1.4. Returns null when an offset ends outside
        /// 0..2.
        /// </summary>
        protected override PointLocationInGrid GetNbRowsAndCols(double latitudeDegrees, double longitudeDegrees)
        {
            PointLocationInGrid p = new PointLocationInGrid();

            // A longitude below the west limit is shifted by 360 degrees, so a negative longitude
            // can fall into a grid given in the 0 to 360 range.
            if (longitudeDegrees < this.m_WestLimit)
                longitudeDegrees += 360;

            p.Column = (int)((longitudeDegrees - m_WestLimit) / m_EWSpacing + 1);
            // Steps back when column + 2 would pass the node count, so a node remains east of the
            // chosen one.
            if ((p.Column + 2) > this.m_NbEWCotations)
                p.Column -= 1;

            p.EastingWithinCell = (longitudeDegrees - m_EWSpacing * (p.Column - 1) - m_WestLimit) / m_EWSpacing;
            if (p.EastingWithinCell < 0.5 && p.Column > 1)
            {
                p.Column -= 1;
                p.EastingWithinCell += 1;
            }

            if (p.EastingWithinCell < 0 || p.EastingWithinCell > 2)
                return null;

            p.Row = (int)((latitudeDegrees - m_SouthLimit) / m_NSSpacing + 1);
            if ((p.Row + 2) > this.m_NbNSCotations)
                p.Row -= 1;

            p.NorthingWithinCell = (latitudeDegrees - m_NSSpacing * (p.Row - 1) - m_SouthLimit) / m_NSSpacing;

            if (p.NorthingWithinCell < 0.5 && p.Row > 1)
            {
                p.Row -= 1;
                p.NorthingWithinCell += 1;
            }

            if (p.NorthingWithinCell < 0 || p.NorthingWithinCell > 2)
                return null;

            return p;
        }

        /// <summary>
        /// 44 bytes: four doubles, two node counts and one further 4-byte integer.
        /// GenerateBIN2008Subset writes that integer after the counts, while GetGridLimits reads
        /// only the first 40 bytes.
        /// </summary>
        protected override long FileHeaderSize
        {
            get
            {
                return 44;
            }
        }

        protected override bool HaveDummy
        {
            get
            {
                return false;
            }
        }

        public override bool IsReadyToUse
        {
            get { return m_ReadyToUse; }
        }
    }

    /// <summary>
    /// Uses the same header as GeoidGridBin, but rows are stored north first. A row is therefore
    /// found on a global pole-to-pole lattice counted from the north pole, then shifted by the
    /// lattice rows lying above this grid's north limit.
    /// </summary>
    class GeoidGridBinEGM2008Based : GeoidGridBin
    {
        protected override PointLocationInGrid GetNbRowsAndCols(double latitudeDegrees, double longitudeDegrees)
        {
            PointLocationInGrid p = new PointLocationInGrid();

            // Longitudes are brought into the grid's range by one turn in either direction.
            if (longitudeDegrees < this.m_WestLimit)
                longitudeDegrees += 360;

            if (longitudeDegrees > this.m_EastLimit)
                longitudeDegrees -= 360;

            // The column is the nearest node to the longitude (rounded, not truncated), clamped to
            // 1..NbEW-2 so that both neighbours exist. The offset is then measured from the node
            // before it.
            double lpRow = (longitudeDegrees - this.m_WestLimit) / this.m_EWSpacing;
            int lp = (int)lpRow;
            if (lpRow - lp > 0.5)
                lp += 1;

            p.Column = lp;

            if (p.Column <= 0)
                p.Column = 1;

            if (p.Column >= (this.m_NbEWCotations - 1))
                p.Column = (int)(this.m_NbEWCotations - 2);

            p.EastingWithinCell = (longitudeDegrees - this.m_EWSpacing * (p.Column - 1) - this.m_WestLimit) / this.m_EWSpacing;

            if (p.EastingWithinCell < 0 || p.EastingWithinCell > 2)
                return null;

            // Rows on a pole-to-pole lattice with this spacing; a spacing of 1/24 degree gives
            // 180*24 + 1 = 4321.
            int gridSizeOnY = (int)(180 / m_NSSpacing) + 1;

            // Example with spacing 1/24 and latitude 45: rowsFromSouth = 135*24 = 3240, so
            // rowFromNorth = 4321 - 3240 - 1 = 1080, which is 45 degrees below the pole.
            double rowsFromSouth = (latitudeDegrees - ((-90))) / this.m_NSSpacing;
            int rowFromNorth = (int)rowsFromSouth;
            rowFromNorth = gridSizeOnY - rowFromNorth - 1;

            if (rowFromNorth <= 0)
                rowFromNorth = 1;

            if (rowFromNorth >= (gridSizeOnY - 1))
                rowFromNorth = gridSizeOnY - 2;

            // Offset from the lattice node south of the row, flipped so it grows southward. For
            // latitude 45, which lies exactly on row 1080, it is 0 before the flip and 1 after.
            double northingInCell = (latitudeDegrees - this.m_NSSpacing * ((gridSizeOnY - rowFromNorth) - 1) - (-90)) / this.m_NSSpacing;
            northingInCell = 1 - northingInCell;

            if (northingInCell < 0.5 && rowFromNorth > 1)
            {
                rowFromNorth -= 1;
                northingInCell += 1;
            }

            // Lattice rows north of this grid. With north limit 50 and spacing 1/24 that is 40*24
            // = 960, so latitude 45 lands on grid row 1080 - 960 = 120.
            int rowsAboveGrid = (int)((90 - m_NorthLimit) / this.m_NSSpacing);

            p.Row = rowFromNorth - rowsAboveGrid;
            p.NorthingWithinCell = northingInCell;

            // A row clamped to the first or last usable row has its offset recomputed from this
            // grid's own south limit and node count instead of from the global lattice.
            if (p.Row <= 0)
            {
                p.Row = 1;
                p.NorthingWithinCell = (latitudeDegrees - this.m_NSSpacing * (this.m_NbNSCotations - (p.Row) - 1) - this.m_SouthLimit) / this.m_NSSpacing;
                p.NorthingWithinCell = 1 - p.NorthingWithinCell;
            }

            if (p.Row >= (this.m_NbNSCotations - 1))
            {
                p.Row = (int)(this.m_NbNSCotations - 2);
                p.NorthingWithinCell = (latitudeDegrees - this.m_NSSpacing * (this.m_NbNSCotations - (p.Row) - 1) - this.m_SouthLimit) / this.m_NSSpacing;
                p.NorthingWithinCell = 1 - p.NorthingWithinCell;
            }

            if (p.NorthingWithinCell < 0 || p.NorthingWithinCell > 2)
                return null;

            return p;
        }
    }
}
