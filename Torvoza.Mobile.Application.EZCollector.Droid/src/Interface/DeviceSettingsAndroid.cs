/*
 * Dependency-service implementation that opens system settings screens and reports whether GPS and
 * Bluetooth are on. Each settings screen is launched from the application context with the NewTask
 * flag, which Android requires when an activity is started from outside an activity.
 */
using System;
using System.Threading.Tasks;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Android.Content;
using Android.Locations;
using Android.Bluetooth; 

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Application.EZCollector.Droid.Interface.DeviceSettingsAndroid))]

namespace Torvoza.Mobile.Application.EZCollector.Droid.Interface
{
    public class DeviceSettingsAndroid : IDeviceSettings
    {
        public void OpenLocationSettings()
        {
            var intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
            intent.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(intent);
        }

        public void OpenBluetoothSettings()
        {
            // Uses the general wireless settings action rather than a Bluetooth-specific one.
            var intent = new Intent(Android.Provider.Settings.ActionWirelessSettings);
            intent.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(intent);
        }

        public bool IsLocationEnabled()
        {
            // Returns false when no location manager is available.
            LocationManager lm = (LocationManager)Android.App.Application.Context.GetSystemService(Context.LocationService);

            if (lm == null)
            {
                return false;
            }

            // Only the GPS provider is checked, so a device with network location on and GPS off
            // reports false.
            return lm.IsProviderEnabled(LocationManager.GpsProvider);
        }

        public Task<bool> IsLocationEnabledAsync()
        {
            throw new NotImplementedException();
        }

        public bool IsBluetoothEnabled()
        {
            var btManager = Android.App.Application.Context.GetSystemService(Context.BluetoothService) as BluetoothManager;
            var btAdapter = btManager.Adapter;

            // A null adapter, as on a device without Bluetooth hardware, reports false.
            return btAdapter != null ? btAdapter.IsEnabled : false; 
        }

        public Task<bool> IsBluetoothEnabledAsync()
        {
            throw new NotImplementedException();
        }

        public void OpenPrivacySettings()
        {
            // Uses the raw action string for the privacy settings screen.
            var intent = new Intent("android.settings.PRIVACY_SETTINGS");
            intent.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(intent);
        }

        public void OpenPowerSettings()
        {
            throw new NotImplementedException();
        }
    }
}
