using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ZaldaRen.ServiceHost;

/// <summary>The names and default folders the service and its installer share.</summary>
internal static class ServiceNames
{
    /// <summary>Where the service keeps its data unless told otherwise.</summary>
    internal static string DefaultDataRoot => Path.Combine(ProgramData, "Dravobex", "ZaldaRen6");

    /// <summary>Where the service's programs are installed unless told otherwise.</summary>
    internal static string DefaultInstallRoot => Path.Combine(ProgramFiles, "Dravobex", "ZaldaRen6");

    /// <summary>The folder people drop their jobs into.</summary>
    internal static string JobsRoot => Path.Combine(ProgramData, "Dravobex", "ZaldaRen6 Jobs");

    /// <summary>Where ZaldaRen 5's installer put its programs.</summary>
    internal static IReadOnlyList<string> EarlierZaldaRenDefaultInstallRoots =>
    [
        Path.Combine(ProgramFiles, "Dravobex", "ZaldaRen"),
        .. Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) is { Length: > 0 } x86 ? [Path.Combine(x86, "Dravobex", "ZaldaRen")] : Array.Empty<string>(),
    ];

    // Windows's ProgramData and Program Files; where .NET runs elsewhere, the places programs
    // and their machine data go there.
    private static string ProgramData =>
        OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) : "/var/lib";

    private static string ProgramFiles =>
        OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : "/opt";

    /// <summary>
    /// The per-service SID of <c>NT SERVICE\&lt;name&gt;</c>: S-1-5-80 followed by the SHA-1 of the
    /// upper-cased service name in UTF-16, read as five little-endian sub-authorities.
    /// </summary>
    internal static SecurityIdentifier ServiceSid(string service)
    {
        var hash = SHA1.HashData(Encoding.Unicode.GetBytes(service.ToUpperInvariant()));
        var parts = Enumerable.Range(0, 5).Select(index => BitConverter.ToUInt32(hash, index * 4));
        return new SecurityIdentifier("S-1-5-80-" + string.Join('-', parts));
    }
}
