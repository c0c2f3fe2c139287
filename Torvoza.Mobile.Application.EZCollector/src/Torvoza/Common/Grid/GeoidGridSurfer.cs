/*
 * Computes an undulation by bicubic interpolation over a 4x4 block of a regular grid stored in a
 * binary file with a 56-byte header tagged DSBB. The constructor reads the header once through
 * boReadGridFileHeader, which also copies the extent, spacing and counts into the inherited grid
 * fields; boValid then gates every later read. GetUndulation passes longitude as x and latitude as
 * y to GetCorrection. GetCorrection finds the 16 record numbers, reuses the values from the
 * previous read when the block is unchanged, and otherwise reopens the file and reads them with
 * ReadGridValue. The cache arrays are state shared between calls on the same instance.
 */
using System;
using System.IO;

namespace Torvoza.Common.Grid
{
    internal class GeoidGridSurfer : GeoidGridAbstract
    {
        /// <summary>
        /// Number of nodes in the 4x4 interpolation block.
        /// </summary>
        const int RDNAP_GRID_INTERPOL_SIZE = 16;
        /// <summary>
        /// Tolerance on the header's value range when each read value is checked.
        /// </summary>
        const double PRECISION = 0.0001;

        readonly bool boValid;
        short sXCount;
        short sYCount;
        double dMinX;
        double dMaxX;
        double dMinY;
        double dMaxY;
        double dMinVal;
        double dMaxVal;
        double dStepSizeX;
        double dStepSizeY;
        /// <summary>
        /// The 16 record numbers and values from the last successful read. A block equal to it is
        /// served without opening the file.
        /// </summary>
        readonly long[] alCachedRecordNumbers = new long[RDNAP_GRID_INTERPOL_SIZE];
        readonly float[] afCachedRecordValues = new float[RDNAP_GRID_INTERPOL_SIZE];

        /// <summary>
        /// Leaves boValid false when the file is missing or its header cannot be read.
        /// </summary>
        internal GeoidGridSurfer(string lpcszFileName)
        {
            if (File.Exists(lpcszFileName))
            {
                this.gridFileInfo = new FileInfo(lpcszFileName);

                if (this.gridFileInfo == null || !this.gridFileInfo.Exists)
                {
                    return;
                }

                if (boReadGridFileHeader())
                {
                    this.boValid = true;
                    this.alCachedRecordNumbers = new long[RDNAP_GRID_INTERPOL_SIZE];
                    this.afCachedRecordValues = new float[RDNAP_GRID_INTERPOL_SIZE];
                }
            }
        }

        #region --- Public ---

        internal bool IsValid
        {
            get
            {
                return this.boValid;
            }
        }

        #endregion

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
            get { return this.boValid; }
        }

        public override double? GetUndulation(double latitudeDegrees, double longitudeDegrees)
        {
            return GetCorrection(longitudeDegrees, latitudeDegrees);
        }

        /// <summary>
        /// Returns null when the grid is not valid, the point lies within one step of any edge, a
        /// read fails, a value lies outside the header range, or anything throws. The edge margin
        /// keeps the 4x4 block inside the grid.
        /// </summary>
        internal double? GetCorrection(double dX, double dY)
        {
            try
            {
                if (!boValid)
                {
                    return null;                   
                }

                long[] alRecordsNumber = new long[RDNAP_GRID_INTERPOL_SIZE];
                float[] af = new float[RDNAP_GRID_INTERPOL_SIZE];
                double[] adDx = new double[4];
                double[] adDy = new double[4];
                double[] adArea = new double[RDNAP_GRID_INTERPOL_SIZE];

                if (dX <= dMinX + this.dStepSizeX ||
                    dX >= dMaxX - this.dStepSizeX ||
                    dY <= dMinY + this.dStepSizeY ||
                    dY >= dMaxY - this.dStepSizeY)
                {
                    return null;
                }

                // dDx is the fraction of a step east of the node column, and dDy is one minus the
                // fraction north of the node row. Example with dMinX 0, step 0.5 and x 1.2: 2.4
                // gives dDx 0.4.
                double dDx = (dX - dMinX) / this.dStepSizeX - Math.Floor((dX - dMinX) / this.dStepSizeX);
                double dDy = 1 - (((dY - dMinY) / this.dStepSizeY) - (Math.Floor((dY - dMinY) / this.dStepSizeY)));

                // Records run row by row from dMinY, sXCount per row, so the node at or south-west
                // of the point is floor column + floor row * sXCount. With sXCount 100, column 2
                // and row 3, that is record 302.
                alRecordsNumber[5] = Convert.ToInt32(Math.Truncate((dX - dMinX) / this.dStepSizeX +
                    (Math.Floor((dY - dMinY) / this.dStepSizeY) * sXCount)));

                // Indices 0-3 are the row below, 4-7 the node's row, 8-11 the row above and 12-15
                // two rows above, each spanning one column west to two columns east.
                alRecordsNumber[0] = alRecordsNumber[5] - sXCount - 1;
                alRecordsNumber[1] = alRecordsNumber[5] - sXCount;
                alRecordsNumber[2] = alRecordsNumber[5] - sXCount + 1;
                alRecordsNumber[3] = alRecordsNumber[5] - sXCount + 2;
                alRecordsNumber[4] = alRecordsNumber[5] - 1;
                alRecordsNumber[6] = alRecordsNumber[5] + 1;
                alRecordsNumber[7] = alRecordsNumber[5] + 2;
                alRecordsNumber[8] = alRecordsNumber[5] + sXCount - 1;
                alRecordsNumber[9] = alRecordsNumber[5] + sXCount;
                alRecordsNumber[10] = alRecordsNumber[5] + sXCount + 1;
                alRecordsNumber[11] = alRecordsNumber[5] + sXCount + 2;
                alRecordsNumber[12] = alRecordsNumber[5] + 2 * sXCount - 1;
                alRecordsNumber[13] = alRecordsNumber[5] + 2 * sXCount;
                alRecordsNumber[14] = alRecordsNumber[5] + 2 * sXCount + 1;
                alRecordsNumber[15] = alRecordsNumber[5] + 2 * sXCount + 2;

                bool boRequestNewData = false;

                // Any single changed record number forces a reread of all 16.
                for (int i = 0; i < RDNAP_GRID_INTERPOL_SIZE; i++)
                {
                    if (alRecordsNumber[i] != alCachedRecordNumbers[i])
                    {
                        boRequestNewData = true;
                    }
                }

                if (boRequestNewData)
                {
                    // The file is opened for each reread instead of being kept open.
                    using (Stream fileStream = this.gridFileInfo.OpenRead())
                    {
                        using (BinaryReader binaryReader = new BinaryReader(fileStream))
                        {
                            for (int i = 0; i < RDNAP_GRID_INTERPOL_SIZE; i++)
                            {
                                float? nRTemp = ReadGridValue(binaryReader, alRecordsNumber[i]);
                                if (nRTemp == null)
                                {
                                    return null;
                                }

                                af[i] = (float)nRTemp;
                                // A value outside the header's min/max by more than PRECISION
                                // rejects the point without touching the cache.
                                if (af[i] > dMaxVal + PRECISION || af[i] < this.dMinVal - PRECISION)
                                {
                                    return null;
                                }
                            }
                        }
                    }

                    // The cache is updated only after all 16 values have been read and have passed
                    // the range check.
                    for (int i = 0; i < RDNAP_GRID_INTERPOL_SIZE; i++)
                    {
                        this.afCachedRecordValues[i] = af[i];
                        this.alCachedRecordNumbers[i] = alRecordsNumber[i];
                    }
                }
                else
                {
                    for (int i = 0; i < RDNAP_GRID_INTERPOL_SIZE; i++)
                    {
                        af[i] = this.afCachedRecordValues[i];
                    }
                }

                double dDxSquare = dDx * dDx;
                double dDxCube = dDx * dDx * dDx;
                double dDySquare = dDy * dDy;
                double dDyCube = dDy * dDy * dDy;

                // Catmull-Rom cubic convolution weights for the four columns. They sum to 1 for
                // any fraction, and at dDx 0 they are 0, 1, 0, 0, so the result equals the node
                // value.
                adDx[0] = -0.5 * dDx + dDxSquare - 0.5 * dDxCube;
                adDx[1] = 1 - 2.5 * dDxSquare + 1.5 * dDxCube;
                adDx[2] = 0.5 * dDx + 2 * dDxSquare - 1.5 * dDxCube;
                adDx[3] = -0.5 * dDxSquare + 0.5 * dDxCube;

                // Because dDy is measured downward from the row above, adDy[0] pairs with the top
                // row (indices 12-15) and adDy[3] with the bottom row (0-3). The kernel is
                // symmetric, so this gives the same result as the usual upward order.
                adDy[0] = -0.5 * dDy + dDySquare - 0.5 * dDyCube;
                adDy[1] = 1 - 2.5 * dDySquare + 1.5 * dDyCube;
                adDy[2] = 0.5 * dDy + 2 * dDySquare - 1.5 * dDyCube;
                adDy[3] = -0.5 * dDySquare + 0.5 * dDyCube;

                adArea[12] = adDx[0] * adDy[0];
                adArea[8] = adDx[0] * adDy[1];
                adArea[4] = adDx[0] * adDy[2];
                adArea[0] = adDx[0] * adDy[3];
                adArea[13] = adDx[1] * adDy[0];
                adArea[9] = adDx[1] * adDy[1];
                adArea[5] = adDx[1] * adDy[2];
                adArea[1] = adDx[1] * adDy[3];
                adArea[14] = adDx[2] * adDy[0];
                adArea[10] = adDx[2] * adDy[1];
                adArea[6] = adDx[2] * adDy[2];
                adArea[2] = adDx[2] * adDy[3];
                adArea[15] = adDx[3] * adDy[0];
                adArea[11] = adDx[3] * adDy[1];
                adArea[7] = adDx[3] * adDy[2];
                adArea[3] = adDx[3] * adDy[3];

                double dOut = 0;

                for (int i = 0; i < RDNAP_GRID_INTERPOL_SIZE; i++)
                {
                    dOut += adArea[i] * af[i];
                }

                return dOut - 0.0088;// fixed bias
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// The header holds four identifier characters (one byte each for ASCII), two Int16 node
        /// counts and six doubles: 56 bytes in all, which is where ReadGridValue starts the
        /// records. The steps divide the extent by count - 1, so the limits are the outer node
        /// positions; for example, x from 0 to 50 with 101 nodes gives a step of 0.5.
        /// </summary>
        private bool boReadGridFileHeader()
        {
            if (this.gridFileInfo == null)
            {
                return false;
            }

            try
            {
                using (Stream fileStream = this.gridFileInfo.OpenRead())
                {
                    using (BinaryReader binaryReader = new BinaryReader(fileStream))
                    {

                        string pcszFileIdentifier = "";
                        for (int i = 0; i < 4; i++)
                        {
                            char c = binaryReader.ReadChar();
                            pcszFileIdentifier = pcszFileIdentifier + c;
                        }

                        if (pcszFileIdentifier != "DSBB")
                        {
                            return false;
                        }

                        sXCount = binaryReader.ReadInt16();
                        sYCount = binaryReader.ReadInt16();
                        dMinX = binaryReader.ReadDouble();
                        dMaxX = binaryReader.ReadDouble();
                        dMinY = binaryReader.ReadDouble();
                        dMaxY = binaryReader.ReadDouble();
                        dMinVal = binaryReader.ReadDouble();
                        dMaxVal = binaryReader.ReadDouble();
                        dStepSizeX = (dMaxX - dMinX) / (sXCount - 1);
                        dStepSizeY = (dMaxY - dMinY) / (sYCount - 1);

                        m_SouthLimit = dMinY;
                        m_WestLimit = dMinX;
                        m_NorthLimit = dMaxY;
                        m_EastLimit = dMaxX;
                        m_NSSpacing = dStepSizeY;
                        m_EWSpacing = dStepSizeX;
                        m_NbNSCotations = sYCount;
                        m_NbEWCotations = sXCount;

                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Record n is at byte 56 + 4n, so record 302 is at 1264.
        /// </summary>
        private float? ReadGridValue(BinaryReader binaryReader, long lRecordNumber)
        {
            try
            {
                if (!boValid)
                {
                    return null;
                }

                if (this.gridFileInfo == null)
                {
                    return null;
                }

                long plOffset = 56 + lRecordNumber * 4;
                binaryReader.BaseStream.Seek(plOffset, SeekOrigin.Begin);

                return binaryReader.ReadSingle();
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// This override always returns null; positions are handled by GetCorrection instead.
        /// </summary>
        protected override PointLocationInGrid GetNbRowsAndCols(double latitudeDegrees, double longitudeDegrees)
        {
            return null;
        }
    }
}
