using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service;

/// <summary>
/// A move of a person's ZaldaRen data into the service's data root: opened by an administrator
/// (a hand-in folder in the data root the person may fill), filled by the person, and taken in by
/// the install that names it. Its record stays in the install root's adoption folder until the
/// move is done or cancelled, so an install finds an unfinished one.
/// </summary>
internal sealed class DataRootAdoption(string installRoot, Func<DateTimeOffset>? clock = null, AdoptionAccounts? accounts = null)
{
    internal const string RecordName = "hand-in.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly List<string> notes = new();

    internal sealed record Record(int V, string Id, string DataRoot, string UserSid, string Folder, string OpenedAt);

    /// <summary>What was left undone on the way, for the warnings.</summary>
    internal IReadOnlyList<string> Notes => notes;

    /// <summary>The data root an unfinished move goes into, or null when none is open.</summary>
    internal string? UnfinishedDestination => Read()?.DataRoot;

    private AdoptionAccounts Owners => accounts ?? AdoptionAccounts.Machine;

    private DateTimeOffset Now() => (clock ?? (() => DateTimeOffset.UtcNow))();

    /// <summary>Opens the hand-in folder for the person and notes the move; the same id opened
    /// again gives the same folder.</summary>
    /// <exception cref="HandInRefusedException">Another move is open.</exception>
    internal string Open(string id, string dataRoot, string userSid, bool replace)
    {
        dataRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        if (Read() is { } open)
        {
            if (open.Id == id && string.Equals(open.DataRoot, dataRoot, StringComparison.OrdinalIgnoreCase)) return open.Folder;
            if (!replace)
                throw new HandInRefusedException($"A move of a person's data into {open.DataRoot} is open already ({open.Id}); cancel it first with hand-in cancel.");
        }
        var folder = HandIn.PathFor(dataRoot, id);
        AdoptionFolder.Prepare(installRoot);
        if (!Directory.Exists(folder))
            HandIn.Create(folder, new SecurityIdentifier(userSid), Owners.Owner, Owners.Administrators);
        AdoptionFolder.Write(installRoot, RecordName,
            JsonSerializer.Serialize(new Record(1, id, dataRoot, userSid, folder, Now().ToString("o", CultureInfo.InvariantCulture)), Json));
        return folder;
    }

    /// <summary>Gives up on the open move: its folder and record go; the person's data stays with her.</summary>
    internal AdoptionResult Cancel(string reason)
    {
        if (Read() is not { } record)
            return new AdoptionResult("none", null, null, null, "No move of a person's data is open here; nothing was cancelled.");
        if (SafeFolder.Delete(record.Folder) is { } problem)
            notes.Add($"{record.Folder} could not be removed ({problem}); delete it by hand.");
        AdoptionFolder.Delete(installRoot, RecordName);
        return new AdoptionResult("cancelled", null, record.DataRoot, null,
            $"The move of a person's data into {record.DataRoot} was cancelled: {reason}. Her data stays where it was.");
    }

    /// <summary>
    /// Takes in the open move: waits, up to <paramref name="wait"/>, for the person's manifest,
    /// checks every file against it, and moves them into the data root. Without an id and with no
    /// move open there is nothing to do.
    /// </summary>
    internal AdoptionResult Run(string? handInId, string dataRoot, string userSid, TimeSpan wait, Action<string>? progress = null, bool setAside = false)
    {
        dataRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        var record = Read();
        if (record is null)
            return handInId is null ? AdoptionResult.None : Refused(dataRoot, $"No move of a person's data ({handInId}) is open here.");
        if (handInId is not null && record.Id != handInId)
            return Refused(dataRoot, $"The move open here is {record.Id}, not {handInId}.");
        if (!string.Equals(record.DataRoot, dataRoot, StringComparison.OrdinalIgnoreCase))
            return Refused(dataRoot, $"The move open here goes into {record.DataRoot}, not {dataRoot}.");
        if (!string.Equals(record.UserSid, userSid, StringComparison.OrdinalIgnoreCase))
            notes.Add($"The move was opened for {record.UserSid}; {userSid} installs it.");

        var deadline = Now() + wait;
        HandInManifest? manifest;
        while ((manifest = Manifest(record.Folder)) is null && Now() < deadline)
            Thread.Sleep(500);
        if (manifest is null)
            return new AdoptionResult("waiting", null, dataRoot, null,
                $"The person's data has not been handed in through {record.Folder} yet.");

        // From here on the person can no longer change what is checked and moved.
        SafeFolder.Propagate(new DirectoryInfo(record.Folder), HandIn.Protected(Owners.Owner, Owners.Administrators));
        var handed = HandOut.Files(record.Folder, "").Where(file => file != HandIn.ManifestName).ToList();
        if (handed.Count != manifest.Files.Count || handed.Any(file => !manifest.Files.ContainsKey(file)))
            return Refused(dataRoot, $"{record.Folder} does not hold exactly the files its manifest names.");
        foreach (var (file, expected) in manifest.Files)
        {
            using var stream = File.OpenRead(Path.Combine(record.Folder, file));
            if (stream.Length != expected.Length || !Convert.ToHexStringLower(SHA256.HashData(stream)).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
                return Refused(dataRoot, $"{file} is not in {record.Folder} as the person handed it in.");
        }

        if (File.Exists(Path.Combine(dataRoot, "zaldaren.db")))
        {
            if (!setAside)
                return Refused(dataRoot, $"{dataRoot} holds a ZaldaRen store already; nothing of the person's data was moved.");
            var aside = Path.Combine(dataRoot, ".set-aside-" + Now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            foreach (var kept in Directory.EnumerateFileSystemEntries(dataRoot).Where(entry => manifest.Files.Keys.Any(file =>
                         file.Split('\\', '/')[0].Equals(Path.GetFileName(entry), StringComparison.OrdinalIgnoreCase))))
            {
                Directory.CreateDirectory(aside);
                Directory.Move(kept, Path.Combine(aside, Path.GetFileName(kept)));
            }
            notes.Add($"What {dataRoot} held before was set aside in {aside}.");
        }

        foreach (var file in manifest.Files.Keys)
        {
            var to = Path.Combine(dataRoot, file);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Move(Path.Combine(record.Folder, file), to);
            progress?.Invoke(file);
        }
        if (SafeFolder.Delete(record.Folder) is { } problem)
            notes.Add($"{record.Folder} could not be removed ({problem}).");
        AdoptionFolder.Delete(installRoot, RecordName);
        return new AdoptionResult("done", manifest.From, dataRoot, "moved",
            $"The person's ZaldaRen data ({manifest.Files.Count} files from {manifest.From}) is now in {dataRoot}.");
    }

    private static AdoptionResult Refused(string dataRoot, string why) => new("refused", null, dataRoot, null, why);

    private static HandInManifest? Manifest(string folder)
    {
        try
        {
            return HandIn.ReadFile(folder, HandIn.ManifestName, 64L << 20, out _) is { } text
                ? JsonSerializer.Deserialize<HandInManifest>(text, Json)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private Record? Read()
    {
        try
        {
            return AdoptionFolder.Read(installRoot, RecordName) is { } text ? JsonSerializer.Deserialize<Record>(text, Json) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
