using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service;

/// <summary>The machine-wide support switch: <c>ZaldaRen.Service.exe support on</c>,
/// <c>off</c> and <c>status</c>. The switch is a small record file in the data root's state folder
/// that holds until its granted instant; an unreadable record holds nothing.
/// <para>Each action turns the record first and then repoints the support-read handoff
/// (<c>handoff.json</c> in the support service's state directory, owned by Administrators and the
/// local system) at the record this action wrote, so a failure before the repoint leaves the read
/// record where it was. A left-over start-up pointer file is removed on every turn.</para>
/// </summary>
internal static class SupportSwitch
{
    /// <summary>The switch record's file name in the data root's <c>coordinator\state</c>.</summary>
    internal const string RecordFileName = "support-access.json";
    /// <summary>The start-up pointer's file name beside the record.</summary>
    internal const string PointerFileName = "support-access-location.json";
    /// <summary>The support-read handoff's file name in the support state directory.</summary>
    internal const string HandoffFileName = "handoff.json";
    /// <summary>The most a record can be - the agent never writes more, and a reader refuses larger.</summary>
    internal const int MaximumRecordBytes = 4096;
    /// <summary>The most the start-up handoff file can be - bigger than a record, but still
    /// refusable as noise.</summary>
    private const int MaximumHandoffBytes = 65536;
    /// <summary>Every instant the support switch writes: UTC to whole milliseconds.</summary>
    private const string InstantFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    /// <summary>How long the switch may be on at one time: 30 days. <c>--days</c> counts within
    /// this span, never past it.</summary>
    internal static readonly TimeSpan Duration = TimeSpan.FromDays(30);

    /// <summary>The record span: <c>ExpiresAt - EnabledAt</c> is exactly 7 days;
    /// ``GrantedUntil`` sits at most <see cref="Duration"/> after ``EnabledAt``.</summary>
    internal static readonly TimeSpan RecordSpan = TimeSpan.FromDays(7);

    /// <summary>The file name of the note that remembers what the support service reads.</summary>
    internal const string ReadsNoteFileName = "support-service-reads.json";

    /// <summary>The most <c>--days</c> can mean: <see cref="Duration"/> counted in whole days.</summary>
    internal static int MaximumDays => (int)Duration.TotalDays;

    /// <summary>The support service's state directory under the common application data folder.</summary>
    internal static string DefaultSupportStateDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dravobex", "ZaldaRen.Support");

    /// <summary>How long a restart of the ZaldaRen support service may take.</summary>
    internal static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(30);

    /// <summary>ISO 8601 UTC to milliseconds - <c>Z</c>, whole seconds impossible.</summary>
    private static readonly Regex Instant = new(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}\.\d{3}Z$", RegexOptions.CultureInvariant);

    /// <summary>The switch record's path for a data root.</summary>
    internal static string RecordPath(string dataRoot)
    {
        var path = Path.GetFullPath(Path.Combine(dataRoot, "coordinator\\state", RecordFileName));
        return path;
    }

    /// <summary>The pointer file's path for a data root - see <see cref="PointerFileName"/>.</summary>
    internal static string PointerPath(string dataRoot)
    {
        var path = Path.GetFullPath(Path.Combine(dataRoot, "coordinator\\state", PointerFileName));
        return path;
    }

    private static void RefuseLinkedState(string dataRoot) =>
        SafeFolder.RefuseLinkOnTheWay(dataRoot, Path.Combine(dataRoot, "coordinator\\state"));

    /// <summary>Parses a switch record: ``null`` is an untidy record, which holds nothing.
    /// ``schema_version`` must be 1, the record is not longer than ``MaximumRecordBytes``, extra
    /// keys are ignored, and the instants must be ISO 8601 UTC to milliseconds (``Instant``).
    /// A record without ``granted_until`` is granted until it expires.</summary>
    internal static Window? Parse(string text)
    {
        // Counts UTF-16 characters before any JSON work, so an oversized string is refused without
        // being parsed.
        if (text.Length > MaximumRecordBytes)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // The version has to be the number 1. A string "1", or any other value, makes the
            // record hold nothing.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema_version", out var version)
                || version.ValueKind != JsonValueKind.Number
                || version.GetDouble() != 1)
            {
                return null;
            }

            if (ReadInstant(root, "enabled_at") is not { } enabled
                || ReadInstant(root, "expires_at") is not { } declaredExpiry)
            {
                return null;
            }
            // A grant key that is present but malformed rejects the whole record rather than
            // falling back to the expiry. Only a missing key means "granted until it expires".
            return !root.TryGetProperty("granted_until", out _)
                ? new Window(enabled, declaredExpiry, declaredExpiry)
                : ReadInstant(root, "granted_until") is { } granted
                    ? new Window(enabled, declaredExpiry, granted)
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>One of the record's instants, or ``null`` if it is not in the accepted format:
    /// the exact ISO 8601 UTC shape, a parseable instant, and canonical format/re-format.</summary>
    private static DateTimeOffset? ReadInstant(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var text = value.GetString();
        // The shape regex, the exact parse and the re-format must all agree. Re-formatting the
        // parsed value has to give back the same text, so only the one canonical spelling of an
        // instant is accepted.
        return !Instant.IsMatch(text!)
            || !DateTimeOffset.TryParseExact(
                text, InstantFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? null
            : Format(parsed) != text ? null : (DateTimeOffset?)parsed;
    }

    /// <summary>An instant as the switch record carries it: UTC, to whole milliseconds.</summary>
    private static string Format(DateTimeOffset instant) =>
        instant.UtcDateTime.ToString(InstantFormat, CultureInfo.InvariantCulture);

    /// <summary>Whether a parsed switch is in force right now: enabled -> expires is exactly
    /// <see cref="RecordSpan"/>, the grant reaches at least the expiry and at most
    /// <see cref="Duration"/> past enabled, and ``now`` is in ``[EnabledAt, GrantedUntil)``.</summary>
    internal static bool InForce(Window? window, DateTimeOffset now) =>
        window is not null
        && window.ExpiresAt - window.EnabledAt == RecordSpan
        && window.GrantedUntil >= window.ExpiresAt
        && window.GrantedUntil - window.EnabledAt <= Duration
        && now >= window.EnabledAt
        && now < window.GrantedUntil;

    /// <summary>Reads one switch record file: its text and parse, or ``null`` when there is no
    /// usable record - absent, oversized, unreadable, unparseable, or not in force at ``now``
    /// (see <see cref="InForce"/>).</summary>
    internal static (string Text, Window Window)? ReadInForce(string path, DateTimeOffset now)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaximumRecordBytes)
            {
                return null;
            }
            // The length is checked again after reading, because the file can grow between the
            // size check and the read.
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length > MaximumRecordBytes)
            {
                return null;
            }
            // The decoder is strict, so invalid UTF-8 throws ArgumentException, which is caught
            // below and read as no record.
            var text = new UTF8Encoding(false, true).GetString(bytes);
            return Parse(text) is { } window && InForce(window, now) ? (text, window) : null;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The record's text for a turn of <c>support on</c> at ``now`` for ``days`` days.
    /// ``now`` is cut to whole milliseconds; ``GrantedUntil`` is that instant plus ``days``, the
    /// expiry is the earlier of the grant and <see cref="RecordSpan"/> from now, and the record is
    /// enabled <see cref="RecordSpan"/> before its expiry.</summary>
    /// <exception cref="ArgumentException">Days outside 1..<see cref="MaximumDays"/></exception>
    internal static string RecordFor(DateTimeOffset now, int days)
    {
        // Zero, negative and over-30 values are refused before anything is computed or written.
        if (days is < 1 || days > MaximumDays)
        {
            throw new ArgumentException(
                $"--days must be a whole number from 1 to {MaximumDays}. Got: {days}");
        }
        var at = now.ToUniversalTime();
        var millisecond = TimeSpan.FromMilliseconds(1).Ticks;
        // Drops sub-millisecond ticks so the written instants survive the record's own round-trip
        // check. With 10,000 ticks per millisecond, 123,456,789 UTC ticks become 123,450,000.
        var window = new DateTimeOffset(at.UtcTicks - at.UtcTicks % millisecond, TimeSpan.Zero);
        var grant = window + TimeSpan.FromDays(days);
        // Worked numbers: for days = 3, grant and expiry are both now + 3 d, and enabled is
        // written as now - 4 d, so expires - enabled is still exactly 7 d. For days = 20, expiry
        // is now + 7 d, enabled is now and grant is now + 20 d. Either way InForce accepts the
        // record the moment it is written.
        var expiry = grant < window + RecordSpan ? grant : window + RecordSpan;
        return JsonSerializer.Serialize(
                   new Dictionary<string, object>
                   {
                       ["schema_version"] = 1,
                       ["enabled_at"] = Format(expiry - RecordSpan),
                       ["expires_at"] = Format(expiry),
                       ["granted_until"] = Format(grant),
                   })
               + "\n";
    }

    /// <summary>Writes the record: a fresh file beside the target, written through to disk, then
    /// one rename, so a reader sees the record once or not at all.</summary>
    internal static void WriteRecord(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, MaximumRecordBytes, FileOptions.WriteThrough))
            {
                stream.Write(Encoding.UTF8.GetBytes(text));
            }
            // The rename replaces any existing record in one step. A reader sees either the old
            // record or the new one.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // This only finds the temp file when writing or the rename failed. After a successful
            // move the temp name no longer exists.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>The start-up pointer's target, or ``null``: absent, oversized, unreadable, not
    /// version 1, without a string ``switchFile``, or naming anything but a fully-qualified local
    /// path to a switch record.</summary>
    internal static string? ReadPointer(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaximumRecordBytes)
            {
                return null;
            }
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject node
                || node["v"] is not JsonValue versionNode
                || !versionNode.TryGetValue<int>(out var version)
                || version != 1
                || node["switchFile"] is not JsonValue pointerNode
                || !pointerNode.TryGetValue<string>(out var target))
            {
                return null;
            }
            // A pointer is only followed to a fully-qualified local file named like the switch
            // record. UNC paths and other file names give null.
            return LocalRecordPath(target) ? Path.GetFullPath(target) : null;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>A fully-qualified local path whose file is the support switch by name.</summary>
    private static bool LocalRecordPath(string path) => !string.IsNullOrWhiteSpace(path)
        && Path.IsPathFullyQualified(path)
        && !path.StartsWith("\\\\", StringComparison.Ordinal)
        && string.Equals(Path.GetFileName(path), RecordFileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The support-read handoff: its document and its ``switchFile``. Absent, oversized,
    /// unreadable, not a JSON object, or a ``switchFile`` that is not a fully-qualified local path
    /// string -> ``null``.</summary>
    private static SupportHandoff? ReadHandoff(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaximumHandoffBytes)
            {
                return null;
            }
            if (JsonNode.Parse(File.ReadAllBytes(path)) is not JsonObject node
                || node["switchFile"] is not JsonValue pointerNode
                || !pointerNode.TryGetValue<string>(out var target)
                || !Path.IsPathFullyQualified(target)
                || target.StartsWith("\\\\", StringComparison.Ordinal))
            {
                return null;
            }

            return new SupportHandoff(node, target);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Rewrites the handoff's ``switchFile`` to the record this action just wrote,
    /// leaving every other field intact. Returns whether the pointer changed.</summary>
    private static bool Repoint(string handoffPath, SupportHandoff? handoff, string record, bool applyAcl)
    {
        // Skips rewriting when the handoff is unreadable or already names this record, so an
        // unreadable file is never replaced.
        if (handoff is null || SamePath(handoff.SwitchFile, record))
        {
            return false;
        }

        // The parsed document, not a typed projection of it: every other field rides along and
        // only the pointer leaf moves.
        var document = (JsonObject)handoff.Value.DeepClone();
        // Only this key is replaced. Every other field of the cloned document is written back as
        // it was read.
        document["switchFile"] = record;
        WriteHandoff(handoffPath, Encoding.UTF8.GetBytes(document.ToJsonString()), applyAcl);
        return true;
    }

    /// <summary>Rewrites the handoff file: a fresh file beside the target - with the
    /// Administrators-plus-SYSTEM ACL when ``applyAcl`` is set - flushed, then one rename.</summary>
    internal static void WriteHandoff(string path, byte[] bytes, bool applyAcl)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // With applyAcl set, the protected ACL is attached when the file is created, so the
            // handoff never exists even briefly with inherited access.
            using var stream = applyAcl
                ? new FileInfo(temp).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, MaximumRecordBytes, FileOptions.WriteThrough, HandoffSecurity())
                : new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, MaximumRecordBytes, FileOptions.WriteThrough);
            stream.Write(bytes);
            // Pushes the bytes to disk before the rename, so the renamed file is never empty or
            // partial after a crash.
            stream.Flush(flushToDisk: true);
            // The temp file is open with FileShare.None, so it has to be closed before File.Move
            // can rename it.
            stream.Close();
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>The handoff's ACL - Administrators (owner) + SYSTEM with full control, no
    /// inheritance.</summary>
    internal static FileSecurity HandoffSecurity()
    {
        // S-1-5-32-544 is the well-known Administrators group and S-1-5-18 is the local system
        // account.
        var administrators = new SecurityIdentifier("S-1-5-32-544");
        var security = new FileSecurity();
        // Protection without preserving inheritance means only the two rules below apply. Nothing
        // is inherited from the folder.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(administrators);
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-18"), FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }

    /// <summary>Adopts what the support service reads into the data root's record: the start-up
    /// pointer's target, or failing that the handoff's target. When that is another place, its
    /// record in force is copied here (or the record here removed), the pointer is removed and the
    /// handoff is repointed at the record here.</summary>
    /// <remarks>Order is load-bearing: the record first, the read handoff last, so a failure before
    /// the repoint leaves the readable record where it was.</remarks>
    internal static SupportSwitchResult HandOver(
        string dataRoot, string supportStateDirectory, DateTimeOffset now, bool applyAcl, ISupportServiceControl? service = null)
    {
        // Refuses a data root whose state path passes through a link before any file in it is read
        // or written.
        RefuseLinkedState(dataRoot);
        var record = RecordPath(dataRoot);
        var handoffPath = HandoffPath(supportStateDirectory);
        // A readable start-up pointer takes precedence. The handoff's target is used only when
        // there is no usable pointer, and the data root's own record is used when neither names
        // anything.
        var one = ReadPointer(PointerPath(dataRoot));
        var handoff = ReadHandoff(handoffPath);
        if (one is null)
        {
            one = handoff?.SwitchFile ?? record;
        }
        if (!SamePath(one, record))
        {
            // What the service really reads - restoring it only counts if it is in force.
            if (ReadInForce(one, now) is { } directive)
            {
                WriteRecord(record, directive.Text);
            }
            else
            {
                DeleteRecord(record);
            }
        }
        // Removal is best-effort. A pointer that cannot be deleted does not stop the repoint.
        TryDeleteFile(PointerPath(dataRoot));
        // Runs after the record is settled, so the service is only ever pointed at a record that
        // is already in its final state.
        var repointed = Repoint(handoffPath, handoff, record, applyAcl);
        // Reports the adopted place only when it differed from the record here. A same-place
        // adoption leaves nothing behind.
        var left = SamePath(one, record) ? null : Path.GetFullPath(one);
        return Noted(Describe(record, now, service ?? new WindowsSupportService(), handoffPath, handoff, repointed, left), handoff);
    }

    /// <summary><c>ZaldaRen.Service.exe support on</c>: writes the record for <c>now + days</c>;
    /// a switch the handoff named before is reported in the result and left on disk untouched.
    /// The read handoff is repointed last.</summary>
    internal static SupportSwitchResult SwitchOn(string dataRoot, string supportStateDirectory, DateTimeOffset now, int days, bool applyAcl, ISupportServiceControl? service = null)
    {
        RefuseLinkedState(dataRoot);
        var record = RecordPath(dataRoot);
        var handoffPath = HandoffPath(supportStateDirectory);
        var window = RecordFor(now, days);
        var handoff = ReadHandoff(handoffPath);
        // The record is written before the handoff is touched. If writing throws, the handoff
        // still names whatever it named before.
        WriteRecord(record, window);
        TryDeleteFile(PointerPath(dataRoot));
        var repointed = Repoint(handoffPath, handoff, record, applyAcl);
        // The previously named switch file is reported but never deleted or altered.
        var left = handoff is not null && !SamePath(handoff.SwitchFile, record) ? Path.GetFullPath(handoff.SwitchFile) : null;
        return Noted(Describe(record, now, service ?? new WindowsSupportService(), handoffPath, handoff, repointed, left), handoff);
    }

    /// <summary><c>ZaldaRen.Service.exe support off</c>: the record goes, the start-up pointer
    /// goes, and the read handoff is pointed back at the record's place. A restart is needed when
    /// the handoff named another switch.</summary>
    internal static SupportSwitchResult SwitchOff(string dataRoot, string supportStateDirectory, DateTimeOffset now, bool applyAcl, ISupportServiceControl? service = null)
    {
        RefuseLinkedState(dataRoot);
        var record = RecordPath(dataRoot);
        var handoffPath = HandoffPath(supportStateDirectory);
        var handoff = ReadHandoff(handoffPath);
        DeleteRecord(record);
        string? left = null;
        // Pointer first, then handoff. The first candidate that is not this record wins, and later
        // ones are ignored.
        foreach (var candidate in new[] { ReadPointer(PointerPath(dataRoot)), handoff?.SwitchFile })
        {
            if (candidate is not null && !SamePath(candidate, record) && left is null)
            {
                left = Path.GetFullPath(candidate);
            }
        }
        TryDeleteFile(PointerPath(dataRoot));
        var repointed = Repoint(handoffPath, handoff, record, applyAcl);
        // The service still reads the other switch until it restarts, even when the repoint itself
        // wrote nothing, for example when the handoff could not be rewritten.
        var handbackNeedsRestart = handoff is not null && !SamePath(handoff.SwitchFile, record);
        return Noted(Describe(record, now, service ?? new WindowsSupportService(), handoffPath, handoff, repointed || handbackNeedsRestart, left), handoff);
    }

    /// <summary><c>ZaldaRen.Service.exe support status</c>: the switch as it stands - on or
    /// off, until when - with no files changed, and whether the handoff names this record
    /// (``Agrees``).</summary>
    internal static SupportSwitchResult Status(string dataRoot, string supportStateDirectory, DateTimeOffset now, ISupportServiceControl? service = null)
    {
        var record = RecordPath(dataRoot);
        var handoffPath = HandoffPath(supportStateDirectory);
        var result = Describe(record, now, service ?? new WindowsSupportService(), handoffPath, ReadHandoff(handoffPath), restartNeeded: false, leftBehind: null);
        // Agrees is false when the handoff is unreadable or absent, not only when it names another
        // file.
        return result with { Agrees = result.SupportServiceReads is { } reads && SamePath(reads, record) };
    }

    /// <summary>The read handoff's path in the support state directory.</summary>
    private static string HandoffPath(string supportStateDirectory) => Path.Combine(supportStateDirectory, HandoffFileName);

    /// <summary>Restarts the ZaldaRen support service so it reads the switch. An absent service
    /// is reported as absent rather than failed, and a restart that does not complete is reported
    /// in the message.</summary>
    internal static SupportSwitchResult RestartSupportService(SupportSwitchResult result, ISupportServiceControl service)
    {
        // An absent service is never asked to restart. It is reported as absent, and no reads note
        // is written.
        if (service.State() == "absent")
        {
            return result with { Restarted = false, SupportService = "absent" };
        }

        var restarted = service.Restart(RestartWait);
        var stateAfter = service.State();
        // Only applies to off. With the switch on, a stopped service is still a failure to
        // restart.
        if (!restarted && !result.On && stateAfter is "absent" or "stopped")
        {
            // With the switch off, a service that ended up stopped has withdrawn; that counts
            // as done.
            restarted = true;
        }
        if (!restarted)
        {
            return result with
            {
                Restarted = false,
                SupportService = stateAfter,
                Message = result.Message + $" The ZaldaRen support service did not restart within {RestartWait.TotalSeconds:0} s;"
                    + $" restart it (or this computer) for it to read {result.Record}.",
            };
        }

        // Confirmed only when the handoff, as it was described, names this record. Otherwise the
        // message claims the restart but not what is read.
        var confirmed = result.SupportServiceReads is { } reads && SamePath(reads, result.Record);
        WriteReadsNote(result.Record, result.SupportServiceReads);
        return result with
        {
            Restarted = true,
            RestartNeeded = false,
            SupportService = stateAfter,
            Message = OnOrOff(result)
                + (confirmed
                    ? $" in {result.Record}; the ZaldaRen support service was restarted and reads it."
                    : $" in {result.Record}; the ZaldaRen support service was restarted."),
        };
    }

    /// <summary>Which turns restart the support service: never ``status``; the others when asked,
    /// and ``off`` also on its own when the result says a restart is needed.</summary>
    internal static bool RestartWanted(string action, bool restartAsked, SupportSwitchResult result) =>
        action != "status" && (restartAsked || action == "off" && result.RestartNeeded);

    /// <summary>Remembers this action's read-handoff result, then returns the result unchanged:
    /// with a restart pending, the handoff's previous target is what the service still reads.</summary>
    private static SupportSwitchResult Noted(SupportSwitchResult result, SupportHandoff? handoff)
    {
        // With a restart pending, the running service still reads the handoff's earlier target, so
        // that target is noted rather than the newly written one. With no handoff, the note is
        // removed.
        var reads = handoff is null ? null : result.RestartNeeded ? Path.GetFullPath(handoff.SwitchFile) : result.SupportServiceReads;
        WriteReadsNote(result.Record, reads);
        return result;
    }


    /// <summary>Remembers what the ZaldaRen support service reads its switch file from, beside
    /// the record, and removes the note when that is unknown. Best-effort.</summary>
    internal static void WriteReadsNote(string record, string? reads)
    {
        var note = Path.Combine(Path.GetDirectoryName(record)!, ReadsNoteFileName);
        try
        {
            if (reads is null)
            {
                // An unknown read target clears the note rather than leaving a possibly wrong one
                // behind.
                TryDeleteFile(note);
                return;
            }
            var temp = note + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The note is written to a temp name and renamed, so a reader never sees a
            // half-written note. Failures are swallowed, so the note can lag behind the switch.
            File.WriteAllText(temp, new JsonObject { ["v"] = 1, ["reads"] = reads, ["record"] = record, ["at"] = DateTimeOffset.UtcNow.ToString("o") }.ToJsonString());
            File.Move(temp, note, overwrite: true);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // best-effort
        }
    }

    /// <summary>Describes the switch without changing it: where it is, whether it is in force, when
    /// it ends, and what the ZaldaRen support service reads its switch file from - the handoff
    /// as it is now on disk, or the one read earlier in the action when it cannot be read again.</summary>
    private static SupportSwitchResult Describe(
        string record, DateTimeOffset now, ISupportServiceControl service, string handoffPath, SupportHandoff? handoff, bool restartNeeded, string? leftBehind)
    {
        // On is decided only by the record at this path being in force now. What the service reads
        // does not affect it.
        var window = ReadInForce(record, now)?.Window;
        // The handoff is re-read after the action so the report reflects any repoint. If the
        // re-read fails, the copy read at the start of the action stands in. The result stays null
        // only when there was no handoff to begin with.
        var reads = handoff is null ? null : System.IO.Path.GetFullPath((ReadHandoff(handoffPath) ?? handoff).SwitchFile);
        var supportService = service.State();
        var result = new SupportSwitchResult(
            window is not null, window?.GrantedUntilText, record, supportService,
            reads, restartNeeded, leftBehind, "", null, null, null);
        // Sentence up front: the first words say what the switch is now.
        var sentence = OnOrOff(result);
        // The choice of message follows the priority of the branches: an unreadable handoff is
        // reported first, then a missing service, then a pending restart, then whether the handoff
        // names this record.
        var message = handoff is null
            ? File.Exists(handoffPath)
                ? $"{sentence} in {record}; the ZaldaRen support service's start-up file ({handoffPath}) could not be read, so it was left as it is."
                : supportService == "absent"
                    ? $"{sentence} in {record}. ZaldaRen's own support commands work; administrator scripts need the ZaldaRen support"
                        + " service, which ZaldaRen.Service.exe support on installs (run it as an administrator or as SYSTEM), as does the Settings switch in a ZaldaRen window."
                    : $"{sentence} in {record}; the ZaldaRen support service has no start-up file, so there was nothing to point at it."
            : restartNeeded
                ? $"{sentence} in {record}; the ZaldaRen support service reads it after it is restarted"
                    + " (ZaldaRen.Service.exe support repoint --restart)."
            : reads is not null && SamePath(reads, record)
                ? $"{sentence} in {record}, which the ZaldaRen support service reads."
                : $"{sentence} in {record}; the ZaldaRen support service reads {reads}.";
        return result with { Message = message };
    }

    /// <summary>The sentence's start: off, or on until the instant coverage runs to.</summary>
    private static string OnOrOff(SupportSwitchResult result) =>
        result.On
            ? "Support access is on until " + result.ExpiresAt
            : "Support access is off";

    /// <summary>Deletes the record; an absent file means the switch is already off.</summary>
    private static void DeleteRecord(string record)
    {
        if (File.Exists(record))
        {
            // Unlike the pointer removal, this delete lets I/O failures propagate, so an off that
            // cannot remove the record stops before the repoint.
            File.Delete(record);
        }
    }

    /// <summary>Deletes a best-effort file - a stale pointer or a reads note - and says whether it
    /// is gone (absent already counts); I/O and permission refusals read as not gone.</summary>
    private static bool TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            // An absent file counts as deleted, so callers can run this unconditionally.
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Two paths name the same place: fully-qualified, a trailing separator dropped, and
    /// compared case-insensitively.</summary>
    internal static bool SamePath(string left, string right) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
        StringComparison.OrdinalIgnoreCase);

    /// <summary>A parsed switch record: <paramref name="EnabledAt"/>, the record's own
    /// <paramref name="ExpiresAt"/>, and <paramref name="GrantedUntil"/>, the instant coverage
    /// runs to.</summary>
    internal sealed record Window(DateTimeOffset EnabledAt, DateTimeOffset ExpiresAt, DateTimeOffset GrantedUntil)
    {
        /// <summary><paramref name="GrantedUntil"/> as the switch record carries it: UTC to
        /// whole milliseconds.</summary>
        internal string GrantedUntilText => Format(GrantedUntil);
    }

    /// <summary>The on-disk support-read handoff: its document, whose every other field a repoint
    /// preserves, and its ``switchFile``.</summary>
    /// <param name="Value">The handoff document. The repoint rewrites only the pointer leaf.</param>
    /// <param name="SwitchFile">The switch file the handoff names.</param>
    private sealed record SupportHandoff(JsonObject Value, string SwitchFile);
}
