using System;

namespace Torvoza.Common.Matrix
{
/// <summary>
/// Dense matrix of doubles. Every size and index passes through Math.Abs, so a negative value acts
/// as its magnitude.
/// </summary>
internal class VdMat
{
	double[,] dInnerMatrix;
	int iNbRow;
	int iNbCol;

	internal int NbRows
	{
		get { return iNbRow; }
	}

	internal int NbCols
	{
		get { return iNbCol; }
	}

	/// <summary>
	/// Leaves the storage null and both sizes 0, so Resize must run before any indexing.
	/// </summary>
	internal VdMat() // Constructor
	{ }

	/// <summary>
	/// Negative sizes count as their magnitude: (-2, 3) gives a 2×3 matrix filled with dInitValue.
	/// </summary>
	internal VdMat(int iRows, int iCols, Double dInitValue)
	{
		iNbRow = Math.Abs(iRows);
		iNbCol = Math.Abs(iCols);
		dInnerMatrix = new Double[iNbRow, iNbCol];
		for (int i = 0; i < iNbRow; i++)
		{
			for (int j = 0; j < iNbCol; j++)
				dInnerMatrix[i, j] = dInitValue;
		}
	}

	internal VdMat(int iRows, int iCols)
		: this(iRows, iCols, 0)
	{ }

	/// <summary>
	/// Column vector of iRows×1 zeros, as the one-index indexer expects.
	/// </summary>
	internal VdMat(int iRows)
		: this(iRows, 1, 0)
	{ }

	#region Indexers

	/// <summary>
	/// [-1, 2] reaches [1, 2]. Either this check or the array itself ends an out-of-range index in
	/// IndexOutOfRangeException.
	/// </summary>
	internal Double this[int iRowNumber, int iColumnNumber]
	{ // Indexer declaration
		get
		{
			iRowNumber = Math.Abs(iRowNumber);
			iColumnNumber = Math.Abs(iColumnNumber);

			if ((iRowNumber > iNbRow) || (iColumnNumber > iNbCol))
				throw new IndexOutOfRangeException("Out of boundaries!");
			else
				return dInnerMatrix[iRowNumber, iColumnNumber];
		}
		set
		{
			iRowNumber = Math.Abs(iRowNumber);
			iColumnNumber = Math.Abs(iColumnNumber);

			if ((iRowNumber > iNbRow) || (iColumnNumber > iNbCol))
				throw new IndexOutOfRangeException("Out of boundaries!");
			else
				dInnerMatrix[iRowNumber, iColumnNumber] = value;
		}
	}

	/// <summary>
	/// Reads or writes column 0 of the row, for n×1 vectors.
	/// </summary>
	internal Double this[int iRowNumber]
	{ // Indexer declaration
		get
		{
			iRowNumber = Math.Abs(iRowNumber);

			if (iRowNumber > iNbRow)
				throw new IndexOutOfRangeException("Out of boundaries!");
			else
				return dInnerMatrix[iRowNumber, 0];
		}
		set
		{
			iRowNumber = Math.Abs(iRowNumber);

			if (iRowNumber > iNbRow)
				throw new IndexOutOfRangeException("Out of boundaries!");
			else
				dInnerMatrix[iRowNumber, 0] = value;
		}
	}

	/// <summary>
	/// The string is only a selector and is never read. m["", c] gets or sets column c as an
	/// NbRows×1 vector, and the setter needs value to have at least NbRows rows.
	/// </summary>
	internal VdMat this[String szAll, int iColumnNumber]
	{ // Indexer declaration
		get
		{
			VdMat vdMatRes;

			vdMatRes = new VdMat(NbRows);
			iColumnNumber = Math.Abs(iColumnNumber);
			if (iColumnNumber > iNbCol)
				throw new IndexOutOfRangeException("Out of boundaries!");
			else
			{
				for (int i = 0; i < NbRows; i++)
					vdMatRes[i] = dInnerMatrix[i, iColumnNumber];
			}
			return vdMatRes;
		}
		set
		{
			iColumnNumber = Math.Abs(iColumnNumber);
			if (iColumnNumber > iNbCol)
				throw new IndexOutOfRangeException("Out of boundaries!");
			else
			{
				for (int i = 0; i < NbRows; i++)
					dInnerMatrix[i, iColumnNumber] = value[i];
			}
		}
	}

	/// <summary>
	/// Row form: m[r, ""] is 1×NbCols, and the setter reads value[0, j] for every column.
	/// </summary>
	internal VdMat this[int iRowNumber, String szAll]
	{ // Indexer declaration
		get
		{
			VdMat vdMatRes;

			vdMatRes = new VdMat(1, NbCols);
			iRowNumber = Math.Abs(iRowNumber);
			if (iRowNumber > iNbRow)
				throw new IndexOutOfRangeException("Out of boundaries!");
			else
			{
				for (int j = 0; j < NbCols; j++)
					vdMatRes[0, j] = dInnerMatrix[iRowNumber, j];
			}
			return vdMatRes;
		}
		set
		{
			iRowNumber = Math.Abs(iRowNumber);
			if (iRowNumber > iNbRow)
				throw new IndexOutOfRangeException("Out of boundaries!");
			else
			{
				for (int j = 0; j < NbCols; j++)
					dInnerMatrix[iRowNumber, j] = value[0, j];
			}
		}
	}

	#endregion

	/// <summary>
	/// The same size keeps the contents. Any other size drops them and restarts from zeros, with no
	/// copy of the overlap.
	/// </summary>
	internal void Resize(int iNewNbRow, int iNewNbCol)
	{
		iNewNbRow = Math.Abs(iNewNbRow);
		iNewNbCol = Math.Abs(iNewNbCol);

		if ((iNewNbRow == iNbRow) && (iNewNbCol == iNbCol))
			return;

		dInnerMatrix = null;
		dInnerMatrix = new Double[iNewNbRow, iNewNbCol];
		iNbRow = iNewNbRow;
		iNbCol = iNewNbCol;
		for (int i = 0; i < iNbRow; i++)
			for (int j = 0; j < iNbCol; j++)
				dInnerMatrix[i, j] = 0;
	}

	#region Operator overloading

	/// <summary>
	/// Shapes must match, else System.Exception. A null operand throws NullReferenceException.
	/// </summary>
	public static VdMat operator +(VdMat vdMat1, VdMat vdMat2)
	{
		VdMat vdMatRes;

		if ((vdMat1.NbRows != vdMat2.NbRows) || (vdMat1.NbCols != vdMat2.NbCols))
			throw (new System.Exception("Dimension mismatch between matrices"));

		vdMatRes = new VdMat(vdMat1.NbRows, vdMat1.NbCols);
		for (int i = 0; i < vdMat1.NbRows; i++)
			for (int j = 0; j < vdMat1.NbCols; j++)
				vdMatRes[i, j] = vdMat1[i, j] + vdMat2[i, j];

		return vdMatRes;
	}

	/// <summary>
	/// Only scalar-on-the-left is declared, so write 2.0 * m.
	/// </summary>
	public static VdMat operator *(Double dValue, VdMat vdMat1)
	{
		VdMat vdMatRes;

		vdMatRes = new VdMat(vdMat1.NbRows, vdMat1.NbCols);
		for (int i = 0; i < vdMat1.NbRows; i++)
			for (int j = 0; j < vdMat1.NbCols; j++)
				vdMatRes[i, j] = vdMat1[i, j] * dValue;
		return vdMatRes;
	}

	/// <summary>
	/// Division by zero follows double rules and gives infinities or NaN, not an exception.
	/// </summary>
	public static VdMat operator /(VdMat vdMat1, Double dValue)
	{
		VdMat vdMatRes;

		vdMatRes = new VdMat(vdMat1.NbRows, vdMat1.NbCols);
		for (int i = 0; i < vdMat1.NbRows; i++)
			for (int j = 0; j < vdMat1.NbCols; j++)
				vdMatRes[i, j] = vdMat1[i, j] / dValue;
		return vdMatRes;
	}

	/// <summary>
	/// Computed as m1 + (-1)·m2, which allocates an intermediate matrix.
	/// </summary>
	public static VdMat operator -(VdMat vdMat1, VdMat vdMat2)
	{
		if ((vdMat1.NbRows != vdMat2.NbRows) || (vdMat1.NbCols != vdMat2.NbCols))
			throw (new System.Exception("Dimension mismatch between matrices"));

		return (vdMat1 + (-1) * vdMat2);
	}

	/// <summary>
	/// (r×n)·(n×c) gives r×c. The inner sizes must match.
	/// </summary>
	public static VdMat operator *(VdMat vdMat1, VdMat vdMat2)
	{
		VdMat vdMatRes;

		if (vdMat1.NbCols != vdMat2.NbRows)
			throw (new System.Exception("Dimension mismatch between matrices"));

		vdMatRes = new VdMat(vdMat1.NbRows, vdMat2.NbCols);
		for (int i = 0; i < vdMat1.NbRows; i++)
			for (int k = 0; k < vdMat2.NbCols; k++)
			{
				vdMatRes[i, k] = 0;
				for (int j = 0; j < vdMat1.NbCols; j++)
					vdMatRes[i, k] = vdMatRes[i, k] + (vdMat1[i, j] * vdMat2[j, k]);
			}

		return vdMatRes;
	}

	/// <summary>
	/// Exact element-wise comparison of doubles. Two nulls are equal; one null is not.
	/// </summary>
	public static bool operator ==(VdMat vdMat1, VdMat vdMat2)
	{
		if (ReferenceEquals(vdMat1, null) || ReferenceEquals(vdMat2, null))
			return ReferenceEquals(vdMat1, vdMat2);

		if ((vdMat1.NbRows != vdMat2.NbRows) || (vdMat1.NbCols != vdMat2.NbCols))
			return false;

		for (int i = 0; i < vdMat1.NbRows; i++)
			for (int j = 0; j < vdMat1.NbCols; j++)
				if (vdMat1[i, j] != vdMat2[i, j])
					return false;

		return true;
	}

	public static bool operator !=(VdMat vdMat1, VdMat vdMat2)
	{
		return (!(vdMat1 == vdMat2));
	}

	public override bool Equals(Object obj)
	{
		// Since I need to explicit the overidinding of the == operator then .NET
		// complians if the Equals method is not also there
		return (base.Equals(obj));
	}

	public override int GetHashCode()
	{
		// Since I got a warning telling me too
		return (base.GetHashCode());
	}

	#endregion

	/// <summary>
	/// Keeps this matrix's shape. Cells the source covers are copied and the rest set to 0, so a
	/// larger source is truncated.
	/// </summary>
	internal void Get(VdMat VdSourceMat)
	{
		for (int i = 0; i < NbRows; i++)
		{
			for (int j = 0; j < NbCols; j++)
			{
				if ((i > VdSourceMat.NbRows - 1) || (j > VdSourceMat.NbCols - 1))
					this[i, j] = 0;
				else
					this[i, j] = VdSourceMat[i, j];
			}
		}
	}

	// This part is about methods
	internal VdMat Copy()
	{
		VdMat vdTemp;

		vdTemp = new VdMat(NbRows, NbCols);
		for (int i = 0; i < NbRows; i++)
			for (int j = 0; j < NbCols; j++)
				vdTemp[i,j] = this[i, j];
		return (vdTemp);
	}

	/// <summary>
	/// A zero or too-large count means "to the edge": on a 4×4, Copy(1, 0, 2, 5) returns rows 1..3
	/// and columns 2..3 as 3×2.
	/// </summary>
	internal VdMat Copy(int iInitialRow, int iNbRowsToTake, int iInitialCol, int iNbColsToTake)
	{
		VdMat vdTemp;

		iInitialRow = Math.Abs(iInitialRow);
		iNbRowsToTake = Math.Abs(iNbRowsToTake);
		iInitialCol = Math.Abs(iInitialCol);
		iNbColsToTake = Math.Abs(iNbColsToTake);

		if ((iInitialRow > NbRows - 1) || (iInitialCol > NbCols - 1))
			throw (new System.Exception("Out of boundaries in matrix copy"));
		if ((iNbRowsToTake == 0) || (iNbRowsToTake > NbRows - iInitialRow))
			iNbRowsToTake = NbRows - iInitialRow;
		if ((iNbColsToTake == 0) || (iNbColsToTake > NbCols - iInitialCol))
			iNbColsToTake = NbCols - iInitialCol;

		vdTemp = new VdMat(iNbRowsToTake, iNbColsToTake);
		for (int i = iInitialRow; i < iInitialRow + iNbRowsToTake; i++)
			for (int j = iInitialCol; j < iInitialCol + iNbColsToTake; j++)
				vdTemp[i - iInitialRow, j - iInitialCol] = this[i, j];
		return (vdTemp);
	}

	internal Boolean boHasSameDimesionsAs(VdMat vdMat1)
	{
		return ((NbRows == vdMat1.NbRows) && (NbCols == vdMat1.NbCols));
	}

	internal VdMat Transpose()
	{
		VdMat vdMatRes;

		vdMatRes = new VdMat(NbCols, NbRows);
		for (int i = 0; i < NbRows; i++)
			for (int j = 0; j < NbCols; j++)
				vdMatRes[j, i] = dInnerMatrix[i, j];

		return (vdMatRes);
	}

	#region Matrix inversion functions
	// everything is successfull unless they return false

	internal bool LUP_crout(Int32[] aiIndex)
	{
		// Factors this matrix in place into L (unit diagonal, below) and U (diagonal and above),
		// with scaled partial pivoting. aiIndex gets the row swapped in at each step. On false the
		// matrix is already partly overwritten.
		int i, j, k, pivot = 0;
		double sum, x, xmax, val;

		if (NbRows != NbCols)
			return false;  // can't handle non-square matrix

		int iSize;

		iSize = NbRows;
		// aiIndex must have exactly NbRows entries; it is written, not read.
		if (aiIndex.Length != NbRows)
			return false;

		// create temporary array the same size as the vector
		VdMat vdVscale = new VdMat(iSize, 1);
		// For each row in the matrix scale it so the largest value is 1.
		// This ensures consistency with choices of the pivot point.
		for (i = 0; i < iSize; i++)
		{
			// Each row's scale is 1/max|a|: row (2, -8) gets 0.125, so pivots compare values
			// relative to their own row.
			xmax = 0.0;
			for (j = 0; j < iSize; j++)
			{
				val = Math.Abs(this[i, j]);
				if (val > xmax)
				{
					xmax = val;
				}
			}
			// if we found a zero row then we can't do anything
			if (xmax == 0.0)
			{
				return false;
			}
			// otherwise save the scaling value (its inverse actually)
			vdVscale[i] = 1.0 / xmax;
		}
		// for each column in the matrix
		for (j = 0; j < iSize; j++)
		{
			// for each row above the diagonal on this column
			for (i = 0; i < j; i++)
			{
				// get the current element value
				sum = this[i, j];
				// for each column upto this row
				for (k = 0; k < i; k++)
				{
					// subtract the product of that column value and the diagonal value
					sum -= this[i, k] * this[k, j];
				}
				// save the modified element value
				this[i, j] = sum;
			}
			// keep track of the largest value
			xmax = 0.0;
			// for each row below the diagonal on this column
			for (; i < iSize; i++)
			{
				// get the current element value
				sum = this[i, j];
				// for each column upto this column
				for (k = 0; k < j; k++)
				{
					// subtract the product of that column value and the diagonal value
					sum -= this[i, k] * this[k, j];
				}
				// save the modified element value
				this[i, j] = sum;
				// if this value (rescale) is larger than we've seen yet on
				// this column then update our index
				if ((x = vdVscale[i] * Math.Abs(sum)) >= xmax)
				{
					// With >=, a later row with an equal scaled value takes the pivot.
					xmax = x;
					pivot = i;
				}
			}
			// if the current diag element is not part of the pivot (largest row)
			// then we will need to swap the rows
			if (j != pivot)
			{
				// for each of the column values
				for (k = 0; k < iSize; k++)
				{
					// temporarily save the pivot row's element
					x = this[pivot, k];
					// overwrite the pivot row's element with the current row's element
					this[pivot, k] = this[j, k];
					// overwrite the current row's element with the pivot row's element
					this[j, k] = x;
				}
				// since we are changing row order (i.e. diag element)
				// we need to swap the scale values as well
				vdVscale[pivot] = vdVscale[j];
			}
			// save the order of the current row
			aiIndex[j] = pivot;
			// if our current diag element is still 0 then the entire
			// matrix is malformed
			if (this[j, j] == 0.0)
			{
				return false;
			}
			// our algorithm calls for each element in the current column
			// to be divided by the diag element. note: I modified it to
			// calc it before the loop and use the multiplication of the
			// inverse value
			if (j < iSize - 1)
			{
				x = 1.0 / this[j, j];
				for (i = j + 1; i < iSize; i++)
				{
					this[i, j] *= x;
				}
			}
		}


		return true;
	}

	// gauss solver for a system of linear equations. Given A,L,U,X and b
	// such that LU=PA (where L is a permutation of L (prod of lower col operators))
	// we want the identity
	// LUx = Ax = PPb = b
	// this function solves LUx=Pb where Pb is passed in. This function will actually
	// permute b for you so just pass in the original b. the resulting x is a matrix
	// again matching dimensions of the passed in x.
	// note: the Pb calculation will kill the values in b so don't use it after calling

	internal void Solve_LUP(Int32[] aiIndex, VdMat vdX)
	{
		// Must run on the matrix LUP_crout factored, with its aiIndex. vdX holds b on entry and x
		// on return.
		int i;
		int ii = 0, li;
		double sum;
		// While true, leading zeros of the permuted b are skipped. ii becomes the first non-zero
		// row, and later rows sum only from ii, since earlier terms add nothing.
		bool switched_b_i = true;

		int iSize;

		// PERM ORDER THE INCOMING SOLUTION MATRIX
		// forall i in 0 to n-1 { swap b[i] and b[order[i]] }
		// this builds b on the fly while the reference doesn't but it's basically a swap so
		// I'm thinking it's the same
		if (vdX.NbRows != NbRows)
			throw (new System.Exception("Result vector (X) not properly dimensioned in LU solve"));

		iSize = NbRows;
		// for all rows in the resulting vector/matrix (built in place)
		for (i = 0; i < iSize; i++)
		{
			// save which row will be used in the permutation calc
			li = aiIndex[i];
			// store one of the values into the current row
			sum = vdX[li];
			// overwrite the source in the permutation row with the current row
			vdX[li] = vdX[i];
			// this is a special case I think. the index array values up to the
			// first permutation row must be 0 if we are to take advantage of that fact
			// since we did a swap and are worried about the b value coming in (I think)
			// we then switch to the general purpose dot product algo
			if (!switched_b_i)
			{
				for (int jj = ii; jj < i; jj++)
					sum -= this[i, jj] * vdX[jj];
			}
			else if (sum != 0.0)
			{
				// if we've run into a non-zero index array item then we can start
				// to optimize and only do dot products on the part of the row
				// between diagonal and last zero value
				switched_b_i = false;
				ii = i;
			}
			// overwrite the current vdX row with the permutation value
			vdX[i] = sum;
		}

		// SOLVE UX=B FOR X BY BACKWARD SUBSTITUTION

		// for all rows in reverse and not inclusive of 0 (iterate over rows)
		for (i = iSize; i > 0; i--)
		{
			// copy the current vdX row value
			sum = vdX[i - 1];
			// for all columns in the current row from diagonal to last (iterate over columns)
			for (ii = i; ii < iSize; ii++)
			{
				// subtract the product of the current matrix value in this row and this column
				// with the current vdX value
				sum -= this[i - 1, ii] * vdX[ii];
			}
			// divide the vdX value by the diagonal for this row
			vdX[i - 1] = sum / this[i - 1, i - 1];
		}
	}

	/// <summary>
	/// Replaces this square matrix by its inverse, solving for one unit column at a time. On false
	/// it holds partial factors, not the original.
	/// </summary>
	internal bool Invert()
	{
		int j;
		VdMat A0, x, b;
		Int32[] aiOrders;

		A0 = new VdMat(NbRows, NbCols);
		aiOrders = new Int32[(NbRows)];
		if (!LUP_crout(aiOrders))
			return (false);

		x = new VdMat(NbRows, 1);
		for (j = 0; j < NbRows; j++)
		{
			// clear the column so we can build up the b (order matters)
			for (int i = 0; i < NbRows; i++)
				x[i] = 0;

			x[j] = 1; // put a 1 in the current column
			Solve_LUP(aiOrders, x);
			for (int i = 0; i < NbRows; i++)
				A0[i, j] = x[i];
		}
		// Copied back only after every column is solved, because Solve_LUP reads the factors from
		// this matrix.
		for (int i = 0; i < NbRows; i++)
			for (int z = 0; z < NbRows; z++)
				this[i, z] = A0[i, z];
		return (true);
	}
	#endregion

    /// <summary>
    /// Works in the current shape: a non-square matrix gets ones on its leading diagonal.
    /// </summary>
    internal void Identity()
    {
        for (int i = 0; i < iNbRow; i++)
        {
            for (int j = 0; j < iNbCol; j++)
            {
                if (i == j)
                    dInnerMatrix[i, j] = 1;
                else
                    dInnerMatrix[i, j] = 0;

            }
        }
    }

    /// <summary>
    /// Values are rounded to whole numbers, so range 0..10 gives integers 0..10. The same seed
    /// always gives the same matrix.
    /// </summary>
    internal void RandomMatrix(Double dMinValue, Double dMaxValue, int iSeed)
    {
        Random random1;
        random1 = new Random(iSeed);
        for (int i = 0; i < iNbRow; i++)
        {
            for (int j = 0; j < iNbCol; j++)
            {
                dInnerMatrix[i, j] = Math.Round(((dMaxValue - dMinValue) * random1.NextDouble() + dMinValue), 0);
            }
        }
    }

}
}
