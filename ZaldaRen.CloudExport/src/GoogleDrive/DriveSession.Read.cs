/*
 * Serves the folder picker and the lookups behind filing. BrowseAsync chooses between a name
 * search, the top level, folders shared with the user and the folders inside one place, while
 * FolderAsync checks that a remembered place still exists. Every request goes through GetAsync,
 * and listings inside a shared drive go through ListPageAsync, which asks again across the user's
 * own corpora when the drive refuses. Folder ids in results are rebuilt by ChildOf from Drive's
 * answer, and NotQuotaUsedUp turns one kind of 403 into an exception wherever 403 is otherwise
 * accepted.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.GoogleDrive;

/// <summary>
/// The read half of a session on someone's own Google Drive: who they are, where they can be filed, and
/// which of those places already holds a given file.
/// </summary>
public sealed partial class DriveSession
{
    public async Task<IReadOnlyList<StorageEntry>> BrowseAsync(string? parentId, string? query, CancellationToken cancellationToken)
    {
        // A query is used only when no parent is given; with a parent it is ignored and the
        // parent's folders are listed.
        if (!string.IsNullOrWhiteSpace(query) && string.IsNullOrWhiteSpace(parentId))
        {
            return await SearchAsync(query.Trim(), cancellationToken).ConfigureAwait(false);
        }
        if (string.IsNullOrWhiteSpace(parentId))
        {
            return await TopAsync(cancellationToken).ConfigureAwait(false);
        }
        // This is the id TopAsync offers. It lists shared folders under a place of "root" with no
        // drive, so ListPageAsync makes one request with no fallback.
        if (parentId == "shared-with-me")
        {
            return await FoldersAsync(DriveQuery.SharedFolders, new DrivePlace("root", null), cancellationToken).ConfigureAwait(false);
        }

        // Any other id must parse as a place; an unknown one is an Invalid failure rather than an
        // empty list.
        var place = DrivePlaces.Parse(parentId)
            ?? throw new EgressException(EgressFailure.Invalid, "That place is not one ZaldaRen knows; start again from the top");
        return await FoldersAsync(DriveQuery.FoldersIn(place.Folder), place, cancellationToken).ConfigureAwait(false);
    }

    public async Task<StorageFolder?> FolderAsync(string locationId, CancellationToken cancellationToken)
    {
        // Unlike BrowseAsync, an unparsable id here gives null instead of throwing.
        var place = DrivePlaces.Parse(locationId);
        if (place is null)
        {
            return null;
        }
        // A place whose folder equals its drive is a drive's top, as SharedDrivesAsync builds
        // them, so the drive itself is looked up rather than a file.
        if (place.Drive is not null && place.Folder == place.Drive)
        {
            var drive = NotQuotaUsedUp(await GetAsync(
                $"/drives/{Uri.EscapeDataString(place.Drive)}?fields=id,name", [403, 404], cancellationToken).ConfigureAwait(false));
            // 403 and 404 are passed as accepted statuses, so a missing or forbidden drive yields
            // null.
            return drive.Status == 200 ? new StorageFolder(place.Id, Text(drive.Body, "name") ?? string.Empty, null) : null;
        }

        var folder = NotQuotaUsedUp(await GetAsync(
            $"/files/{Uri.EscapeDataString(place.Folder)}?{AllDrives}&fields=id,name,mimeType,trashed,driveId",
            [403, 404], cancellationToken).ConfigureAwait(false));
        // Only a folder that is not trashed counts; a non-folder with that id, or a trashed
        // folder, gives null. "root" is shown as My Drive whatever name Drive reports.
        return folder.Status == 200 && Text(folder.Body, "mimeType") == "application/vnd.google-apps.folder" && folder.Body?["trashed"]?.GetValue<bool>() is not true
            ? new StorageFolder(place.Id, place.Folder == "root" ? MyDriveName : (Text(folder.Body, "name") ?? string.Empty), null)
            : null;
    }

    /// <summary>
    /// A 403 that DriveErrors.Refused classes as Invalid is thrown; any other answer, other 403s
    /// included, is returned for the caller to read its status.
    /// </summary>
    private static DriveAnswer NotQuotaUsedUp(DriveAnswer answer) =>
        answer.Status == 403 && DriveErrors.Refused(403, answer.Body) is { Failure: EgressFailure.Invalid } refused ? throw refused : answer;

    /// <summary>
    /// The same 403-Invalid test, for catch filters where the refusal arrives as an exception.
    /// </summary>
    private static bool Refused(EgressException ex) =>
        ex.StatusCode == 403 && ex.Failure == EgressFailure.Invalid;

    private async Task<IReadOnlyList<StorageEntry>> TopAsync(CancellationToken cancellationToken)
    {
        // The shared-with-me entry is marked as not a folder; its id is the literal BrowseAsync
        // checks for.
        var entries = new List<StorageEntry>
        {
            new("my-drive", MyDriveName, "drive", IsFolder: true),
            new("shared-with-me", SharedWithMeName, "drive", IsFolder: false),
        };
        // All shared drives follow, unfiltered, up to 500 of them (5 pages of 100).
        entries.AddRange(await SharedDrivesAsync(null, cancellationToken).ConfigureAwait(false));
        return entries;
    }

    /// <summary>
    /// A search offers the shared drives whose names match, then every folder across all drives whose
    /// name matches.
    /// </summary>
    private async Task<IReadOnlyList<StorageEntry>> SearchAsync(string text, CancellationToken cancellationToken)
    {
        var drives = await SharedDrivesAsync(text, cancellationToken).ConfigureAwait(false);
        var query = DriveQuery.FoldersMatching(text);
        // At most 25 folders, ordered by name; there is no paging here.
        var search = $"/files?q={Uri.EscapeDataString(query)}&corpora=allDrives&includeItemsFromAllDrives=true&{AllDrives}&orderBy=name&pageSize=25&fields=files(id,name,driveId)";
        // ChildOf gets no parent, so a result's drive comes only from its own driveId.
        var folders = Values((await GetAsync(search, null, cancellationToken).ConfigureAwait(false)).Body, "files")
            .Select(f => new StorageEntry(ChildOf(f, null).Id, Text(f, "name") ?? string.Empty, "folder", IsFolder: true));
        return [.. drives, .. folders];
    }

    private async Task<IReadOnlyList<StorageEntry>> SharedDrivesAsync(string? text, CancellationToken cancellationToken)
    {
        // With text, a name filter is added as an escaped q parameter; without it no filter is
        // sent.
        var query = text is null ? string.Empty : "&q=" + Uri.EscapeDataString($"name contains {DriveQuery.Literal(text)}");
        var drives = new List<JsonNode?>();
        string? next = null;
        for (var page = 0; page < SharedDrivePages; page++)
        {
            var token = next is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(next);
            var answer = await GetAsync($"/drives?pageSize=100&fields=nextPageToken,drives(id,name){query}{token}", null, cancellationToken)
                .ConfigureAwait(false);
            drives.AddRange(Values(answer.Body, "drives"));
            next = Text(answer.Body, "nextPageToken");
            if (string.IsNullOrEmpty(next))
            {
                break;
            }
        }
        // Drives whose id DrivePlaces.Valid rejects are dropped. Each kept drive becomes a place
        // whose folder and drive are both its id, which FolderAsync reads as the drive's top; a
        // drive with no name shows as "Shared drive".
        return drives
            .Where(d => DrivePlaces.Valid(Text(d, "id")) is not null)
            .Select(d => new StorageEntry(new DrivePlace(Text(d, "id")!, Text(d, "id")).Id, Text(d, "name") ?? "Shared drive", "drive", IsFolder: true))
            .ToArray();
    }

    /// <summary>Every folder the granter can be filed in from here, across up to <see cref="PickerPages"/> pages.</summary>
    private async Task<IReadOnlyList<StorageEntry>> FoldersAsync(string query, DrivePlace place, CancellationToken cancellationToken)
    {
        var folders = new List<JsonNode?>();
        string? next = null;
        // At most 10 pages of 200, so 2000 folders; the loop ends early once Drive gives no next
        // token.
        for (var page = 0; page < PickerPages; page++)
        {
            var answer = await ListPageAsync(query, place, "nextPageToken,files(id,name,driveId)", "name", next, cancellationToken).ConfigureAwait(false);
            folders.AddRange(Values(answer.Body, "files"));
            next = Text(answer.Body, "nextPageToken");
            if (string.IsNullOrEmpty(next))
            {
                break;
            }
        }
        // ChildOf throws if any listed folder lacks a usable id, which fails the whole listing.
        return folders.Select(f => new StorageEntry(ChildOf(f, place).Id, Text(f, "name") ?? string.Empty, "folder", IsFolder: true)).ToArray();
    }

    /// <summary>The first page of a listing, for looking up one named file or folder rather than browsing.</summary>
    private async Task<IReadOnlyList<JsonNode?>> ListAsync(string query, DrivePlace place, string fields, string orderBy, CancellationToken cancellationToken) =>
        Values((await ListPageAsync(query, place, $"files({fields})", orderBy, null, cancellationToken).ConfigureAwait(false)).Body, "files").ToList();

    /// <summary>
    /// Inside a shared drive the listing is asked of that drive first; where Drive refuses it or does not
    /// know the drive, the same query is asked across the user's own corpora instead.
    /// </summary>
    private async Task<DriveAnswer> ListPageAsync(string query, DrivePlace place, string fields, string orderBy, string? pageToken, CancellationToken cancellationToken)
    {
        // Outside a shared drive, one request is made and no failure status is accepted.
        if (place.Drive is null)
        {
            return await GetAsync(ListUrl(query, place.Corpora, fields, orderBy, pageToken), null, cancellationToken).ConfigureAwait(false);
        }

        // NotQuotaUsedUp runs before the fallback, so a 403 it classes as Invalid is thrown
        // instead of asked again.
        var asTeam = NotQuotaUsedUp(await GetAsync(ListUrl(query, place.Corpora, fields, orderBy, pageToken), [403, 404], cancellationToken).ConfigureAwait(false));
        // The fallback reuses the same query and page token, but across corpora=user with items
        // from all drives.
        return asTeam.Status is 403 or 404
            ? await GetAsync(ListUrl(query, "corpora=user&includeItemsFromAllDrives=true&supportsAllDrives=true", fields, orderBy, pageToken), null, cancellationToken).ConfigureAwait(false)
            : asTeam;
    }

    private static string ListUrl(string query, string corpora, string fields, string orderBy, string? pageToken) =>
        $"/files?q={Uri.EscapeDataString(query)}&{corpora}&orderBy={orderBy}&pageSize={PageSize.ToString(CultureInfo.InvariantCulture)}&fields={fields}"
        + (pageToken is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));

    private Task<DriveAnswer> GetAsync(string relative, IReadOnlyList<int>? accept, CancellationToken cancellationToken) =>
        drive.SendAsync(new DriveCall(HttpMethod.Get, drive.Url(relative), accessToken, null, accept), cancellationToken);

    private static DrivePlace FolderOf(string id) =>
        DrivePlaces.Parse(id) ?? throw new EgressException(EgressFailure.Invalid, "Choose a folder, My Drive or a shared drive");

    /// <summary>A listed folder's own address is always rewritten from what was listed; inside a shared drive it is under that drive.</summary>
    private static DrivePlace ChildOf(JsonNode? folder, DrivePlace? parent)
    {
        // A missing or invalid id in Drive's answer is reported as Unreachable rather than
        // Invalid.
        var id = DrivePlaces.Valid(Text(folder, "id"))
            ?? throw new EgressException(EgressFailure.Unreachable, "Google Drive answered without a folder id; trying again");
        // A driveId in the answer wins over the parent's drive; with neither, the place lies
        // outside any shared drive.
        var drive = DrivePlaces.Valid(Text(folder, "driveId")) ?? parent?.Drive;
        return new DrivePlace(id, drive);
    }

    private static StorageItem ItemOf(JsonNode? file)
    {
        // NumberStyles.None rejects signs and spaces, and a missing or unparsable size gives 0.
        var size = long.TryParse(Text(file, "size"), NumberStyles.None, CultureInfo.InvariantCulture, out var bytes) ? bytes : 0;
        // The item id is the Drive id prefixed with "file:".
        return new StorageItem("file:" + Text(file, "id"), Text(file, "name") ?? string.Empty, size, Text(file, "md5Checksum"), Text(file, "webViewLink"));
    }

    /// <summary>
    /// A missing body or member gives an empty sequence; a member that is present but not an array
    /// makes AsArray throw.
    /// </summary>
    private static IEnumerable<JsonNode?> Values(JsonNode? body, string name) => body?[name]?.AsArray() ?? [];

    /// <summary>
    /// Non-string values such as numbers or booleans give null, as does a missing member.
    /// </summary>
    private static string? Text(JsonNode? node, string name) => node?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
