using System.Net.Http;
using System.Text.Json.Nodes;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.GoogleDrive;

/// <summary>
/// Google Drive under somebody's own sign-in: browsing and filing into their own drive, the folders shared
/// with them and their shared drives.
/// </summary>
public sealed partial class DriveSession : IStorageSession
{
    private DriveClient drive;
    private string accessToken;

    public const string MyDriveName = "My Drive";
    public const string SharedWithMeName = "Shared with me";

    /// <summary>Shared-drive flags, so that a shared drive is ever listed, read or written at all.</summary>
    public const string AllDrives = "supportsAllDrives=true";

    public const string FileFields = "id,name,mimeType,size,md5Checksum,webViewLink,driveId,trashed";
    /// <summary>
    /// Items asked for per listing page; also the cap on how many same-named copies one lookup can
    /// see.
    /// </summary>
    private const int PageSize = 200;
    private const int PickerPages = 10;
    private const int SharedDrivePages = 5;
    /// <summary>
    /// Listings are sorted oldest first, so the first entry is the copy every concurrent job agrees
    /// on.
    /// </summary>
    private const string ByAge = "createdTime";
    /// <summary>
    /// Drive's limit on key plus value bytes for one application property.
    /// </summary>
    public const int MaxPropertyBytes = 124;
    public const int MaxProperties = 30;
    public const int MaxDescription = 4000;
    /// <summary>
    /// Up to 5 MiB goes in a single request; anything larger uses a resumable session.
    /// </summary>
    public const int MultipartLimit = 5242880;
    /// <summary>
    /// Pieces of 4 MiB, a multiple of 256 KiB as resumable uploads require.
    /// </summary>
    public const int ChunkSize = 4194304;

    public DriveSession(DriveClient drive, string accessToken)
    {
        this.drive = drive;
        this.accessToken = accessToken;
    }

    public async Task<StorageAccount> AccountAsync(CancellationToken cancellationToken)
    {
        var who = (await GetAsync("/about?fields=user(displayName,emailAddress,permissionId)", null, cancellationToken).ConfigureAwait(false)).Body?["user"];
        return new StorageAccount(Text(who, "emailAddress") ?? Text(who, "displayName") ?? "Google Drive account", Text(who, "permissionId"));
    }

    public async Task<StorageFolder> EnsureFolderAsync(StorageFolder parent, string name, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parent);
        var place = FolderOf(parent.Id);
        // An empty parent path makes the new folder's path just its name, with no leading slash.
        var path = parent.Path.Length == 0 ? name : parent.Path + "/" + name;
        // An existing folder of that name is reused, the oldest when there are several.
        var existing = (await ListAsync(DriveQuery.FoldersNamed(place.Folder, name), place, "id,driveId", ByAge, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
        if (existing is not null)
        {
            return new StorageFolder(ChildOf(existing, place).Id, path, null);
        }

        var body = new JsonObject { ["name"] = name, ["mimeType"] = "application/vnd.google-apps.folder", ["parents"] = new JsonArray(place.Folder) };
        // Not being asked to accept any status, any failure of this request surfaces as an
        // exception.
        var created = await drive.SendAsync(new DriveCall(HttpMethod.Post,
            drive.Url($"/files?{AllDrives}&fields=id,driveId"), accessToken, () => EgressHttp.JsonContent(body)), cancellationToken)
            .ConfigureAwait(false);

        // Two jobs filing at once may each make their own folder; the oldest same-named folder is the
        // answer both of them give.
        var winner = await OldestAsync(DriveQuery.FoldersNamed(place.Folder, name), place, Text(created.Body, "id"), keepUnlisted: true, cancellationToken)
            .ConfigureAwait(false) ?? created.Body;
        return new StorageFolder(ChildOf(winner, place).Id, path, null);
    }

    public async Task<StorageItem?> FindAsync(StorageFolder folder, string name, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var place = FolderOf(folder.Id);
        // Oldest first, so with duplicates this finds the same copy another job would.
        var file = (await ListAsync(DriveQuery.FilesNamed(place.Folder, name), place, FileFields, ByAge, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
        return file is null ? null : ItemOf(file);
    }

    public async Task<IReadOnlyList<StorageItem>> FindEveryAsync(StorageFolder folder, string name, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var place = FolderOf(folder.Id);
        return (await ListAsync(DriveQuery.FilesNamed(place.Folder, name), place, FileFields, ByAge, cancellationToken).ConfigureAwait(false)).Select(ItemOf).ToList();
    }

    public async Task DeleteAsync(StorageItem item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        var fileId = DrivePlaces.FileOf(item.Id)
            ?? throw new EgressException(EgressFailure.Invalid, "That file is not one ZaldaRen filed");
        await RemoveAsync(fileId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Where Drive refuses permanent removal, the file is moved to the trash instead.</summary>
    private async Task RemoveAsync(string fileId, CancellationToken cancellationToken)
    {
        var url = drive.Url($"/files/{Uri.EscapeDataString(fileId)}?{AllDrives}");
        var removed = await drive.SendAsync(new DriveCall(HttpMethod.Delete, url, accessToken, null, [403, 404]), cancellationToken).ConfigureAwait(false);
        // Only a 403 falls back to trashing; a 404 means the file is already gone and nothing more
        // is done.
        if (removed.Status == 403)
        {
            var trash = new JsonObject { ["trashed"] = true };
            await drive.SendAsync(new DriveCall(HttpMethod.Patch, url, accessToken, () => EgressHttp.JsonContent(trash), [404]), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The same name can be filed twice at once; exactly one of those copies is the answer.</summary>
    private async Task<JsonNode?> OldestAsync(string query, DrivePlace place, string? createdId, bool keepUnlisted, CancellationToken cancellationToken)
    {
        var named = await ListAsync(query, place, FileFields, ByAge, cancellationToken).ConfigureAwait(false);
        var oldest = named.FirstOrDefault();
        // With no listed copies, no created id, or the created copy already oldest, there is
        // nothing to resolve.
        if (oldest is null || createdId is null || Text(oldest, "id") == createdId)
        {
            return oldest;
        }
        // For files the newer copy is removed outright; folders take the trash path below.
        if (!keepUnlisted)
        {
            try
            {
                await RemoveAsync(createdId, cancellationToken).ConfigureAwait(false);
                return oldest;
            }
            catch (EgressException ex) when (Refused(ex))
            {
                // Where Drive refuses to remove the new copy, that copy is the answer.
                return named.FirstOrDefault(item => Text(item, "id") == createdId)
                    ?? new JsonObject { ["id"] = createdId };
            }
        }

        // A created copy the listing does not show yet is left alone; one it does show is moved to the
        // trash, and the oldest copy is the answer.
        if (!named.Any(item => Text(item, "id") == createdId))
        {
            // Null tells the caller to keep its own created folder, which the listing cannot
            // compare yet.
            return null;
        }
        var trash = new JsonObject { ["trashed"] = true };
        var url = drive.Url($"/files/{Uri.EscapeDataString(createdId)}?{AllDrives}");
        try
        {
            await drive.SendAsync(new DriveCall(HttpMethod.Patch, url, accessToken, () => EgressHttp.JsonContent(trash), [404]), cancellationToken).ConfigureAwait(false);
        }
        catch (EgressException ex) when (Refused(ex))
        {
            // Left visible rather than failing the job: the older copy is still the answer.
        }
        return oldest;
    }
}
