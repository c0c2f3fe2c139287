/*
 * Dependency-service wrapper that checks and requests Bluetooth access through Xamarin.Essentials
 * with a custom permission type. That type lists the scan and connect permissions, both marked as
 * runtime permissions. Essentials therefore checks or requests them together and returns one
 * combined status.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Torvoza.Mobile.Application.EZCollector.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Application.EZCollector.Droid.Interface.BluetoothPermissionAndroid))]

namespace Torvoza.Mobile.Application.EZCollector.Droid.Interface
{
    public class BluetoothPermissionAndroid : IBluetoothPermission
    {
        async Task<PermissionStatus> IBluetoothPermission.CheckStatusAsync()
        {
            return await Permissions.CheckStatusAsync<BluetoothAndroid12Permission>();
        }

        async Task<PermissionStatus> IBluetoothPermission.RequestAsync()
        {
            return await Permissions.RequestAsync<BluetoothAndroid12Permission>();
        }
    }

    public class BluetoothAndroid12Permission : Xamarin.Essentials.Permissions.BasePlatformPermission
    {
        /// <summary>
        /// Built fresh on each read. BluetoothScan and BluetoothConnect are runtime permissions
        /// defined from Android 12 (API 31), so both go through the runtime prompt.
        /// </summary>
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
        {
            get
            {
                var permissions = new System.Collections.Generic.List<(string androidPermission, bool isRuntime)>();

                permissions.Add((Android.Manifest.Permission.BluetoothScan, true)); 
                permissions.Add((Android.Manifest.Permission.BluetoothConnect, true));

                return permissions.ToArray(); 
            }
        }
    }
}
