/*
 * Resolves the platform's IBluetoothAccessor once per helper through the Xamarin.Forms
 * DependencyService, and passes paired-device listing and device lookup straight to it.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Torvoza.Mobile.Library.Bluetooth
{
    public class BluetoothAccessHelper
    {
        private readonly IBluetoothAccessor m_Access = DependencyService.Get<IBluetoothAccessor>();

        public async Task<Collection<BluetoothDeviceInfo>> GetPairedDevicesAsync() => await this.m_Access.GetPairedSerialDevicesAsync();
        public IBluetoothDevice GetDevice(BluetoothDeviceInfo Info) => this.m_Access.GetDevice(Info);
    }
}
