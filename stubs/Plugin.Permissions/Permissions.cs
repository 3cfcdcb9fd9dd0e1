// Stand-in for the Plugin.Permissions package, which no registry serves here: only the members RensaDex calls.
// On this headless platform every request is granted and remembered, one permission name a line,
// in permissions.txt under the LocalApplicationData folder.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions
{
    public abstract class BasePermission
    {
    }

    public class LocationPermission : BasePermission
    {
    }

    public static class CrossPermissions
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();
    }

    public class PermissionsImplementation
    {
        public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission, new()
        {
            var status = IsRemembered(NameOf<T>()) ? PermissionStatus.Granted : PermissionStatus.Denied;
            return Task.FromResult(status);
        }

        public Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new()
        {
            string name = NameOf<T>();
            if (!IsRemembered(name))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath()));
                File.AppendAllText(FilePath(), name + Environment.NewLine);
            }
            Console.WriteLine("PERMISSION " + name + " granted");
            return Task.FromResult(PermissionStatus.Granted);
        }

        // LocationPermission -> "Location"
        private static string NameOf<T>()
        {
            string name = typeof(T).Name;
            return name.EndsWith("Permission") ? name.Substring(0, name.Length - "Permission".Length) : name;
        }

        private static string FilePath()
        {
            // DoNotVerify: on Unix the plain call answers "" while the folder does not exist yet.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                                      Environment.SpecialFolderOption.DoNotVerify);
            return Path.Combine(folder, "permissions.txt");
        }

        private static bool IsRemembered(string name)
        {
            string path = FilePath();
            return File.Exists(path) && File.ReadAllLines(path).Any(line => line.Trim() == name);
        }
    }
}
