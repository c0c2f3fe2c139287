/*
 * Registers an Android implementation of IBluetoothAccessor with the Xamarin.Forms dependency
 * service through the assembly attribute below. It lists the adapter's bonded devices as name and
 * address pairs. It also wraps a chosen entry in a BluetoothDevice_Droid, which opens the
 * connection.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Library.Bluetooth.Droid.BluetoothAccess_Droid))]

namespace Torvoza.Mobile.Library.Bluetooth.Droid
{
    //--------------------------------------------------------------------------
    //--------------------------------------------------------------------------
    internal class BluetoothAccess_Droid : IBluetoothAccessor
    {
        //----------------------------------------------------------------------
        //----------------------------------------------------------------------
        public async Task<Collection<BluetoothDeviceInfo>> GetPairedSerialDevicesAsync()
        {
            // The enumeration runs on a thread-pool thread. Any exception is swallowed, so the
            // caller gets whatever entries were gathered before the failure. That can be an empty
            // collection, but never null.
            return await Task.Run(() =>
            {
                Collection<BluetoothDeviceInfo> Infos = new Collection<BluetoothDeviceInfo>();
                try
                {
                    var adapter = global::Android.Bluetooth.BluetoothAdapter.DefaultAdapter;
                    if (null == adapter) //--- No Bluetooth hardware
                        return Infos;
                    if (null != adapter.BondedDevices)
                    {
                        foreach (global::Android.Bluetooth.BluetoothDevice dev in adapter.BondedDevices)
                        {
                            // The device address becomes ConnectID, which
                            // BluetoothDevice_Droid.Connect later passes to GetRemoteDevice.
                            Infos.Add(new BluetoothDeviceInfo() { Name = dev.Name, ConnectID = dev.Address });
                        }
                    }
                }
                catch (Exception)
                {
                }

                return Infos;
            });
        }

        //----------------------------------------------------------------------
        //----------------------------------------------------------------------
        public IBluetoothDevice GetDevice(BluetoothDeviceInfo Info)
        {
            // No connection is opened here. Each call builds a separate object, so two calls with
            // the same info give independent connections.
            return new BluetoothDevice_Droid(Info);
        }
    }
}
