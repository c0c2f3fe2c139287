/*
 * Device settings contract that opens location, Bluetooth, privacy or power settings and reports
 * whether location or Bluetooth is enabled. Each of these checks comes in both a blocking and an
 * async form.
 */
using System.Threading.Tasks;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    public interface IDeviceSettings
    {
        void OpenLocationSettings();
        void OpenBluetoothSettings();
        void OpenPrivacySettings();
        bool IsLocationEnabled();
        Task<bool> IsLocationEnabledAsync();
        bool IsBluetoothEnabled();
        Task<bool> IsBluetoothEnabledAsync();
        void OpenPowerSettings();
    }
}
