/*
 * Holds its own copy of the bytes a serial read returned, cut to the count actually read.
 */
namespace Torvoza.Mobile.Library.Bluetooth
{
    public class SerialData
    {
        private byte[] m_abData;

        public SerialData(byte[] data, int iCount)
        {
            // Null data or a count of zero or less leaves BytesReceived null.
            if (data != null && iCount > 0)
            {
                m_abData = new byte[iCount];
                System.Buffer.BlockCopy(data, 0, m_abData, 0, iCount);
            }
        }

        public byte[] BytesReceived
        {
            get { return this.m_abData; }
        }
    }
}
