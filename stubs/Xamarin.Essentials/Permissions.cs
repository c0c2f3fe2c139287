// Stand-in for Xamarin.Essentials.Permissions: every permission is granted (the user says yes) unless a run sets another answer with SetStatus; each check and request is recorded.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Unknown = 0,
        Denied = 1,
        Disabled = 2,
        Granted = 3,
        Restricted = 4
    }

    public static partial class Permissions
    {
        static readonly object s_Lock = new object();
        static readonly Dictionary<Type, PermissionStatus> s_Statuses = new Dictionary<Type, PermissionStatus>();
        static readonly List<string> s_Requested = new List<string>();

        /// <summary>For a run: the answer every later check and request of this permission gets.</summary>
        public static void SetStatus<TPermission>(PermissionStatus status) where TPermission : BasePermission
        {
            lock (s_Lock)
                s_Statuses[typeof(TPermission)] = status;
        }

        /// <summary>The names of the permission classes the app has asked the user for, in order.</summary>
        public static IReadOnlyList<string> Requested
        {
            get { lock (s_Lock) return s_Requested.ToArray(); }
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().RequestAsync();

        public static bool ShouldShowRationale<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().ShouldShowRationale();

        static PermissionStatus StatusOf(Type permission)
        {
            // A permission never given to SetStatus counts as Granted, whereas Essentials asks
            // Android for the real state.
            lock (s_Lock)
                return s_Statuses.TryGetValue(permission, out PermissionStatus status) ? status : PermissionStatus.Granted;
        }

        static void Record(Type permission)
        {
            lock (s_Lock)
                s_Requested.Add(permission.Name);
        }

        public abstract class BasePermission
        {
            public abstract Task<PermissionStatus> CheckStatusAsync();

            public abstract Task<PermissionStatus> RequestAsync();

            public abstract void EnsureDeclared();

            public abstract bool ShouldShowRationale();
        }

        /// <summary>On Android each permission names the manifest permissions it needs; the stand-in answers from SetStatus (granted by default).</summary>
        public class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions { get; } = new (string, bool)[0];

            public override Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(StatusOf(GetType()));

            public override Task<PermissionStatus> RequestAsync()
            {
                // Each request is recorded, even when the status is already Granted; Essentials
                // then returns Granted without asking the user.
                Record(GetType());
                return Task.FromResult(StatusOf(GetType()));
            }

            /// <summary>
            /// Empty here, whereas Essentials throws a PermissionException when a required
            /// permission is missing from the manifest.
            /// </summary>
            public override void EnsureDeclared()
            {
            }

            /// <summary>
            /// Always false here, whereas Essentials asks the activity whether to explain the
            /// permission first.
            /// </summary>
            public override bool ShouldShowRationale() => false;
        }

        public partial class Camera : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { ("android.permission.CAMERA", true) };
        }

        public partial class LocationWhenInUse : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { ("android.permission.ACCESS_COARSE_LOCATION", true), ("android.permission.ACCESS_FINE_LOCATION", true) };
        }

        public partial class LocationAlways : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { ("android.permission.ACCESS_COARSE_LOCATION", true), ("android.permission.ACCESS_FINE_LOCATION", true), ("android.permission.ACCESS_BACKGROUND_LOCATION", true) };
        }

        public partial class Microphone : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { ("android.permission.RECORD_AUDIO", true) };
        }

        public partial class Photos : BasePlatformPermission
        {
        }

        public partial class StorageRead : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { ("android.permission.READ_EXTERNAL_STORAGE", true) };
        }

        public partial class StorageWrite : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { ("android.permission.WRITE_EXTERNAL_STORAGE", true) };
        }
    }
}
