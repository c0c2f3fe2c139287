/*
 * Reads a full-globe undulation grid stored as rows of 4-byte floats, each row bracketed by a
 * near-zero delimiter value at both ends, and serves neighbourhood lookups from a file kept open
 * for the object's lifetime. The constructor opens the file; ComputeGridLimits detects the row
 * width and count by scanning for delimiters and accepts two layouts. After that, GetNbRowsAndCols
 * maps a position to a node, and GetClosestPoints reads the 3x3 nodes around it through
 * GetValueAtWithWrap. Rows run from north to south and columns run eastward from longitude 0. The
 * same instance can cut a rectangle into the 44-byte-header format read by
 * GeoidGridBinEGM2008Based and then compare that file against itself.
 */
using System;
using System.IO;

namespace Torvoza.Common.Grid
{
    internal class GeoidGridEGM2008 : GeoidGridAbstract, IDisposable
    {
        /// <summary>
        /// Values outside -200..200 mark the data as invalid, both while probing the layout and
        /// when reading neighbours.
        /// </summary>
        const float cfMIN_GEOID = -200;        
        const float cfMAX_GEOID = 200;
        /// <summary>
        /// Upper bound on values scanned while looking for the end of the first row. It exceeds the
        /// 21602 stored values (21600 nodes plus two delimiters) of the larger accepted layout.
        /// </summary>
        const long clMaxValuesOnALine = 22000;
        bool m_ReadyToUse = false;
        /// <summary>
        /// Kept open from construction until Close so GetValueAtWithWrap can seek without reopening
        /// the file. Every lookup shares it and seeks before each read.
        /// </summary>
        Stream m_fileStream;
        BinaryReader m_binaryReader;

        /// <summary>
        /// On failure, the partly opened stream and reader are released and IsReadyToUse stays
        /// false. Failures are reported only through that flag.
        /// </summary>
        internal GeoidGridEGM2008(string FileNameAndPath)
        {            
            if (!OpenFile(FileNameAndPath))
            {
                this.Close();                
            }
        }

        /// <summary>
        /// Validates the layout with a separate short-lived reader before opening the stream that
        /// is kept.
        /// </summary>
        bool OpenFile(string FileNameAndPath)
        {
            try
            {
                if (String.IsNullOrEmpty(FileNameAndPath))
                    return false;

                this.gridFileInfo = new FileInfo(FileNameAndPath);

                if (this.gridFileInfo == null || !this.gridFileInfo.Exists)
                {
                    return false;
                }

                if (!ComputeGridLimits())
                {
                    return false;
                }

                m_fileStream = this.gridFileInfo.OpenRead();
                if (m_fileStream == null)
                {
                    return false;
                }

                m_binaryReader = new BinaryReader(m_fileStream);
                if (m_binaryReader == null)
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

        void Close()
        {
            m_ReadyToUse = false;

            if (m_binaryReader != null)
            {
                m_binaryReader.Dispose();
                m_binaryReader = null;
            }

            if (m_fileStream != null)
            {
                m_fileStream.Dispose();
                m_fileStream = null;
            }
        }

        /// <summary>
        /// Accepts only 21600 x 10801 or 8640 x 4321 nodes, both covering 0..360 by -90..90 with
        /// equal spacing. The spacings are 360/21600 = 1/60 degree and 360/8640 = 1/24 degree, and
        /// the row counts are 180*60 + 1 = 10801 and 180*24 + 1 = 4321.
        /// </summary>
        bool ComputeGridLimits()
        {
            if (this.gridFileInfo == null || !this.gridFileInfo.Exists)
            {
                return false;
            }

            try
            {
                long pLinesCount = 0;
                long pLineWidth = 0;

                using (Stream fileStream = this.gridFileInfo.OpenRead())
                {
                    using (BinaryReader binaryReader = new BinaryReader(fileStream))
                    {

                        if (!GetLinesColumnsCount(binaryReader, out pLineWidth, out pLinesCount))
                        {
                            return false;
                        }

                        if (pLineWidth != 21600 || pLinesCount != 10801)
                        {
                            if (pLineWidth != 8640 || pLinesCount != 4321)
                            {
                                return false;
                            }
                        }

                        this.m_NorthLimit = 90;
                        this.m_SouthLimit = -90;
                        this.m_WestLimit = 0;
                        this.m_EastLimit = 360;
                        this.m_EWSpacing = (360 / (double)pLineWidth);
                        this.m_NSSpacing = this.m_EWSpacing;
                        this.m_NbNSCotations = pLinesCount;
                        this.m_NbEWCotations = pLineWidth;
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans from the start for two delimiter values in a row: the closing delimiter of the
        /// first row followed by the opening one of the second. With 21600 nodes the pair is found
        /// at values 21602 and 21603, so a stored row is 21602 values, the width is 21600, and the
        /// row count is file length / 4 / 21602.
        /// </summary>
        bool GetLinesColumnsCount(BinaryReader fileReader, out long plLineWidth, out long plLinesCount)
        {
            plLineWidth = 0;
            plLinesCount = 0;
            long lCountLine = 0;
            float fValue;
            // Starts as a delimiter-like value, which is why the first value read is excluded from
            // the pair test.
            float fPrevValue = 1e-08f;
            long lUnknownCount = 0;

            fileReader.BaseStream.Seek(0, SeekOrigin.Begin);
            do
            {
                fValue = fileReader.ReadSingle();
                // An out-of-range value anywhere in the scanned prefix rejects the file.
                if (fValue < cfMIN_GEOID || fValue > cfMAX_GEOID)
                {
                    return false;
                }
                lUnknownCount += 1;
                if (lCountLine == 0 && lUnknownCount != 1 && IsDelimiterValue(fValue) && IsDelimiterValue(fPrevValue))
                {
                    lCountLine = lUnknownCount - 1;
                    break;
                }
                fPrevValue = fValue;
            } while (lUnknownCount <= clMaxValuesOnALine);

            // No pair within clMaxValuesOnALine values means no row length was found. Reading past
            // the end instead throws, which ComputeGridLimits turns into false.
            if (lCountLine == 0)
                return false;

            lUnknownCount = (this.gridFileInfo.Length / 4);
            plLineWidth = lCountLine - 2;
            plLinesCount = lUnknownCount / lCountLine;
            return true;
        }

        /// <summary>
        /// A delimiter is any nonzero value strictly within 0.000001 of zero, so a node value of
        /// exactly 0 is never taken for one.
        /// </summary>
        bool IsDelimiterValue(float fValue)
        {
            return fValue > 0 && fValue < 0.000001 || fValue < 0 && fValue > -0.000001;
        }

        /// <summary>
        /// Picks the nearest node column counted from longitude 0, clamped to 1..width-1, with an
        /// offset measured from the column before it. Example at spacing 1/24 and longitude 10.01:
        /// 240.24 rounds to column 240, and the offset is 240.24 - 239 = 1.24.
        /// </summary>
        protected override PointLocationInGrid GetNbRowsAndCols(double latitudeDegrees, double longitudeDegrees)
        {
            if (!m_ReadyToUse)
                return null;

            PointLocationInGrid p = new PointLocationInGrid();

            double lwv2 = m_NbEWCotations + 1;
            if (longitudeDegrees < this.m_WestLimit)
                longitudeDegrees += 360;

            double lp = longitudeDegrees;

            double lpRow = longitudeDegrees / this.m_EWSpacing;
            long lColumn = (long)lpRow;
            if (lpRow - lColumn >= 0.5)
                lColumn += 1;

            if (lColumn <= 0)
                lColumn = 1;

            if (lColumn >= lwv2 - 1)
                lColumn = (long)(lwv2 - 2);

            double lDx2 = (lp - this.m_EWSpacing * (lColumn - 1)) / this.m_EWSpacing;

            if (lDx2 < 0 || lDx2 > 2)
                return null;

            p.Column = (int)lColumn;           
            p.EastingWithinCell = lDx2;

            // Rows are counted from the north edge. Example at spacing 1/24 and latitude 45 with
            // 4321 rows: rowsFromSouth = 3240, so the row is 4321 - 3240 - 1 = 1080, and after the
            // flip below the offset is 1.
            double rowsFromSouth = (latitudeDegrees - this.m_SouthLimit) / this.m_NSSpacing;
            int rowFromNorth = (int)rowsFromSouth;
            rowFromNorth = (int)m_NbNSCotations - rowFromNorth - 1;

            p.Row = rowFromNorth;

            if (p.Row + 1 > m_NbNSCotations)
                p.Row -= 1;

            p.NorthingWithinCell = (latitudeDegrees - this.m_NSSpacing * ((this.m_NbNSCotations - p.Row) - 1) - this.m_SouthLimit) / this.m_NSSpacing;
            p.NorthingWithinCell = 1 - p.NorthingWithinCell;

            // An offset under 0.5 moves to the previous row, keeping the offset near the middle of
            // the 0..2 range that the 3x3 neighbourhood covers.
            if (p.NorthingWithinCell < 0.5 && p.Row > 1)
            {
                p.Row -= 1;
                p.NorthingWithinCell += 1;
            }

            if (p.NorthingWithinCell < 0 || p.NorthingWithinCell > 2)
                return null;

            // Row 0 and the last row are moved one row inward and their offsets recomputed, so a
            // row exists on each side for GetClosestPoints.
            if (p.Row == 0)
            {
                p.Row = 1;
                p.NorthingWithinCell = (latitudeDegrees - this.m_NSSpacing * ((this.m_NbNSCotations - p.Row) - 1) - this.m_SouthLimit) / this.m_NSSpacing;
                p.NorthingWithinCell = 1 - p.NorthingWithinCell;
            }

            if (p.Row == Convert.ToInt32((this.m_NbNSCotations - 1)))
            {
                p.Row = Convert.ToInt32(this.m_NbNSCotations - 2);
                p.NorthingWithinCell = (latitudeDegrees - this.m_NSSpacing * ((this.m_NbNSCotations - p.Row) - 1) - this.m_SouthLimit) / this.m_NSSpacing;
                p.NorthingWithinCell = 1 - p.NorthingWithinCell;
            }

            return p;
        }

        /// <summary>
        /// Returns the 3x3 nodes around the given row and column in row-major order: index i*3 + j
        /// holds row rowNumber-1+i, column columnNumber-1+j. Any out-of-range or delimiter value
        /// makes the whole result null, and a read that fails leaves its slot at 0.
        /// </summary>
        protected override double[] GetClosestPoints(int columnNumber, int rowNumber)
        {
            if (!m_ReadyToUse)
                return null;

            double[] adIndexes = new double[9];

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    float fValue;

                    if (GetValueAtWithWrap(((rowNumber - 1) + i), ((columnNumber - 1) + j), out fValue))
                    {
                        if (fValue < cfMIN_GEOID || fValue > cfMAX_GEOID)
                            return null;
                        if (IsDelimiterValue(fValue))
                            return null;

                        adIndexes[(i * 3 + j)] = Convert.ToDouble(fValue);
                    }
                }
            }

            return adIndexes;
        }

        bool GetValueAtWithWrap(long lLine, long lCol, out float pfVal)
        {
            pfVal = 0;

            if (!m_ReadyToUse)
                return false;

            try
            {
                long lColWithWrap = lCol;
                if (lCol < 0)
                    lCol += m_NbEWCotations;

                if (lCol >= m_NbEWCotations)
                    lColWithWrap -= m_NbEWCotations;

                long llOffset = ((m_NbEWCotations + 2) * lLine * 4) + ((lColWithWrap + 1) * 4);
                m_binaryReader.BaseStream.Seek(llOffset, SeekOrigin.Begin);
                pfVal = m_binaryReader.ReadSingle();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 0 because the data starts with a row delimiter instead of a header; offsets in
        /// GetValueAtWithWrap count from byte 0.
        /// </summary>
        protected override long FileHeaderSize
        {
            get
            {
                return 0;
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
            get { return this.m_ReadyToUse; }
        }

        #region --- IDisposable Support ---

        private bool disposedValue = false;

        /// <summary>
        /// Closes the stream and reader only when disposing is true. The flag is set either way, so
        /// later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.Close();
                }
            }

            this.disposedValue = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        #endregion

        #region --- BIN2008 Subsetting ---
        /// <summary>
        /// Returns the byte size a subset file for these whole-degree limits would have, or 0 when
        /// the limits are inverted, out of range, wider than 360 degrees or under 5 nodes on a
        /// side. Example at spacing 1/24 for 40..50 N and 0..10 E: 10*24 + 1 = 241 nodes each way,
        /// so the size is 241*241*4 + 44 = 232368 bytes.
        /// </summary>
        internal int SubsetParamsValid(int NorthLatLimitDeg, int WestLonLimitDeg, int SouthLatLimitDeg, int EastLonLimitDeg)
        {
            if (SouthLatLimitDeg >= NorthLatLimitDeg || WestLonLimitDeg >= EastLonLimitDeg)
                return 0;

            if (SouthLatLimitDeg > 90 || SouthLatLimitDeg < -90 || NorthLatLimitDeg > 90 || NorthLatLimitDeg < -90 ||
                WestLonLimitDeg > 180 || WestLonLimitDeg < -180 || EastLonLimitDeg > 180 || EastLonLimitDeg < -180)
                return 0;

            double dNorthLat = NorthLatLimitDeg;
            double dyMin = SouthLatLimitDeg;
            double dxMax = EastLonLimitDeg;
            double dxMin = WestLonLimitDeg;

            if (dNorthLat > 90)
                dNorthLat = 90;

            if (dyMin < -90)
                dyMin = -90;

            if (dxMin < -180)
                dxMin = -180;

            if (dxMax > 180)
                dxMax = 180;

            if (dxMax - dxMin > 360)
                return 0;

            if (dyMin >= dNorthLat || dxMin >= dxMax)
                return 0;

            int NbNSCotations = Convert.ToInt32(Math.Round((dNorthLat - dyMin) / this.m_NSSpacing)) + 1;
            int NbEWCotations = Convert.ToInt32(Math.Round((dxMax - dxMin) / this.m_EWSpacing)) + 1;

            if (NbNSCotations < 5 || NbEWCotations < 5)
                return 0;

            return NbNSCotations * NbEWCotations * 4 + 44;
        }

        /// <summary>
        /// Writes the subset file, reads it back through GeoidGridBinEGM2008Based and compares both
        /// grids on a sample of points. Returns the comparison totals, or null for bad limits, an
        /// exception, or a point where only one grid yields a value.
        /// </summary>
        internal SubCompRes GenerateBIN2008Subset(string FileName, int NorthLatLimitDeg, int WestLonLimitDeg, int SouthLatLimitDeg, int EastLonLimitDeg)
        {
            using (Torvoza.Common.FileHelper.FileUnlink lVarFileUnlink = new Torvoza.Common.FileHelper.FileUnlink(FileName))
            {
                try
                {
                    double dNorthLat = NorthLatLimitDeg;
                    double dyMin = SouthLatLimitDeg;
                    double dxMax = EastLonLimitDeg;
                    double dxMin = WestLonLimitDeg;

                    if (dNorthLat > 90)
                        dNorthLat = 90;

                    if (dyMin < -90)
                        dyMin = -90;

                    if (dxMin < -180)
                        dxMin = -180;

                    if (dxMax > 180)
                        dxMax = 180;

                    if (dyMin >= dNorthLat || dxMin >= dxMax)
                        return null;

                    if (dxMax - dxMin > 360)
                        return null;

                    int NbNSCotations = Convert.ToInt32(Math.Round((dNorthLat - dyMin) / this.m_NSSpacing)) + 1;
                    int NbEWCotations = Convert.ToInt32(Math.Round((dxMax - dxMin) / this.m_EWSpacing)) + 1;

                    // create the grid file
                    using (BinaryWriter bw = new System.IO.BinaryWriter(File.Open(FileName, FileMode.Create)))
                    {
                        // The header is written in the order GeoidGridBin.GetGridLimits reads it:
                        // south, west, the two spacings, then the two counts. The extra integer
                        // brings it to the 44 bytes of FileHeaderSize.
                        bw.Write(dyMin);
                        bw.Write(dxMin);
                        bw.Write(this.m_NSSpacing);
                        bw.Write(this.m_EWSpacing);
                        bw.Write(NbNSCotations);
                        bw.Write(NbEWCotations);
                        int dummy = 1;
                        bw.Write(dummy);
                        // Nodes are written northernmost row first and west to east within each
                        // row, the order GeoidGridBinEGM2008Based expects. Each longitude is
                        // folded into 0..360 for this grid, and a node with no undulation is
                        // stored as -999.
                        for (int y = NbNSCotations - 1; y >= 0; y--)
                        {
                            for (int x = 0; x < NbEWCotations; x++)
                            {
                                double dX = dxMin + this.m_EWSpacing * x;
                                if (dX < 0)
                                    dX += 360;
                                if (dX > 360)
                                    dX -= 360;
                                double? val = GetUndulation(dyMin + this.m_NSSpacing * y, dX);
                                if (val == null)
                                    val = -999;
                                bw.Write(Convert.ToSingle(val));
                            }
                        }
                    }

                    // Validate the results
                    GeoidGridBinEGM2008Based subsetGrid = new GeoidGridBinEGM2008Based();
                    if (!subsetGrid.SetGridFile(FileName))
                        return null;                    

                    System.Console.WriteLine("{0} {1} {2} {3}", subsetGrid.GridParams.NorthLimit, subsetGrid.GridParams.SouthLimit, subsetGrid.GridParams.EastLimit, subsetGrid.GridParams.WestLimit);


                    // Gives about 60 sample rows and columns per axis, with a step never below 1.
                    // For 241 nodes, 241/60 rounds to a step of 4.
                    int stepY = Convert.ToInt32(Convert.ToDouble(NbNSCotations) / 60);
                    int stepX = Convert.ToInt32(Convert.ToDouble(NbEWCotations) / 60);

                    if (stepY < 1)
                        stepY = 1;

                    if (stepX < 1)
                        stepX = 1;

                    var lVarRes = new SubCompRes();
                    for (int i = 1; i < NbNSCotations - 1; i += stepY)
                    {
                        for (int j = 1; j < NbEWCotations - 1; j += stepX)
                        {
                            // Each sample node is also probed a quarter, a half and three quarters
                            // of a spacing to the north-east, so points between nodes are compared
                            // too.
                            double[] adOffDegArr = { 0, 0.25, 0.5, 0.75 };
                            foreach (var dOffDeg in adOffDegArr)
                            {

                                double dLat = dyMin + this.m_NSSpacing * i + this.m_NSSpacing * dOffDeg;
                                double dLong = dxMin + this.m_EWSpacing * j + this.m_EWSpacing * dOffDeg;

                                // Points within one spacing of any edge of the subset are skipped.
                                if (dLat >= dNorthLat - this.m_NSSpacing || dLat < dyMin + this.m_NSSpacing
                                    || dLong >= dxMax - this.m_EWSpacing || dLong < dxMin + this.m_EWSpacing)
                                    continue;

                                if (dLong < 0)
                                    dLong += 360;

                                double? val1 = GetUndulation(dLat, dLong);
                                double? val2 = subsetGrid.GetUndulation(dLat, dLong);

                                // TotalValidatedPoints counts every compared point. Count, Total
                                // and Max cover only differences above 0.0005, and HalfCount and
                                // HalfTotal only those at the half-spacing offset.
                                lVarRes.TotalValidatedPoints++;

                                if (val1.HasValue && val2.HasValue)
                                {
                                    double dif = Math.Abs(val1.Value - val2.Value);
                                    if (dif > 0.0005)
                                    {
                                        if (dif > lVarRes.Max)
                                            lVarRes.Max = dif;
                                        lVarRes.Count += 1;
                                        lVarRes.Total += dif;

                                        if (dOffDeg == 0.5)
                                        {
                                            lVarRes.HalfCount += 1;
                                            lVarRes.HalfTotal += dif;
                                        }
                                    }
                                }
                                else if (val1.HasValue || val2.HasValue)
                                {
                                    // A value from one grid but not the other fails the whole
                                    // subset.
                                    return null;
                                }
                            }
                        }
                    }

                    {
                        // Releasing lVarFileUnlink is reached only after all comparisons pass;
                        // every early return and any exception skips it.
                        lVarFileUnlink.vRelease();
                        return lVarRes;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Comparison totals from GenerateBIN2008Subset. Total / Count gives the mean of the
        /// differences that exceeded the threshold.
        /// </summary>
        internal class SubCompRes
        {
            internal int Count { get; set; }
            internal double Max { get; set; }
            internal double Total { get; set; }
            internal int HalfCount { get; set; }
            internal double HalfTotal { get; set; }
            internal int TotalValidatedPoints { get; set; }
        }
        #endregion
    }
}
