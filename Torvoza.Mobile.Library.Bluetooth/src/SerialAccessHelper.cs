/*
 * Does for wired serial ports what the Bluetooth helper does for paired devices. A platform
 * ISerialAccessor from the DependencyService lists ports and opens ISerialDevice instances, which
 * connect synchronously and exchange SerialData.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Torvoza.Mobile.Library.Bluetooth
{
    #region serial port

    public class SerialAccessHelper  {

        private readonly ISerialAccessor m_Access = DependencyService.Get<ISerialAccessor>();
        /// <summary>
        /// If the accessor is null, the port list comes back empty and GetDevice returns null
        /// instead of throwing.
        /// </summary>
        public Collection<SerialDeviceInfo> GetAvailableSerialPorts() => m_Access?.GetAvailablePorts() ?? new Collection<SerialDeviceInfo>();
        public ISerialDevice GetDevice(SerialDeviceInfo info) => m_Access?.GetDevice(info);

    }
    public interface ISerialAccessor
    {
        Collection<SerialDeviceInfo> GetAvailablePorts();

        ISerialDevice GetDevice(SerialDeviceInfo Info);
    }

    public interface ISerialDevice : IDisposable
    {

        bool Connect();

        void Disconnect();

        bool Connected();

        SerialData ReceiveData();

        void SendData(byte[] buffer, int iBytesToSend);
    }

    #endregion serial port

    public class SerialDeviceInfo
    {
        public string Name
        {
            get { return Id; }
        }

        /// <summary>
        /// Name simply returns Id, so a default-constructed info shows as COM3 at 115200 baud.
        /// </summary>
        public string Id { get; set; } = "COM3";

        public int BaudRate { get; set; } = 115200;

        public override string ToString()
        {
            return Name;
        }
    }
}
