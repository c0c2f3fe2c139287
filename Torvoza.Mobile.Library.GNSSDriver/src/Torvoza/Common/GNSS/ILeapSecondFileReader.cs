namespace Torvoza.Common.GNSS
{
    /// <summary>
    /// Reads a leap-second file line by line; Reset restarts reading from the beginning.
    /// </summary>
    public interface ILeapSecondFileReader
    {
        void Reset();
        string GetNextLine();
    }
}
