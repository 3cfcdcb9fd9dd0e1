// Stand-in for the Xamarin.Essentials package, whose served build throws on this platform: only the members RensaDex calls.
// The current version is the entry assembly's informational version, without any "+build" suffix.
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        public static string CurrentVersion
        {
            get
            {
                string version = Assembly.GetEntryAssembly()?
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (string.IsNullOrEmpty(version))
                    return "1.0.0";
                int plus = version.IndexOf('+');
                return plus >= 0 ? version.Substring(0, plus) : version;
            }
        }
    }
}
