// Stand-in for the Plugin.Permissions package, which no registry serves here: only the members RensaDex calls.
namespace Plugin.Permissions.Abstractions
{
    public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }
}
