using System.Security.Principal;

namespace ZaldaRen.ServiceHost;

/// <summary>Whether this process runs as an administrator, elevated.</summary>
internal static class Elevation
{
    /// <summary>
    /// True only on Windows, for a token in the local Administrators group: elsewhere there is no
    /// Windows administrator to be, and the verbs that need one say so.
    /// </summary>
    internal static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
