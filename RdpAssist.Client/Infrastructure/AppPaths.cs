/*
 * Defines the machine-wide data folder under the common application data directory and the file
 * paths built from it, and prepares that folder. Ensure must run before anything writes there: it
 * creates the root, replaces its access list with one granting full control to LocalSystem and
 * Administrators, then creates the log folder so it inherits that list.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace RdpAssist.Client.Infrastructure;

public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RdpAssist");

    public static string DeviceFile => Path.Combine(Root, "device.json");
    public static string SystemStateFile => Path.Combine(Root, "system-state.json");
    public static string ControllerCleanupFile => Path.Combine(Root, "controller-cleanup.json");
    public static string LogDir => Path.Combine(Root, "logs");

    public static void Ensure()
    {
        var di = Directory.CreateDirectory(Root);
        var ds = new DirectorySecurity();
        // True blocks inheritance from the parent, and false drops inherited rules instead of
        // copying them, so the two rules below are the whole list.
        ds.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            ds.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        di.SetAccessControl(ds);
        Directory.CreateDirectory(LogDir);
    }
}
