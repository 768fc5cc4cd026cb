using System.Diagnostics;

namespace ZaldaRen.ServiceHost;

/// <summary>
/// The <c>current</c> link in an install root: a directory junction on Windows, a symbolic link
/// where .NET runs elsewhere. Only a link is ever removed here, never a folder's contents.
/// </summary>
internal static class Junction
{
    /// <summary>The full path the link leads to, or null where there is no link.</summary>
    internal static string? TargetOf(string path)
    {
        var link = new DirectoryInfo(path);
        if (!link.Exists || !link.Attributes.HasFlag(FileAttributes.ReparsePoint) || link.LinkTarget is not { } target)
            return null;
        return Path.GetFullPath(target, Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(link.FullName))!);
    }

    /// <summary>Points the link at the target folder, replacing a link that was there.</summary>
    /// <exception cref="IOException">A folder that is not a link stands at the path.</exception>
    internal static void Set(string path, string target)
    {
        Remove(path);
        if (Directory.Exists(path) || File.Exists(path))
            throw new IOException(path + " is a folder, not a link, so it was not replaced.");
        target = Path.GetFullPath(target);
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateSymbolicLink(path, target);
            return;
        }

        var start = new ProcessStartInfo("cmd.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "/d", "/c", "mklink", "/J", path, target }) start.ArgumentList.Add(argument);
        using var mklink = Process.Start(start) ?? throw new IOException("mklink could not be started.");
        var said = mklink.StandardOutput.ReadToEnd() + mklink.StandardError.ReadToEnd();
        mklink.WaitForExit();
        if (mklink.ExitCode != 0)
            throw new IOException($"The junction {path} -> {target} could not be made: {said.Trim()}");
    }

    /// <summary>Removes the link itself, where there is one.</summary>
    internal static void Remove(string path)
    {
        var link = new DirectoryInfo(path);
        if (link.Exists && link.Attributes.HasFlag(FileAttributes.ReparsePoint))
            link.Delete();
        else if (!link.Exists && File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            File.Delete(path);
    }
}
