using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using ZaldaRen.Stubs.Windows;

namespace ZaldaRen.Service;

/// <summary>What the machine record says: where the data and the programs are, and the version.</summary>
internal sealed record MachineRecordValues(string DataRoot, string InstallRoot, string? Version);

/// <summary>
/// The machine record, a registry key under HKLM only administrators may change. Where .NET runs
/// without a registry (the hive is null), the folder-backed stand-in keeps the same key.
/// </summary>
internal static class MachineRecordRegistry
{
    private const string DataRootName = "DataRoot";
    private const string InstallRootName = "InstallRoot";
    private const string VersionName = "Version";

    /// <summary>The record, or null when there is none naming both roots.</summary>
    internal static MachineRecordValues? Read(RegistryKey? hive, string path)
    {
        if (hive is null)
            return MachineRecordFolder.Read(path) is { } values ? From(name => values.GetValueOrDefault(name)) : null;
        using var key = hive.OpenSubKey(path);
        return key is null ? null : From(name => key.GetValue(name) as string);
    }

    private static MachineRecordValues? From(Func<string, string?> value) =>
        value(DataRootName) is { Length: > 0 } dataRoot && value(InstallRootName) is { Length: > 0 } installRoot
            ? new MachineRecordValues(dataRoot, installRoot, value(VersionName))
            : null;

    /// <summary>Writes the record into a key that belongs to <paramref name="owner"/>, which only
    /// administrators and the system may change and everyone may read.</summary>
    internal static void Write(RegistryKey? hive, string path, MachineRecordValues values, SecurityIdentifier owner)
    {
        var named = new Dictionary<string, string>
        {
            [DataRootName] = values.DataRoot,
            [InstallRootName] = values.InstallRoot,
        };
        if (values.Version is not null) named[VersionName] = values.Version;
        if (hive is null)
        {
            MachineRecordFolder.Write(path, named);
            return;
        }

        var security = new RegistrySecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(owner);
        foreach (var sid in new[] { "S-1-5-32-544", "S-1-5-18" })
            security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(sid), RegistryRights.FullControl,
                InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier("S-1-5-32-545"), RegistryRights.ReadKey,
            InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        using var key = hive.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree)
            ?? throw new IOException(@"HKLM\" + path + " could not be made.");
        key.SetAccessControl(security);
        foreach (var (name, value) in named) key.SetValue(name, value, RegistryValueKind.String);
    }

    /// <summary>Notes the version in use in the record.</summary>
    internal static void SetVersion(RegistryKey? hive, string path, string version)
    {
        if (hive is null)
        {
            MachineRecordFolder.Write(path, new Dictionary<string, string> { [VersionName] = version });
            return;
        }
        using var key = hive.OpenSubKey(path, writable: true) ?? throw new IOException(@"HKLM\" + path + " is not there.");
        key.SetValue(VersionName, version, RegistryValueKind.String);
    }

    /// <summary>Removes the key; null when it is gone, else why it is not.</summary>
    internal static string? Remove(RegistryKey? hive, string path)
    {
        try
        {
            if (hive is null) MachineRecordFolder.Delete(path);
            else hive.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return @"The machine record HKLM\" + path + " could not be removed (" + exception.Message + ").";
        }
    }

    /// <summary>
    /// Moves an earlier key's record to this one, unless this one holds a record already, then
    /// removes the earlier key. Null when there was no earlier key; otherwise what was done.
    /// </summary>
    internal static string? MoveLegacy(RegistryKey? hive, string legacyPath, string path, SecurityIdentifier owner)
    {
        var earlier = Read(hive, legacyPath);
        var there = hive is null ? MachineRecordFolder.Read(legacyPath) is not null : KeyExists(hive, legacyPath);
        if (!there) return null;
        var kept = Read(hive, path);
        if (kept is null && earlier is not null) Write(hive, path, earlier, owner);
        if (Remove(hive, legacyPath) is { } problem) throw new IOException(problem);
        return kept is null && earlier is not null
            ? @"The machine record was moved from HKLM\" + legacyPath + @" to HKLM\" + path + "."
            : @"The earlier machine record HKLM\" + legacyPath + " was removed; HKLM\\" + path + " stays as it was.";
    }

    private static bool KeyExists(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(path);
        return key is not null;
    }
}
