/*
 * Hands a data root out for a person to copy, then checks her copy before the root is let go. Open
 * hashes every file and grants read access to a fixed list of folders. It also creates the hand-in
 * folder and writes the record. Copy runs on her side: it sets the window folders aside, copies
 * into her folder and writes copied.json last. Verify reads the record and that report from the
 * hand-in folder and compares them file by file. Close takes the read access back. Files gives the
 * same filtered list of relative paths for hashing and for copying, so the record's and report's
 * keys match.
 */
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.Service;

// Handing the data root out to a person's own copy and taking it back.
//
// Opening a hand-out gives the person read access to the root and keeps a record of
// every file with its length and hash. Her side copies the files into her folder (the
// window's own folders set aside first, sealed values sealed again for her), and the
// copy is checked against the record before the data root is let go.
internal static class HandOut
{
    /// <summary>
    /// Written last by the copy, after every file is copied and resealed; Verify treats its absence
    /// as the copy having stopped.
    /// </summary>
    internal const string ReportName = "copied.json";
    private const string RecordName = "hand-out.json";
    /// <summary>
    /// Marker kept in the target folder while a copy runs; a later run that finds it deletes the
    /// partial copy and starts again instead of refusing.
    /// </summary>
    internal const string UnfinishedName = ".zaldaren-hand-back-unfinished.json";

    // Where the record of a hand-out is kept.
    internal static string RecordPath(string installRoot)
        => Path.Combine(AdoptionFolder.PathIn(installRoot), RecordName);

    /// <summary>
    /// Paths left out of both the record and the copy, compared case-insensitively against the
    /// backslash-separated relative paths Files builds.
    /// </summary>
    private static bool Skipped(string relative)
        => InstallActionsInbox(relative)
            || HandIn.IsRuntime(relative)
            || relative.Equals("owner.lock", StringComparison.OrdinalIgnoreCase)
            || relative.Equals("owner.lock.info", StringComparison.OrdinalIgnoreCase)
            || relative.Equals("coordinator\\state\\hand-back-opened.json", StringComparison.OrdinalIgnoreCase)
            || relative.Equals("coordinator\\state\\hand-back-unseal.request", StringComparison.OrdinalIgnoreCase)
            || relative.Equals("coordinator\\state\\hand-back-unseal-failed.json", StringComparison.OrdinalIgnoreCase);

    private static bool InstallActionsInbox(string relative)
        => WindowsInstallActions.PersonsOwnFolder(relative);

    internal static string Open(string dataRoot, string installRoot, string userSid, string id, AdoptionAccounts accounts)
        => Open(dataRoot, installRoot, userSid, id, accounts, new List<string>());

    /// <summary>
    /// The messages from the hard-link step go into said; the shorter overload discards them.
    /// </summary>
    internal static string Open(string dataRoot, string installRoot, string userSid, string id, AdoptionAccounts accounts, List<string> said)
    {
        // Normalised without a trailing separator, as Close does, so both derive the same granted
        // folder paths.
        dataRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        SecurityIdentifier user = new(userSid);
        AdoptionFolder.Prepare(installRoot);
        // Runs before any hashing, so the record describes the folder as it is after this step.
        said.AddRange(ServiceHost.SafeFolder.RemoveHardLinks(dataRoot, (Action<FileSystemInfo>?)null));

        Dictionary<string, HandInFile> files = new(StringComparer.OrdinalIgnoreCase);
        // Each file is hashed with SHA-256 as it stands now, keyed case-insensitively by its
        // relative path, the way Verify looks up the report.
        foreach (string relative in Files(dataRoot, ""))
        {
            using FileStream stream = new(Path.Combine(dataRoot, relative),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                65536,
                FileOptions.SequentialScan);
            files[relative] = new HandInFile(stream.Length, Convert.ToHexStringLower(SHA256.HashData(stream)));
        }
        // A root with no zaldaren.db at its top is refused before any access is granted or record
        // written.
        if (!files.ContainsKey("zaldaren.db"))
        {
            throw new HandInRefusedException(dataRoot + " holds no ZaldaRen store, so there is nothing to hand back.");
        }

        // Read-only rights with container and object inheritance, so the rule applies to the
        // subfolders and files beneath each granted folder.
        FileSystemAccessRule read = new(user,
            FileSystemRights.ListDirectory
                | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.ExecuteFile
                | FileSystemRights.ReadAttributes
                | FileSystemRights.ReadPermissions
                | FileSystemRights.Synchronize,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow);
        foreach (string folder in GrantedFolders(dataRoot))
        {
            ServiceHost.SafeFolder.Grant(folder, [read], dataRoot);
        }

        string handIn = HandIn.PathFor(dataRoot, id);
        HandIn.Create(handIn, user, accounts.Owner, accounts.Administrators);
        // Only opened sealed paths that are also in the record are kept. Verify checks just their
        // presence, since their copies are sealed again for the person and need not match.
        List<string> resealed = HandBackSeal.OpenedPaths(dataRoot).Where(files.ContainsKey).ToList();
        Record record = new(1, id, dataRoot, handIn, user.Value, files, resealed);
        // The record is written last, after the grants and the hand-in folder exist.
        AdoptionFolder.Write(installRoot, RecordName, JsonSerializer.Serialize(record, Json), true);
        return handIn;
    }

    /// <summary>
    /// The root itself plus three fixed subfolders, each only if it exists. Open and Close derive
    /// the list the same way.
    /// </summary>
    private static IEnumerable<string> GrantedFolders(string dataRoot)
        => new[] { "", "coordinator\\state", "coordinator\\updates", "protected-credentials" }
            .Select(folder => folder.Length == 0 ? dataRoot : Path.Combine(dataRoot, folder))
            .Where(Directory.Exists);

    /// <summary>
    /// Failures are returned as messages, not thrown. complete starts from the removed flag the
    /// hard-link step reports and is cleared by any failed revoke.
    /// </summary>
    internal static IReadOnlyList<string> Close(string dataRoot, string userSid, out bool complete, Action<FileSystemInfo>? listed = null)
    {
        dataRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        SecurityIdentifier user = new(userSid);
        List<string> said = new();
        try
        {
            bool removed;
            // If this step throws, no revoke is attempted, and the call returns with complete
            // false.
            said.AddRange(ServiceHost.SafeFolder.RemoveHardLinks(dataRoot, user, InstallActionsInbox, out removed, listed));
            complete = removed;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            complete = false;
            said.Add("The read access was not taken back from " + dataRoot + ": " + e.Message);
            return said;
        }

        // Each folder is tried on its own, so one failed revoke does not stop the rest.
        foreach (string folder in GrantedFolders(dataRoot))
        {
            try
            {
                ServiceHost.SafeFolder.Revoke(folder, user, dataRoot);
            }
            catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                complete = false;
                said.Add("The read access was not taken back from " + folder + ": " + e.Message);
            }
        }
        return said;
    }

    /// <summary>
    /// Wraps CopyBack. On a refused or failed copy it leaves abandoned.json in the report folder
    /// with the time and message, then rethrows the same exception. The clock is read once, giving
    /// the stamp for the set-aside folder.
    /// </summary>
    internal static HandIn.Filled Copy(string from, string into, string report, out string? setAside, CancellationToken stop = default, Func<DateTime>? utcNow = null, string? windowProfile = null)
    {
        setAside = null;
        try
        {
            Func<DateTime> clock = utcNow ?? (() => DateTime.UtcNow);
            return CopyBack(from, into, report, stop, clock(), out setAside, windowProfile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or HandInRefusedException)
        {
            // A failure to write the note is swallowed, so the original exception is the one that
            // propagates.
            try
            {
                string abandoned = Path.Combine(report, "abandoned.json");
                // Stamped with the real UTC time, not the injected clock.
                HandIn.WriteWhole(abandoned, JsonSerializer.Serialize(new { at = DateTime.UtcNow.ToString("o"), reason = e.Message }, Json));
            }
            catch (Exception unwritten) when (unwritten is IOException or UnauthorizedAccessException)
            {
            }
            throw;
        }
    }

    /// <summary>
    /// The same copy, without the set-aside path and with the real clock.
    /// </summary>
    internal static HandIn.Filled Copy(string from, string into, string report, CancellationToken stop = default, string? windowProfile = null)
        => Copy(from, into, report, out _, stop, null, windowProfile);

    /// <summary>
    /// Exact match only: "logs" matches, "logs\\old" does not.
    /// </summary>
    private static bool IsWindowFolder(string relative)
        => WindowFolders.Any(folder => relative.Equals(folder, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True for ancestors such as "coordinator" and "coordinator\\state", so the walk descends into
    /// them instead of refusing them.
    /// </summary>
    private static bool LeadsToWindowFolder(string relative)
        => WindowFolders.Any(folder => folder.StartsWith(relative + "\\", StringComparison.OrdinalIgnoreCase));

    private static HandIn.Filled CopyBack(string from, string into, string report, CancellationToken stop, DateTime now, out string? setAside, string? windowProfile)
    {
        from = Path.TrimEndingDirectorySeparator(Path.GetFullPath(from));
        into = Path.TrimEndingDirectorySeparator(Path.GetFullPath(into));
        string unfinished = Path.Combine(into, UnfinishedName);
        setAside = null;

        // An existing target first has its window folders moved aside. On a fresh start anything
        // else there is refused; on a resume the rest is left for the deletion below.
        if (Directory.Exists(into))
        {
            bool resuming = File.Exists(unfinished);
            setAside = SetWindowFilesAside(into, now, !resuming);
            if (resuming)
            {
                // Resume: every entry of the earlier partial copy except the marker is deleted.
                // Reparse-point directories are deleted as single entries, not recursively.
                foreach (FileSystemInfo entry in new DirectoryInfo(into).EnumerateFileSystemInfos())
                {
                    if (entry.Name.Equals(UnfinishedName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (entry is DirectoryInfo directory && !entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        directory.Delete(true);
                    }
                    else
                    {
                        entry.Delete();
                    }
                }
            }

            // Only the move's note and the marker may remain; anything else is refused, so nothing
            // is merged.
            string? other = Directory.EnumerateFileSystemEntries(into)
                .Select(Path.GetFileName)
                .FirstOrDefault(name => !string.Equals(name, "MOVED-TO-SERVICE.json", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, UnfinishedName, StringComparison.OrdinalIgnoreCase));
            if (other != null)
            {
                throw new HandInRefusedException(into + " holds " + other + " besides the note the move left: nothing is merged. Move it aside, then run this again.");
            }
        }

        List<string> files = Files(from, "").ToList();
        // Needs the total source length plus 268435456 bytes (256 MiB) free on the target's drive.
        // For example, 1024 MiB of data needs 1280 MiB free.
        long needed = files.Sum(file => new FileInfo(Path.Combine(from, file)).Length);
        long free = new DriveInfo(Path.GetPathRoot(into)!).AvailableFreeSpace;
        if (free < needed + 268435456L)
        {
            throw new HandInRefusedException($"There is not room for the copy in {into} ({needed / 1048576L} MB needed, {free / 1048576L} MB free). Nothing was copied; make room and run this again.");
        }

        Directory.CreateDirectory(into);
        // Written before any file is copied and deleted only after the report is in place, so a
        // stop anywhere in between makes the next run a resume.
        File.WriteAllText(unfinished, JsonSerializer.Serialize(new { v = 1, from = from, started = DateTimeOffset.UtcNow.ToString("o") }, Json));
        // The move's note is removed only once the copy has committed to start.
        string moved = Path.Combine(into, "MOVED-TO-SERVICE.json");
        if (File.Exists(moved))
        {
            File.Delete(moved);
        }

        Dictionary<string, HandInFile> copied = new(StringComparer.OrdinalIgnoreCase);
        long total = 0L;
        foreach (string relative in files)
        {
            HandIn.Stopped(stop);
            string to = Path.Combine(into, relative);
            // The target is opened with CreateNew, so a file already present makes the copy fail
            // instead of being overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            using FileStream source = new(Path.Combine(from, relative),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                65536,
                FileOptions.SequentialScan);
            using FileStream target = new(to, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Each file streams through a 1 MiB buffer. The hash is taken over the same bytes
            // written to the target, so the report describes what was written.
            byte[] buffer = new byte[1048576];
            long length = 0L;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                HandIn.Stopped(stop);
                hash.AppendData(buffer, 0, read);
                target.Write(buffer, 0, read);
                length += read;
            }
            // Flushed through to disk before the file is entered in the report.
            target.Flush(true);
            copied[relative] = new HandInFile(length, Convert.ToHexStringLower(hash.GetHashAndReset()));
            total += length;
        }

        HandIn.Stopped(stop);
        WindowValuesGiveBack.Result? window = null;
        // Runs after every file is copied and before the report exists, and copied is handed to
        // it. With a window profile, the callback passes the opened values to WindowValuesGiveBack
        // and keeps the result.
        HandBackSeal.Reseal(from, into, copied, (HandBackSeal.Protection?)null,
            windowProfile == null
                ? null
                : opened => window = WindowValuesGiveBack.GiveBack(opened, windowProfile, null));
        if (window != null)
        {
            HandIn.WriteWhole(Path.Combine(report, "window-values.json"),
                JsonSerializer.Serialize(new { givenBack = window.GivenBack, notGivenBack = window.NotGivenBack }, Json));
        }

        // Written under a temporary name and moved over copied.json, so the report appears whole
        // and only after the copy succeeded.
        string temporary = Path.Combine(report, "copied.json.tmp");
        File.WriteAllText(temporary, JsonSerializer.Serialize(copied, Json));
        File.Move(temporary, Path.Combine(report, ReportName), true);
        // The marker goes last; a stop before this leaves the next run resuming.
        File.Delete(unfinished);
        return new HandIn.Filled(from, copied.Count, total);
    }

    /// <summary>
    /// Walks into, collecting the window folders and descending only into their ancestors. With
    /// checkTheRest, any other entry is refused; otherwise it is ignored. The folders found are
    /// moved, keeping their relative paths, under a sibling named after into with
    /// ".before-hand-back-" and a stamp. It returns that sibling, or null when nothing moved.
    /// </summary>
    internal static string? SetWindowFilesAside(string into, DateTime now, bool checkTheRest)
    {
        into = Path.TrimEndingDirectorySeparator(Path.GetFullPath(into));
        List<string> windowFolders = new();
        Stack<string> pending = new();
        pending.Push("");
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            foreach (FileSystemInfo entry in new DirectoryInfo(current.Length == 0 ? into : Path.Combine(into, current)).EnumerateFileSystemInfos())
            {
                // Built with backslashes to match WindowFolders.
                string relative = current.Length == 0 ? entry.Name : current + "\\" + entry.Name;
                if (relative.Equals("MOVED-TO-SERVICE.json", StringComparison.OrdinalIgnoreCase)
                    || relative.Equals(UnfinishedName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Reparse-point directories count as plain entries, never descended into or moved.
                bool isFolder = entry is DirectoryInfo && !entry.Attributes.HasFlag(FileAttributes.ReparsePoint);
                if (isFolder && IsWindowFolder(relative))
                {
                    windowFolders.Add(relative);
                }
                else if (isFolder && LeadsToWindowFolder(relative))
                {
                    pending.Push(relative);
                }
                else if (checkTheRest)
                {
                    // A top entry starting with zaldaren.db or named work gets the own-data
                    // message. For example, "zaldaren.db-wal" or "work\\x" gets it; anything else
                    // gets the general one.
                    string top = relative.Split('\\')[0];
                    if (top.StartsWith("zaldaren.db", StringComparison.OrdinalIgnoreCase)
                        || top.Equals("work", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new HandInRefusedException(into + " holds ZaldaRen data of its own (" + relative + "): nothing is merged into it. Move that folder aside (or bring its work over by hand), then run this again.");
                    }
                    throw new HandInRefusedException(into + " holds " + relative + " besides the note the move left and the window's own files: nothing is merged. Move it aside, then run this again.");
                }
            }
        }

        string? aside = null;
        if (windowFolders.Count > 0)
        {
            // The stamp has second resolution; if that name is taken, -2, -3 and so on are
            // appended until a free one is found.
            string stamp = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            aside = into + ".before-hand-back-" + stamp;
            int attempt = 2;
            while (Directory.Exists(aside) || File.Exists(aside))
            {
                aside = $"{into}.before-hand-back-{stamp}-{attempt}";
                attempt++;
            }
            foreach (string folder in windowFolders)
            {
                string to = Path.Combine(aside, folder);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    Directory.Move(Path.Combine(into, folder), to);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    throw new HandInRefusedException($"{into}\\{folder} (the window's own) could not be moved aside to {aside} ({e.Message}). Close ZaldaRen, then run this again; nothing was copied.");
                }
            }
        }

        // Ancestors are taken deepest first, so "coordinator\\state" is removed before
        // "coordinator". Each goes only if empty; this runs even when nothing was set aside.
        foreach (string parent in WindowFolders
            .SelectMany(ParentsOf)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(path => path.Length))
        {
            string full = Path.Combine(into, parent);
            if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any())
            {
                Directory.Delete(full);
            }
        }
        return aside;
    }

    // Everything under a folder, for the copy's report and the verification pass
    // that follows it, without reparse points and the files that are not the
    // person's data.
    internal static IEnumerable<string> Files(string root, string relative)
    {
        // Depth-first with an explicit stack. Subfolders are pushed in reverse so they are visited
        // in listing order. A reparse point or skipped path drops its whole subtree.
        Stack<string> pending = new();
        pending.Push(relative);
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            List<string> inner = new();
            foreach (FileSystemInfo entry in new DirectoryInfo(
                current.Length == 0 ? root : Path.Combine(root, current)).EnumerateFileSystemInfos())
            {
                // Path.Combine joins with the platform separator, a backslash on Windows, which
                // Skipped's literal paths assume.
                string path = current.Length == 0 ? entry.Name : Path.Combine(current, entry.Name);
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 || Skipped(path))
                {
                    continue;
                }
                if (entry is DirectoryInfo)
                {
                    inner.Add(path);
                }
                else
                {
                    yield return path;
                }
            }
            for (int index = inner.Count - 1; index >= 0; index--)
            {
                pending.Push(inner[index]);
            }
        }
    }

    internal static string Verify(string installRoot, AdoptionAccounts accounts)
        => Verify(installRoot, accounts, out _);

    /// <summary>
    /// Any mismatch throws HandInRefusedException, and the data root is kept. notGivenBack carries
    /// at most 32 notes on window values, each cut to 500 characters.
    /// </summary>
    internal static string Verify(string installRoot, AdoptionAccounts accounts, out IReadOnlyList<string> notGivenBack)
    {
        notGivenBack = Array.Empty<string>();
        Record record = ReadRecord(installRoot);
        // The protection is applied down the hand-in folder before any of its files is read.
        ServiceHost.SafeFolder.Propagate(new DirectoryInfo(record.HandIn), HandIn.Protected(accounts.Owner, accounts.Administrators));

        // When the report is missing, the abandoned note, if any, supplies the refusal's reason.
        string report = HandIn.ReadFile(record.HandIn, ReportName, 268435456L, out _)
            ?? throw new HandInRefusedException(StoppedBecause(HandIn.ReadFile(record.HandIn, "abandoned.json", 65536L, out _)));
        Dictionary<string, HandInFile>? reported;
        try
        {
            reported = JsonSerializer.Deserialize<Dictionary<string, HandInFile>>(report, Json);
        }
        catch (JsonException e)
        {
            throw new HandInRefusedException("The person's report could not be read (" + e.Message + "); the data root was kept.");
        }

        string? values = HandIn.ReadFile(record.HandIn, "window-values.json", 65536L, out _);
        if (values != null)
        {
            try
            {
                // Blank entries are dropped. A non-string entry or a malformed note replaces the
                // whole list with one fixed message.
                notGivenBack = [.. (JsonNode.Parse(values)?["notGivenBack"]?.AsArray() ?? new JsonArray())
                    .Select(entry => entry?.GetValue<string>())
                    .Where(said => !string.IsNullOrWhiteSpace(said))
                    .Take(32)
                    .Select(said => said!.Length > 500 ? said.Substring(0, 500) + "..." : said)];
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
            {
                notGivenBack = ["The person's note of what went back into the window's profile could not be read."];
            }
        }

        // Everything needed is already read into strings, so HandIn.Remove is called before
        // comparing.
        HandIn.Remove(record.HandIn);
        // A report holding JSON null is compared as empty and fails at the first recorded file.
        Dictionary<string, HandInFile> copy = new(reported ?? new Dictionary<string, HandInFile>(), StringComparer.OrdinalIgnoreCase);
        HashSet<string> resealed = new(record.Resealed ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Each recorded file must be reported with equal length and SHA-256, compared
        // case-insensitively; resealed files only need to be present.
        foreach ((string file, HandInFile expected) in record.Files)
        {
            copy.TryGetValue(file, out HandInFile? found);
            if (resealed.Contains(file) && found != null)
            {
                continue;
            }
            if (found == null
                || found.Length != expected.Length
                || !string.Equals(found.Sha256, expected.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new HandInRefusedException(file + " is not in the person's copy as it is in " + record.DataRoot + ", so the data root was kept.");
            }
        }
        // Checked after every recorded file matched, so the report must hold exactly the recorded
        // paths. For example, 10 recorded and 11 reported fails here.
        if (copy.Count != record.Files.Count)
        {
            throw new HandInRefusedException("The person's copy holds files the data root does not, so the data root was kept.");
        }
        if (resealed.Count != 0)
        {
            return $"Every one of the {record.Files.Count} files in {record.DataRoot} is in the person's copy, unchanged but for {resealed.Count} sealed value(s), sealed again for the person.";
        }
        return $"Every one of the {record.Files.Count} files in {record.DataRoot} is in the person's copy, unchanged.";
    }

    /// <summary>
    /// A missing record, an I/O or JSON failure, or a file holding null all end in
    /// HandInRefusedException.
    /// </summary>
    internal static Record ReadRecord(string installRoot)
    {
        try
        {
            return JsonSerializer.Deserialize<Record>(
                    AdoptionFolder.Read(installRoot, RecordName)
                        ?? throw new HandInRefusedException("No data was handed out here (" + RecordPath(installRoot) + " is not there)."),
                    Json)
                ?? throw new HandInRefusedException("The hand-out record is empty.");
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            throw new HandInRefusedException("No data was handed out here (" + e.Message + ").");
        }
    }

    /// <summary>
    /// Builds Verify's refusal text from abandoned.json: its reason, trimmed and cut to 1000
    /// characters. It falls back to a fixed message when the note is missing, unreadable or has no
    /// reason.
    /// </summary>
    private static string StoppedBecause(string? abandoned)
    {
        string? reason = null;
        try
        {
            reason = abandoned == null ? null : JsonNode.Parse(abandoned)?["reason"]?.GetValue<string>();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
        }
        if (!string.IsNullOrWhiteSpace(reason))
        {
            string trimmed = reason.Trim();
            return "The person's copy stopped: "
                + (trimmed.Length > 1000 ? trimmed.Substring(0, 1000) + "..." : trimmed)
                + " The data root was kept.";
        }
        return "The person's side wrote no report of what it copied, so the data root was kept.";
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; this one instance writes and
    /// reads the record and the reports.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Relative, backslash-separated and matched case-insensitively.
    /// </summary>
    internal static readonly string[] WindowFolders = ["logs", "coordinator\\state\\Telemetry"];

    /// <summary>
    /// Yields each ancestor, deepest first: "coordinator\\state\\Telemetry" gives
    /// "coordinator\\state", then "coordinator"; "logs" gives nothing.
    /// </summary>
    internal static IEnumerable<string> ParentsOf(string folder)
    {
        int separator = folder.LastIndexOf('\\');
        while (separator > 0)
        {
            yield return folder.Substring(0, separator);
            separator = folder.LastIndexOf('\\', separator - 1);
        }
    }

    /// <summary>
    /// Open writes V as 1. Verify treats a null Resealed as empty.
    /// </summary>
    internal sealed record Record(
        int V,
        string Id,
        string DataRoot,
        string HandIn,
        string UserSid,
        Dictionary<string, HandInFile> Files,
        IReadOnlyList<string>? Resealed = null);
}
