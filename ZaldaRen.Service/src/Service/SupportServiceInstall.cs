using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZaldaRen.Service;

/// <summary>
/// Ensures the remote-support <b>service</b>, not only the switch, for the window the caller already holds.
/// The switch record is the authority; nothing here grants, extends or remembers anything.
/// </summary>
internal static class SupportServiceInstall
{
    /// <summary>
    /// What the ZaldaRen service writes into its state directory once support is switched on: this
    /// installation's credential and display name, which seed the support service's start-up file.
    /// </summary>
    internal const string SeedFileName = "support-service-seed.json";

    /// <summary>
    /// The folder the support service's program is shipped in, beside this program or in the installation's
    /// current copy.
    /// </summary>
    internal const string ProgramFolder = "support-agent";

    /// <summary>
    /// The file name of the support service's program, inside ProgramFolder where it ships and
    /// under Program Files where it is installed.
    /// </summary>
    internal const string ProgramName = "ZaldaRen.SupportService.exe";

    /// <summary>The largest seed this will read.</summary>
    private const int MaximumSeedBytes = 32 * 1024;

    /// <summary>The support service's enrollment record in its state directory.</summary>
    internal const string EnrollmentFileName = "enrollment.json";

    /// <summary>What the service writes beside an enrollment once this installation's own support step completed.</summary>
    internal const string MarkerFileName = "service-enrollment.json";

    private static readonly string[] UnfinishedEnrollmentFiles =
        ["zaldaren-setup.json", "bootstrap.db", "execution.db"];

    /// <summary>The prefixes of the hand-off folders, which the sweep looks for.</summary>
    internal const string InstallFolderPrefix = "support-install-";
    internal const string ReplaceFolderPrefix = "support-replace-";

    /// <summary>
    /// How long a hand-off folder may exist before the next sweep removes it. On the success path the folder is
    /// removed as soon as the installer has run, so anything left is one that could not be deleted then.
    /// </summary>
    internal static readonly TimeSpan HandoffFolderStaleAge = TimeSpan.FromHours(1);

    /// <summary>The pause before a failed delete of a hand-off folder is tried once more.</summary>
    internal static readonly TimeSpan HandoffDeleteRetryPause = TimeSpan.FromSeconds(0.5);

    /// <summary>The longest one run of the installer is waited for.</summary>
    internal static readonly TimeSpan InstallWait = TimeSpan.FromMinutes(3);

    /// <summary>How long a switch-on waits for the ZaldaRen service to write the seed.</summary>
    internal static readonly TimeSpan SeedWait = TimeSpan.FromSeconds(30);

    /// <summary>How long the installed service is given to enroll for this installation.</summary>
    internal static readonly TimeSpan VerifyWait = TimeSpan.FromSeconds(60);

    /// <summary>How long the service must have been running and enrolled before that is taken as settled.</summary>
    internal static readonly TimeSpan VerifySettle = TimeSpan.FromSeconds(6);

    /// <summary>The installer's answer for a failed install, the one answer that is run again.</summary>
    internal const int InstallFailedCode = 12;

    /// <summary>At most this many runs of the installer while it answers <see cref="InstallFailedCode"/>.</summary>
    internal const int InstallAttempts = 3;

    /// <summary>The pause between runs, to let Windows' commit of the first one finish.</summary>
    internal static readonly TimeSpan InstallRetryPause = TimeSpan.FromSeconds(10);

    /// <summary>Keeps replacements of the support service, from any process, to one at a time.</summary>
    private const string RefreshMutexName = "Global\\ZaldaRen.SupportServiceRefresh";

    /// <summary>
    /// The customer and installation support ids a ZaldaRen 6 installation credential names, read from the
    /// credential's own claims. Null for anything that is not such a credential.
    /// </summary>
    internal static SupportTarget TargetOf(string credential)
    {
        try
        {
            var parts = credential.Split('.');
            // A credential must have exactly three non-empty dot-separated parts. The claims part
            // is capped at 16 KiB before anything is decoded.
            if (parts.Length != 3 || parts.Any(part => part.Length == 0) || parts[1].Length > 16 * 1024)
            {
                return null;
            }
            // The claims part is base64url. It maps back to standard base64 and is padded to a
            // multiple of 4. A 22-character part gets "==" and a 24-character part gets none.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            if (JsonNode.Parse(Convert.FromBase64String(payload)) is not JsonObject claims)
            {
                return null;
            }
            string Value(string name) => claims[name] is JsonValue value && value.TryGetValue(out string text) ? text : null;
            if (Value("product_id") != "zaldaren" || Value("product_generation") != "v6")
            {
                return null;
            }
            var installation = Value("installation_id");
            if (installation is null || !Guid.TryParseExact(installation, "D", out _))
            {
                return null;
            }
            var ledger = Value("ledger_id");
            if (ledger is null || !Regex.IsMatch(ledger, "^[A-Za-z0-9_-]{12,256}$"))
            {
                return null;
            }
            // An "exp" claim must be present as an integer, though its value is not compared with
            // the time here.
            if (claims["exp"] is not JsonValue expiry || !expiry.TryGetValue(out long _))
            {
                return null;
            }

            return new SupportTarget(SupportId("customer", "zaldaren", ledger),
                SupportId("installation", "zaldaren", installation));
        }
        catch (Exception exception) when (exception is FormatException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// A support id: the SHA-256 of the JSON array of the namespace, the kind and the values, shaped as a UUID.
    /// </summary>
    internal static string SupportId(string kind, params string[] values)
    {
        // The JSON array, with the namespace first, separates its parts unambiguously. For
        // example, ("installation", "zaldaren", id) never hashes the same as a kind of
        // "installationzaldaren".
        var bytes = SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new[] { "dravobex-licensed-support-v1", kind }.Concat(values).ToArray()));
        // Byte 6 keeps its low nibble under a high nibble of 8 and byte 8 gets the RFC 4122
        // variant bits. Only the first 16 of the 32 hash bytes make up the 36-character id.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x80);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        var text = Convert.ToHexString(bytes.AsSpan(0, 16)).ToLowerInvariant();
        return $"{text[..8]}-{text[8..12]}-{text[12..16]}-{text[16..20]}-{text[20..]}";
    }

    /// <summary>
    /// What <c>support on</c> would retire if it ran now, or null: a kept enrollment that is not this installation's,
    /// that runs standard commands as another Windows account, or that never finished, is moved aside rather than
    /// repaired. This is answerable without a service.
    /// </summary>
    internal static string WouldRetire(string folder, SupportTarget target, string userSid)
    {
        static string Str(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : null;

        if (!Directory.Exists(folder))
        {
            return null;
        }
        var enrollment = Path.Combine(folder, EnrollmentFileName);
        if (File.Exists(enrollment))
        {
            JsonObject record = null;
            try
            {
                var info = new FileInfo(enrollment);
                record = info.Length <= 64 * 1024 ? JsonNode.Parse(File.ReadAllBytes(enrollment)) as JsonObject : null;
            }
            catch (Exception exception) when (exception is IOException or System.UnauthorizedAccessException or System.Text.Json.JsonException)
            {
            }
            if (record is null)
            {
                return "its kept enrollment could not be read";
            }
            if (Str(record["product"]) != "zaldaren")
            {
                return "its kept enrollment is not ZaldaRen's";
            }
            if (Str(record["target"]?["customerId"]) != target.CustomerId
                || Str(record["target"]?["installationId"]) != target.InstallationId)
            {
                return $"its kept enrollment is for another ZaldaRen installation " +
                    $"(support id {Str(record["target"]?["installationId"]) ?? "none"}, this one is {target.InstallationId})";
            }
            var worker = Str(record["standardWorkerSid"]);
            return worker != userSid
                ? $"its kept enrollment runs standard commands as another Windows account ({worker ?? "none"}, not {userSid})"
                : null;
        }
        return UnfinishedEnrollmentFiles.Any(name => File.Exists(Path.Combine(folder, name)))
            ? "it holds an enrollment that never finished"
            : null;
    }

    /// <summary>
    /// The standard Windows account the enrollment in <paramref name="folder"/> runs standard ZaldaRen commands
    /// as, when that enrollment is this installation's and the account is a person's; else null.
    /// </summary>
    internal static string KeptAccount(string folder, SupportTarget target)
    {
        static string Str(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : null;

        try
        {
            var enrollment = Path.Combine(folder, EnrollmentFileName);
            if (!File.Exists(enrollment) || new FileInfo(enrollment).Length > 64 * 1024)
            {
                return null;
            }
            if (JsonNode.Parse(File.ReadAllBytes(enrollment)) is not JsonObject record
                || Str(record["product"]) != "zaldaren"
                || Str(record["target"]?["customerId"]) != target.CustomerId
                || Str(record["target"]?["installationId"]) != target.InstallationId)
            {
                return null;
            }
            var worker = Str(record["standardWorkerSid"]);

            return worker is not null && IsPerson(worker) ? worker : null;
        }
        catch (Exception exception) when (exception is IOException or System.UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the enrollment in <paramref name="folder"/> and the marker beside it both name this installation
    /// and the same enrollment.
    /// </summary>
    private static bool EnrolledAs(string folder, SupportTarget target)
    {
        static string Str(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : null;

        try
        {
            // These files are read with no size cap, unlike the other enrollment reads.
            if (JsonNode.Parse(File.ReadAllBytes(Path.Combine(folder, EnrollmentFileName))) is not JsonObject enrollment
                || JsonNode.Parse(File.ReadAllBytes(Path.Combine(folder, MarkerFileName))) is not JsonObject mark)
            {
                return false;
            }

            // The marker must name the same enrollment id as the enrollment. An old marker left
            // beside a fresh enrollment does not pass.
            return Str(enrollment["target"]?["installationId"]) == target.InstallationId
                && Str(enrollment["target"]?["customerId"]) == target.CustomerId
                && Str(mark["installationId"]) == target.InstallationId
                && Str(mark["enrollmentId"]) is { } id
                && id == Str(enrollment["target"]?["enrollmentId"]);
        }
        catch (Exception exception) when (exception is IOException or System.UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Confirms the managed service itself: it was not left to remove itself, and it is running with its own state
    /// and reads the enrollment of the installation our switch controls.
    /// </summary>
    internal static (string State, string Problem) Verify(string folder, SupportTarget target,
        ISupportServiceControl service, TimeSpan wait, TimeSpan settle, Action<TimeSpan> sleep)
    {
        var step = TimeSpan.FromSeconds(1);
        var elapsed = TimeSpan.Zero;
        for (;;)
        {
            // A service that is present but has lost its start-up file gets one 3-second second
            // look. This guards against reading it mid-move before calling it self-removed.
            var state = service.State();
            if (state != "absent" && !File.Exists(Path.Combine(folder, "handoff.json")))
            {
                sleep(TimeSpan.FromSeconds(3));
                state = service.State();
            }
            if (state == "absent" || !File.Exists(Path.Combine(folder, "handoff.json")))
            {
                // The reported time is at least 1 s, so a removal seen on the first poll never
                // reads as "0 s".
                var startedAfter = Math.Max(1, (int)elapsed.TotalSeconds);
                return (state, $"it removed itself within {startedAfter} s of starting: its start-up file " +
                    $"({Path.Combine(folder, "handoff.json")}) is gone and it is {state}. The Application log " +
                    "(source ElnoNia) says why (\"ZaldaRen Support is removing itself: ...\"). " +
                    "Nothing remote answers this computer now");
            }
            // The enrollment only counts while running. A stopped service with matching files is
            // still waited on.
            var enrolled = state == "running" && EnrolledAs(folder, target);
            // Success needs the service running and enrolled at least "settle" into the loop, so a
            // service that enrolls and then removes itself within that time is still caught.
            if (enrolled && elapsed >= settle)
            {
                return (state, null);
            }
            // Once the wait is spent, a running, enrolled service returns with no problem, even if
            // it has not yet settled.
            if (elapsed >= wait)
            {
                var why = enrolled
                    ? null
                    : $"it is {state} with its start-up file, but had not enrolled for this installation after {(int)wait.TotalSeconds} s " +
                        $"(its enrollment and {MarkerFileName} in {folder} do not name support id {target.InstallationId} yet). " +
                        "Run support status in a minute; if it is still not answering support staff, run support on again";
                return (state, why);
            }
            sleep(step);
            elapsed += step;
        }
    }

    /// <summary>The installation credential and display name the seed carries.</summary>
    internal sealed record Seed(string Credential, string DisplayName);

    internal sealed record SupportTarget(string CustomerId, string InstallationId);

    /// <summary>
    /// While support is on and the support service is not running, installs it with a start-up file seeded from
    /// this installation's credential, then checks that it enrolled for this installation.
    /// </summary>
    internal static SupportSwitchResult Ensure(SupportSwitchResult result, string dataRoot, string supportStateDirectory,
        string program, string userSid, ISupportServiceControl service, ISupportServiceInstaller installer,
        bool applyAcl, TimeSpan seedWait, TimeSpan verifyWait,
        Action<TimeSpan> sleep = null, Func<DateTimeOffset> now = null)
    {
        if (!result.On)
        {
            return result;
        }
        sleep ??= Thread.Sleep;
        var state = service.State();

        string Refused(string why)
            => $"Support access is on until {result.ExpiresAt} in {result.Record}, but the ZaldaRen support " +
                $"service is {state} and was not installed: {why}";
        // A service that is already running is left untouched, with no seed, account or enrollment
        // check.
        if (state == "running")
        {
            return result;
        }
        if (program is null)
        {
            return result with { Installed = false, Message = Refused(
                $"this copy of ZaldaRen does not carry its installer ({ProgramFolder}\\{ProgramName}). " +
                "Update ZaldaRen, or switch Support access on in a ZaldaRen window.") };
        }

        // The ZaldaRen service writes the seed once support is switched on; wait for it.
        var seedPath = SeedPath(dataRoot);
        var seed = ReadSeed(seedPath);
        // The seed is polled once a second, so the whole wait is about seedWait with up to
        // seedWait/1 s extra reads.
        for (var waited = TimeSpan.Zero; seed is null && waited < seedWait; waited += TimeSpan.FromSeconds(1))
        {
            sleep(TimeSpan.FromSeconds(1));
            seed = ReadSeed(seedPath);
        }
        if (seed is null)
        {
            return result with { Installed = false, Message = Refused(
                $"the ZaldaRen service writes this installation's details ({seedPath}) within seconds of " +
                "support being switched on, and has not. Check that the ZaldaRen service is running " +
                "(Start-Service ZaldaRen), then run this again.") };
        }
        if (TargetOf(seed.Credential) is not { } target)
        {
            return result with { Installed = false, Message = Refused(
                $"the installation details the ZaldaRen service left ({seedPath}) are not a ZaldaRen " +
                "6 installation credential the support service accepts. Check ZaldaRen's license " +
                "(Settings, License), then run this again.") };
        }

        // Which account the kept install's standard commands run as — this handoff must not move existing ZaldaRen sessions to another account merely because that account is signed in now.
        string keeping = null;
        var kept = KeptAccount(supportStateDirectory, target);
        // The account a kept enrollment of this installation names always wins over the one asked
        // for. Moving it would end that enrollment. The override is only reported when a different
        // account was actually asked for.
        if (kept is not null && kept != userSid)
        {
            if (userSid is not null)
            {
                keeping = $"it runs standard commands as {kept}, the account its kept enrollment names, not {userSid}: " +
                    "another account would end that enrollment and support staff's sessions";
            }
            userSid = kept;
        }
        if (userSid is null)
        {
            return result with { Installed = false, Message = Refused(
                "no Windows account was found to run its standard commands as. Name one with --user <SID or DOMAIN\\name>.") };
        }

        string retired = null;
        // WouldRetire sees the possibly-replaced userSid, so a kept enrollment for another account
        // of this installation is kept, not retired.
        if (WouldRetire(supportStateDirectory, target, userSid) is { } why)
        {
            // The folder is renamed aside with a UTC timestamp to the millisecond. This gives a
            // new name on each run rather than deleting anything.
            var set = $"{Path.TrimEndingDirectorySeparator(supportStateDirectory)}.retired-{(now ?? (() => DateTimeOffset.UtcNow))():yyyyMMddHHmmssfff}";
            try
            {
                Directory.Move(supportStateDirectory, set);
                retired = $"{why}, so it was moved to {set} and the support service enrolled afresh";
            }
            catch (Exception exception) when (exception is IOException or System.UnauthorizedAccessException)
            {
                return result with { Installed = false, Message = Refused(
                    $"{why}, and the support service would set it aside with its start-up file and remove itself; " +
                    $"moving {supportStateDirectory} aside failed ({exception.Message}). Close anything that has it " +
                    $"open, then run this again.") };
            }
        }

        // A folder of its own for the hand-off, so each switch-on names its own folder and the credential does not
        // outlive the install that read it.
        var folder = Path.Combine(Path.GetDirectoryName(seedPath)!, $"{InstallFolderPrefix}{Guid.NewGuid():N}");
        int status;
        var runs = 1;
        try
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "handoff.json");
            var document = new JsonObject
            {
                ["v"] = 1,
                ["installationCredential"] = seed.Credential,
                ["displayName"] = seed.DisplayName,
                ["switchFile"] = result.Record,
                ["userSid"] = userSid,
                ["agentEnrolledAt"] = null,
            };
            SupportSwitch.WriteHandoff(path, System.Text.Encoding.UTF8.GetBytes(document.ToJsonString()), applyAcl);

            // The installer is run again while it answers that the install failed.
            status = InstallRetrying(installer, program, path, sleep, out runs);
        }
        finally
        {
            // The folder is deleted even when writing the file or installing throws. Any exception
            // from the try still propagates after this.
            DeleteHandoffFolder(folder, sleep);
        }

        // A nonzero answer skips verification. The service state is re-read so the message
        // reflects what the installer left.
        if (status != 0)
        {
            return result with
            {
                Installed = false,
                SupportService = service.State(),
                Message = Refused($"its installer answered {status} ({InstallerCode(status)}){(runs > 1 ? $" {runs} times" : "")}."),
            };
        }

        var (verified, problem) = Verify(supportStateDirectory, target, service, verifyWait, VerifySettle, sleep);
        var suffix =
            (retired is null ? "" : $" ({retired})") +
            (keeping is null ? "" : $" ({keeping})") +
            (runs > 1 ? $" (its installer answered {InstallFailedCode} ({InstallerCode(InstallFailedCode)}) first " +
                "and was run again)" : "");
        if (problem is not null)
        {
            // The install happened but the service is not serving this installation: name what it is doing.
            return result with
            {
                Installed = false,
                SupportService = verified,
                SupportServiceReads = null,
                Message = $"Support access is on until {result.ExpiresAt} in {result.Record}, but the ZaldaRen " +
                    $"support service was installed and {problem}.{suffix}",
            };
        }

        // The window is already in force in the switch file; what remains is this one
        // attribution line for support status and the next person at the computer.
        SupportSwitch.WriteReadsNote(result.Record, result.Record);
        return result with
        {
            Installed = true,
            SupportService = verified,
            SupportServiceReads = result.Record,
            RestartNeeded = false,
            LeftBehind = null,
            Message = $"Support access is on until {result.ExpiresAt} in {result.Record}; the ZaldaRen support service was " +
                $"installed, enrolled for this installation and reads it{suffix}.",
        };
    }

    /// <summary>Where the support service's program is installed.</summary>
    internal static string InstalledProgram
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Dravobex", "ZaldaRen Support", ProgramName);

    /// <summary>Where the ZaldaRen service writes the seed.</summary>
    internal static string SeedPath(string dataRoot)
        => Path.GetFullPath(Path.Combine(dataRoot, "coordinator\\state", SeedFileName));

    /// <summary>
    /// Reads the seed the service left; null while it is not there yet or cannot be read. Only loose enough to wait
    /// on — <see cref="TargetOf"/> is what decides whether the credential in it is one the service accepts.
    /// </summary>
    internal static Seed ReadSeed(string path)
    {
        static string Str(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : null;

        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > MaximumSeedBytes)
            {
                return null;
            }
            if (JsonNode.Parse(File.ReadAllBytes(path)) is not JsonObject fields)
            {
                return null;
            }
            return new Seed(Str(fields["installationCredential"]), Str(fields["displayName"]));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Removes a handoff folder, trying once more after a short pause. It holds the confidential hand-off consumed
    /// by the support service and must not outlive the install that read it.
    /// </summary>
    internal static bool DeleteHandoffFolder(string folder, Action<TimeSpan> pause)
    {
        var attempt = 1;
        // There are at most two attempts. The first IO or access failure pauses and retries. The
        // second returns false rather than throwing.
        while (true)
        {
            try
            {
                // A folder that is already gone counts as removed.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }

                return true;
            }
            catch (Exception exception) when ((exception is IOException or UnauthorizedAccessException) && attempt < 2)
            {
                pause(HandoffDeleteRetryPause);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }

            attempt++;
        }
    }

    /// <summary>
    /// Removes install and replace hand-off folders, in the directory the seed is read from, that are older than
    /// <see cref="HandoffFolderStaleAge"/> by their creation time: a running installer still needs its own folder.
    /// Counts the folders removed and those that could not be.
    /// </summary>
    internal static (int Retired, int Failed) SweepStaleHandoffFolders(string dataRoot, DateTimeOffset now,
        Action<TimeSpan> sleep = null)
    {
        sleep ??= Thread.Sleep;
        var folder = Path.GetDirectoryName(SeedPath(dataRoot))!;
        string[] entries;
        try
        {
            entries = Directory.Exists(folder) ? Directory.GetDirectories(folder) : [];
        }
        catch (Exception exception) when (exception is IOException or System.UnauthorizedAccessException)
        {
            // An unreadable directory reports nothing removed and nothing failed.
            return (0, 0);
        }

        var retired = 0;
        var failed = 0;
        foreach (var entry in entries)
        {
            var name = Path.GetFileName(entry);
            if (!name.StartsWith(InstallFolderPrefix, StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith(ReplaceFolderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            DateTime createdUtc;
            try
            {
                // A folder whose creation time cannot be read counts as failed, not removed.
                createdUtc = Directory.GetCreationTimeUtc(entry);
            }
            catch (Exception exception) when (exception is IOException or System.UnauthorizedAccessException)
            {
                failed++;
                continue;
            }
            // Folders younger than an hour are left, since an installer run still in progress (up
            // to InstallWait) may be using it.
            if (now.UtcDateTime - createdUtc < HandoffFolderStaleAge)
            {
                continue;
            }
            if (DeleteHandoffFolder(entry, sleep))
            {
                retired++;
            }
            else
            {
                failed++;
            }
        }
        return (retired, failed);
    }

    /// <summary>The program the handoff names, preferring the copy inside the installation being switched on.</summary>
    internal static string Program(string besideThis, string installRoot = null)
    {
        // The copy beside this program comes first, then the installation's "current" copy. The
        // first that exists wins.
        foreach (var root in new[] { besideThis, installRoot is null ? null : Path.Combine(installRoot, "current") })
        {
            if (root is null)
            {
                continue;
            }
            var candidate = Path.Combine(root, ProgramFolder, ProgramName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Whether the SID is a Windows account a person could sign into: a Microsoft Entra account, or a local or
    /// domain account that is the built-in administrator or one created for a person.
    /// </summary>
    internal static bool IsPerson(string sid)
    {
        if (string.IsNullOrEmpty(sid))
        {
            return false;
        }
        // Microsoft Entra accounts.
        if (sid.StartsWith("S-1-12-1-", StringComparison.Ordinal))
        {
            return true;
        }
        const string DirectoryIdentifierPrefix = "S-1-5-21-";
        if (!sid.StartsWith(DirectoryIdentifierPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        // Only domain or local accounts (S-1-5-21-) with RID 500, the built-in administrator, or
        // RID 1000 and up count as people. Lower RIDs are built-in or service accounts.
        return uint.TryParse(sid.AsSpan(sid.LastIndexOf('-') + 1), out var identifier)
            && (identifier >= 1000 || identifier == 500);
    }

    /// <summary>
    /// Which standard Windows account the support handoff names: <paramref name="named"/> when given, if it is a
    /// person's; otherwise the first person's account among the one the kept enrollment names,
    /// <paramref name="current"/> and <paramref name="members"/>.
    /// </summary>
    internal static string UserSid(string named, string supportStateDirectory, string current,
        IEnumerable<string> members)
    {
        // An account that was named explicitly is never replaced by a fallback. If it is not a
        // person's, the answer is null.
        if (named is not null)
        {
            return IsPerson(named) ? named : null;
        }

        // The order is: the enrolled account, then the current one, then the members. Nulls are
        // skipped because IsPerson rejects them.
        foreach (var candidate in (IEnumerable<string>) [EnrolledUser(supportStateDirectory), current, ..members])
        {
            if (IsPerson(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// The account an enrollment already held in <paramref name="supportStateDirectory"/> runs standard ZaldaRen
    /// commands as, or null.
    /// </summary>
    private static string EnrolledUser(string supportStateDirectory)
    {
        try
        {
            var path = Path.Combine(supportStateDirectory, EnrollmentFileName);
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > 64 * 1024)
            {
                return null;
            }
            return JsonNode.Parse(File.ReadAllBytes(path)) is JsonObject record
                && record["standardWorkerSid"] is JsonValue value
                && value.TryGetValue(out string sid)
                    ? sid
                    : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    internal sealed record RefreshResult(bool Replaced, string Line);

    /// <summary>
    /// Replaces the installed support service with this version's program when their contents differ, reusing the
    /// start-up file it was installed with. When the service is not installed while support is on, it is installed
    /// again as <c>support on</c> installs it.
    /// </summary>
    internal static RefreshResult Refresh(string program, string installedProgram,
        string supportStateDirectory, string dataRoot, ISupportServiceControl service,
        ISupportServiceInstaller installer, bool applyAcl,
        Func<IEnumerable<string>> members = null, Action<TimeSpan> sleep = null,
        TimeSpan? seedWait = null, TimeSpan? verifyWait = null, Func<DateTimeOffset> now = null)
    {
        sleep ??= Thread.Sleep;
        now ??= () => DateTimeOffset.UtcNow;

        // When there is nothing to replace or an install failed, support being on means a full
        // "support on" install runs instead. When it is off, the given result is returned.
        RefreshResult Refused(string why, RefreshResult whenOff)
        {
            var current = SupportSwitch.Status(dataRoot, supportStateDirectory, now(), service);
            if (!current.On)
            {
                return whenOff;
            }
            // The kept enrollment's account or a listed member is chosen, never the current one,
            // since none is passed.
            var user = UserSid(null, supportStateDirectory, null, members?.Invoke() ?? []);
            var found = Ensure(current, dataRoot, supportStateDirectory, program, user,
                service, installer, applyAcl, seedWait ?? SeedWait, verifyWait ?? VerifyWait, sleep, now);
            return new RefreshResult(found.Installed == true,
                $"The ZaldaRen support service {why} while Support access is on, so it was installed again as " +
                $"\"support on\" installs it: {found.Message}");
        }
        if (service.State() == "absent")
        {
            return Refused("was not installed", new RefreshResult(false, null));
        }
        if (program is null || !File.Exists(program))
        {
            return new RefreshResult(false, $"The ZaldaRen support service keeps its earlier copy: this version " +
                $"does not carry {ProgramFolder}\\{ProgramName}.");
        }
        string want;
        try
        {
            want = ProgramContentSha256(File.ReadAllBytes(program));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new RefreshResult(false, "The ZaldaRen support service keeps its earlier copy: " +
                $"{program} could not be read ({exception.Message}).");
        }
        // An unreadable or missing installed program is treated as differing, so the replacement
        // runs.
        try
        {
            if (ProgramContentSha256(File.ReadAllBytes(installedProgram)) == want)
            {
                return new RefreshResult(false, null);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Nothing installed where support looks: the installer writes its directory, so the replacement below recreates it.
        }

        // The start-up file the installed service was given, reused for the replacement with its enrollment time cleared.
        JsonObject document = null;
        var found = Path.Combine(supportStateDirectory, "handoff.json");
        try
        {
            var info = new FileInfo(found);
            // A start-up file of 0 or 1 bytes cannot be a JSON object and is skipped without
            // reading.
            if (info.Exists && info.Length is > 1 and <= 64 * 1024)
            {
                document = JsonNode.Parse(File.ReadAllBytes(found)) as JsonObject;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
        }
        // The old start-up file must name its switch file. Without it there is nothing to reuse,
        // and the installed copy is kept.
        if (!(document?["switchFile"] is JsonValue value && value.TryGetValue(out string file)))
        {
            return new RefreshResult(false, "The ZaldaRen support service keeps its earlier copy: its start-up file ("
                + $"{found}) could not be read. Run \"ZaldaRen.Service.exe support on\" as an administrator to " +
                "install this version's.");
        }
        // The enrollment time is cleared so the replacement's start-up is treated as not yet
        // enrolled.
        document["agentEnrolledAt"] = null;

        var replace = Path.Combine(Path.GetDirectoryName(SupportSwitch.RecordPath(dataRoot)),
            $"{ReplaceFolderPrefix}{Guid.NewGuid():N}");
        int status;
        var runs = 1;
        try
        {
            Directory.CreateDirectory(replace);
            var handoff = Path.Combine(replace, "handoff.json");
            SupportSwitch.WriteHandoff(handoff, System.Text.Encoding.UTF8.GetBytes(document.ToJsonString()), applyAcl);

            status = InstallRetrying(installer, program, handoff, sleep, out runs);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or Win32Exception)
        {
            return new RefreshResult(false, "The ZaldaRen support service keeps its earlier copy: this version's " +
                $"could not be installed ({exception.Message}).");
        }
        finally
        {
            DeleteHandoffFolder(replace, sleep);
        }
        if (status != 0)
        {
            var answer = $"its installer answered {status} ({InstallerCode(status)}){(runs > 1 ? $" {runs} times" : "")}";
            // If the failed replacement uninstalled the service, a full install is tried while
            // support is on.
            if (service.State() == "absent")
            {
                return Refused("was left uninstalled when " + answer,
                    new RefreshResult(false, $"The ZaldaRen support service keeps its earlier copy: {answer}, " +
                        "and it is not installed now."));
            }
            return new RefreshResult(false, $"The ZaldaRen support service keeps its earlier copy: {answer}.");
        }

        SupportSwitch.WriteReadsNote(SupportSwitch.RecordPath(dataRoot), file);
        return new RefreshResult(true, $"The ZaldaRen support service was replaced with this version's copy and " +
            $"reads {file}{(runs > 1 ? $" (its installer answered {InstallFailedCode} ({InstallerCode(InstallFailedCode)}) first and was run again)." : ".")}");
    }

    /// <summary>
    /// While the support switch is in force, what of the support service is missing — its Windows service, its
    /// installed program file, or both; else null.
    /// </summary>
    internal static string MissingWhileOn(string dataRoot, string installedProgram, ISupportServiceControl service, DateTimeOffset now)
    {
        if (SupportSwitch.ReadInForce(SupportSwitch.RecordPath(dataRoot), now) is not (_, var window))
        {
            return null;
        }
        bool absent = service.State() == "absent";
        bool programMissing;
        try
        {
            programMissing = !File.Exists(installedProgram);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A check that throws counts the file as present, so only a confirmed absence is
            // reported.
            programMissing = false;
        }

        if (!absent && !programMissing)
        {
            return null;
        }
        var what = (absent, programMissing) switch
        {
            (true, true) => "neither its Windows service nor its program file is installed",
            (true, false) => "its Windows service is not installed",
            _ => $"its program file ({installedProgram}) is not there",
        };
        return $"Support access is on until {window.GrantedUntilText}, but {what}";
    }

    /// <summary>
    /// Runs the installer, and again after <see cref="InstallRetryPause"/> while it answers
    /// <see cref="InstallFailedCode"/>, at most <see cref="InstallAttempts"/> times. Returns its last answer.
    /// </summary>
    internal static int InstallRetrying(ISupportServiceInstaller installer, string program, string handoff,
        Action<TimeSpan> pause, out int runs)
    {
        runs = 1;
        var status = installer.Install(program, handoff, InstallWait);
        // Only the install-failed answer (12) is retried. With 3 attempts and a 10 s pause, the
        // worst case is 3 waits of up to 3 minutes plus 20 s.
        while (status == InstallFailedCode && runs < InstallAttempts)
        {
            pause(InstallRetryPause);
            runs++;
            status = installer.Install(program, handoff, InstallWait);
        }
        return status;
    }

    /// <summary>Runs one refresh at a time, across every process, by a named mutex.</summary>
    internal static RefreshResult RefreshAlone(Func<RefreshResult> refresh)
    {
        using var refreshing = new Mutex(false, RefreshMutexName);
        bool owned;
        try
        {
            // The wait is one installer timeout plus a minute, so it normally covers the holder's
            // run. Retries can exceed it, and then this refresh gives up.
            owned = refreshing.WaitOne(InstallWait + TimeSpan.FromMinutes(1));
        }
        // The earlier refresh was killed before it released: nothing of it is running now, and this one may proceed.
        catch (AbandonedMutexException)
        {
            // WaitOne that throws AbandonedMutexException still grants ownership, so it must still
            // be released below.
            owned = true;
        }
        if (!owned)
        {
            return new RefreshResult(false, "The ZaldaRen support service keeps its earlier copy for now: " +
                "another replacement of it did not finish in time.");
        }
        try
        {
            return refresh();
        }
        finally
        {
            refreshing.ReleaseMutex();
        }
    }

    /// <summary>Whether an installed copy of the program exists <i>and</i> it is not this process's program — the
    /// only case where a support refresh has something to replace.</summary>
    internal static bool InstalledDiffers(string program, string installedProgram)
    {
        var a = ContentOf(program);
        if (a is not null)
        {
            var b = ContentOf(installedProgram);
            if (b is not null)
            {
                // Both copies must be readable. Either one unreadable or absent gives false,
                // meaning nothing to replace.
                return a != b;
            }
        }

        return false;
    }

    internal static string ContentOf(string program)
    {
        if (program is null)
        {
            return null;
        }
        try
        {
            return File.Exists(program) ? ProgramContentSha256(File.ReadAllBytes(program)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The SHA-256 of a program's content. For a Windows executable, the header checksum, the certificate table
    /// entry and the signature it points to (with the zero padding before it) are left out, so signing the same
    /// build does not change it; any other file is hashed whole.
    /// </summary>
    internal static string ProgramContentSha256(byte[] bytes)
    {
        string Whole() => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Only a file starting with the "MZ" DOS header and long enough to hold the 4-byte pointer
        // to the PE header at offset 60 is treated as an executable.
        if (bytes.Length < 64 || BitConverter.ToUInt16(bytes, 0) != 0x5A4D)
        {
            return Whole();
        }
        uint layoutOffset = BitConverter.ToUInt32(bytes, 60);
        // The PE header must fit within the file, with the "PE\0\0" signature, a 20-byte file
        // header and the 2-byte optional-header magic. Anything shorter or malformed is hashed
        // whole rather than read out of range.
        if (layoutOffset + (ulong)24 + 2 > (ulong)bytes.Length || BitConverter.ToUInt32(bytes, (int)layoutOffset) != 0x00004550)
        {
            return Whole();
        }
        int optionalHeader = (int)layoutOffset + 24;
        ushort magic = BitConverter.ToUInt16(bytes, optionalHeader);
        if (magic is not 0x10B and not 0x20B)
        {
            return Whole();
        }
        // The header checksum is the 4 bytes at offset 64 of the optional header. Signing rewrites
        // it, so it is skipped.
        int checksum = optionalHeader + 64;
        // The certificate table is data directory 4, 8 bytes per entry. The directories start at
        // 112 for PE32+ (0x20B) and at 96 for PE32 (0x10B), so the entry sits at 144 or 128.
        int certificateDirectory = optionalHeader + (magic == 0x20B ? 112 : 96) + 4 * 8;
        if (certificateDirectory + 8 > bytes.Length)
        {
            return Whole();
        }
        long recordOffset = BitConverter.ToUInt32(bytes, certificateDirectory);
        long recordSize = BitConverter.ToUInt32(bytes, certificateDirectory + 4);
        // The signature is cut off only when its table entry lies past that entry itself and
        // inside the file; otherwise hashing runs to the end of the file, less the trailing zeros.
        int end = recordOffset >= certificateDirectory + 8 && recordSize > 0 && recordOffset + recordSize <= bytes.Length
            ? (int)recordOffset
            : bytes.Length;
        // Trailing zero padding before the signature is dropped, and never past the certificate
        // table entry itself, so a build hashes the same whether or not it was signed and padded.
        for (; end > certificateDirectory + 8 && bytes[end - 1] == 0; end--)
        {
        }
        using var hashing = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The three ranges skip exactly the 4 checksum bytes and the 8 certificate-table bytes.
        // Everything else, up to the signature or padding, is hashed in order.
        hashing.AppendData(bytes, 0, checksum);
        hashing.AppendData(bytes, checksum + 4, certificateDirectory - checksum - 4);
        hashing.AppendData(bytes, certificateDirectory + 8, end - certificateDirectory - 8);
        return Convert.ToHexString(hashing.GetHashAndReset()).ToLowerInvariant();
    }

    private static string InstallerCode(int code) => code switch
    {
        -1 => "it did not finish in time",
        2 => "wrong command line",
        10 => "not run as an elevated administrator",
        11 => "the start-up details were refused",
        InstallFailedCode => "installing failed",
        13 => "installed, but it did not start",
        _ => "unexpected",
    };
}
