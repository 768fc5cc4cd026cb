using System.Net;
using System.Text.Json.Nodes;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Dropbox;

/// <summary>
/// Dropbox's provider seam: one account's open session, which is the token and what a Dropbox
/// app is allowed to see of it — the app folder or the team's shared namespaces.
///
/// Dropbox has no fields for values, so the PDF carries the values and Dropbox the filename;
/// that is announced by <see cref="DescribeAsync"/>.
/// </summary>
public sealed class DropboxSession : IStorageSession
{
    private DropboxClient m_dropbox;
    private string m_accessToken;
    private DropboxUploadLimits m_limits;

    public DropboxSession(DropboxClient dropbox, string accessToken, DropboxUploadLimits limits)
    {
        m_dropbox = dropbox;
        m_accessToken = accessToken;
        m_limits = limits;
    }

    /// <summary>The namespace's own name on the picker's first page.</summary>
    public const string PersonalName = "Dropbox";

    /// <summary>The folder the app is confined to, where one — and not its own folder — is all it may see.</summary>
    public const string OwnFolderName = "My folder";

    /// <summary>The picker's cap between requests, the filename search's cap on one answer.</summary>
    private const int PageSize = 2000;
    private const int PickerPages = 10;
    private const int PickerPagesAtMost = PickerPages * 5;
    private const int SearchResults = 25;

    /// <summary>What Dropbox offers an export for its own sake — announced, never written.</summary>
    public const string NoMetadata = "Dropbox has no fields for values; the PDF carries them embedded";

    /// <summary>Who owns the account — its email where Dropbox keeps one, otherwise its name.</summary>
    public async Task<StorageAccount> AccountAsync(CancellationToken cancellationToken)
    {
        JsonNode? account = await MeAsync(cancellationToken);
        // The label falls back from email to display name to a fixed text, so it is never null.
        // The account id may be null.
        return new StorageAccount(
            Text(account, "email") ?? Text(account?["name"], "display_name") ?? "Dropbox account",
            Text(account, "account_id"));
    }

    /// <summary>
    /// The places a new folder may be made — the whole list, or the part named by <paramref name="query"/>.
    /// Dropbox answers only with folders: a file is not where a parent can be. A team account is two places,
    /// its own space and the team's shared space; a classic account is the one that is both, under
    /// <see cref="PersonalName"/>.
    /// </summary>
    public async Task<IReadOnlyList<StorageEntry>> BrowseAsync(string? parentId, string? query, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(parentId))
        {
            if (DropboxPlace.Parse(parentId) is not { } chosen)
            {
                throw new EgressException(
                    EgressFailure.Invalid,
                    "That place is not one ZaldaRen knows; start again from the top");
            }

            return await ChildrenAsync(chosen, cancellationToken);
        }

        JsonNode? account = await MeAsync(cancellationToken);

        string? root = Text(account?["root_info"], "root_namespace_id");
        if (root is null)
        {
            throw new EgressException(EgressFailure.Invalid, "Dropbox did not say where the account's files are");
        }

        // An account that names no home namespace is treated as a classic account whose home is
        // the root.
        string home = Text(account?["root_info"], "home_namespace_id") ?? root;

        // The query is trimmed, and blank text falls through to the top-level listing.
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Search runs in the root namespace only. In a team account that is the team space,
            // not the member's own folder.
            return await SearchAsync(root, query.Trim(), cancellationToken);
        }

        // Equal root and home namespaces mean a classic account, which is a single place.
        if (root == home)
        {
            return
            [
                new StorageEntry(new DropboxPlace(root, string.Empty).Id, DropboxSession.PersonalName, "drive", true),
            ];
        }

        string? team = Text(account?["team"], "name");
        return
        [
            new StorageEntry(new DropboxPlace(root, string.Empty).Id, team is null ? "Team space" : team + " (team space)", "drive", true),
            new StorageEntry(new DropboxPlace(home, string.Empty).Id, DropboxSession.OwnFolderName, "drive", true),
        ];
    }

    /// <summary>The folder a stored location names, or nothing where it is not ours or no longer reachable.</summary>
    public async Task<StorageFolder?> FolderAsync(string locationId, CancellationToken cancellationToken)
    {
        DropboxPlace? place = DropboxPlace.Parse(locationId);
        if (place is null)
        {
            return null;
        }

        // A namespace root has no metadata entry of its own. Listing a single entry is the
        // cheapest call that fails when the namespace is gone or forbidden.
        if (place.IsRoot)
        {
            // One page confirms the namespace is reachable.
            DropboxAnswer root = await RpcAsync(
                "files/list_folder",
                place,
                new JsonObject { ["path"] = string.Empty, ["limit"] = 1 },
                accept: [(int)HttpStatusCode.Forbidden, (int)HttpStatusCode.Conflict, (int)HttpStatusCode.UnprocessableContent],
                cancellationToken);
            // The 403, 409 and 422 answers accepted above all mean "not reachable any more" and
            // become null instead of an exception.
            return root.Status == (int)HttpStatusCode.OK ? new StorageFolder(place.Id, string.Empty, null) : null;
        }

        DropboxAnswer answer = await RpcAsync(
            "files/get_metadata",
            place,
            new JsonObject { ["path"] = place.Path },
            accept: [(int)HttpStatusCode.Forbidden, (int)HttpStatusCode.Conflict, (int)HttpStatusCode.UnprocessableContent],
            cancellationToken);

        // A path that now names a file, or an answer without a display path, counts as gone, the
        // same as a refusal.
        if (answer.Status != (int)HttpStatusCode.OK || Tag(answer.Body) != "folder"
            || Text(answer.Body, "path_display") is not string folderPath)
        {
            return null;
        }

        // The id is rebuilt from path_display so it carries Dropbox's current casing. SpaceId
        // keeps the path-independent id where Dropbox gave one.
        return new StorageFolder(
            new DropboxPlace(place.Namespace, folderPath).Id,
            Text(answer.Body, "name") ?? string.Empty,
            StableId: StableIdOf(place.Namespace, answer.Body));
    }

    private async Task<JsonNode?> MeAsync(CancellationToken cancellationToken)
    {
        DropboxAnswer answer = await m_dropbox.SendAsync(
            new DropboxCall(m_dropbox.Rpc("users/get_current_account"), m_accessToken),
            cancellationToken);
        return answer.Body;
    }

    /// <summary>
    /// The folders under <paramref name="place"/>, page by page while Dropbox says it has more —
    /// up to <see cref="PickerPages"/> pages that held folders and <see cref="PickerPagesAtMost"/> pages in all.
    /// </summary>
    private async Task<IReadOnlyList<StorageEntry>> ChildrenAsync(DropboxPlace place, CancellationToken cancellationToken)
    {
        DropboxAnswer first = await RpcAsync(
            "files/list_folder",
            place,
            new JsonObject { ["path"] = place.Path, ["limit"] = PageSize },
            null,
            cancellationToken);

        var found = new List<StorageEntry>();
        DropboxAnswer answer = first;

        // "pages" counts only answers that held at least one folder, while "read" counts every
        // answer. A long run of file-only pages therefore still stops at PickerPagesAtMost. For
        // example, 40 pages of files followed by 10 of folders ends at 50 reads.
        for (int pages = 0, read = 1; ; read++)
        {
            List<StorageEntry> folders = Items(answer.Body, "entries")
                .Where(e => Tag(e) == "folder")
                .Select(e => FolderEntry(place.Namespace, e))
                .ToList();
            found.AddRange(folders);

            pages += folders.Count > 0 ? 1 : 0;
            // A missing has_more is read as false, so an answer without it ends the listing
            // instead of looping.
            if (!(answer.Body?["has_more"]?.GetValue<bool>() ?? false) || pages >= PickerPages || read >= PickerPagesAtMost)
            {
                break;
            }

            // Without a cursor there is no way to ask for the next page, so whatever was gathered
            // is returned.
            if (Text(answer.Body, "cursor") is not string cursor)
            {
                break;
            }

            answer = await RpcAsync(
                "files/list_folder/continue",
                place,
                new JsonObject { ["cursor"] = cursor },
                null,
                cancellationToken);
        }

        // Pages come back in Dropbox's order. Sorting happens once, after all pages are read, so
        // names from different pages interleave case-insensitively.
        return found.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private async Task<IReadOnlyList<StorageEntry>> SearchAsync(string root, string query, CancellationToken cancellationToken)
    {
        var arg = new JsonObject
        {
            ["query"] = query,
            ["options"] = new JsonObject
            {
                ["max_results"] = SearchResults,
                ["file_status"] = "active",
                ["filename_only"] = true,
                ["file_categories"] = new JsonArray { new JsonObject { [".tag"] = "folder" } },
            },
        };

        DropboxAnswer answer = await RpcAsync("files/search_v2", new DropboxPlace(root, string.Empty), arg, null, cancellationToken);

        return Items(answer.Body, "matches")
            .Select(m => m?["metadata"]?["metadata"])
            .Where(e => Tag(e) == "folder")
            .Select(e => FolderEntry(root, e))
            .ToList();
    }

    private static string? StableIdOf(string ns, JsonNode? folder) =>
        Text(folder, "id") is { } id ? new DropboxPlace(ns, id).Id : null;

    /// <summary>
    /// The stable id is preferred over the path, so a picked folder survives a rename. The path is
    /// used only when Dropbox gave no id, and an empty string when it gave neither.
    /// </summary>
    private static StorageEntry FolderEntry(string ns, JsonNode? folder) =>
        new(new DropboxPlace(ns, Text(folder, "id") ?? Text(folder, "path_display") ?? string.Empty).Id,
            Text(folder, "name") ?? string.Empty,
            "folder",
            true);

    /// <summary>A procedure call's answer, kept when its status is one the route's own contract names.</summary>
    private Task<DropboxAnswer> RpcAsync(
        string route,
        DropboxPlace place,
        JsonNode? arg,
        IReadOnlyList<int>? accept,
        CancellationToken cancellationToken)
    {
        return m_dropbox.SendAsync(
            new DropboxCall(m_dropbox.Rpc(route), m_accessToken, arg) { PathRoot = place.PathRoot, Accept = accept },
            cancellationToken);
    }

    private static IEnumerable<JsonNode?> Items(JsonNode? body, string name) =>
        body?[name] as JsonArray ?? [];

    /// <summary>Dropbox's variant tag — `.tag` — read as text, or nothing.</summary>
    private static string? Tag(JsonNode? node) => Text(node, ".tag");

    private static string? Text(JsonNode? node, string name)
    {
        // A field that exists but is not a string, such as a number or an object, reads as null,
        // just as a missing field does.
        return node?[name] is JsonValue value && value.TryGetValue<string>(out string? text) ? text : null;
    }

    public async Task<StorageFolder> EnsureFolderAsync(
        StorageFolder parent,
        string name,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parent);
        DropboxPlace place = PathOf(parent.Id).Child(name);
        // This is the readable path reported back to callers. It is relative to the parent's
        // readable path, not the Dropbox path.
        string path = parent.Path.Length == 0 ? name : parent.Path + "/" + name;

        // Looking first avoids a create call for a folder that is already there, and it reports a
        // file sitting on the name as an error of its own.
        if (await ExistingFolderAsync(place, name, path, cancellationToken) is { } existing)
        {
            return existing;
        }

        DropboxAnswer created = await RpcAsync(
            "files/create_folder_v2",
            place,
            new JsonObject { ["path"] = place.Path, ["autorename"] = false },
            accept: [(int)HttpStatusCode.Conflict],
            cancellationToken);

        // Any status other than 409 reached here is a success; the other statuses are not in the
        // accepted list.
        if (created.Status != (int)HttpStatusCode.Conflict)
        {
            return new StorageFolder(
                new DropboxPlace(place.Namespace, Text(created.Body?["metadata"], "path_display") ?? place.Path).Id,
                path,
                StableId: StableIdOf(place.Namespace, created.Body?["metadata"]));
        }

        // Only a name conflict gets a second look. Other 409 reasons, such as a bad path, are
        // surfaced as they are.
        if (!created.Says("conflict"))
        {
            throw DropboxErrors.Refused((int)HttpStatusCode.Conflict, created.Body, string.Empty);
        }

        // Something else holds the name — a file there, or a folder another run is making at this instant.
        return await ExistingFolderAsync(place, name, path, cancellationToken)
            ?? throw new EgressException(
                EgressFailure.Unreachable,
                $"Dropbox said {path} exists but did not show it; trying again");
    }

    public async Task<StorageItem?> FindAsync(StorageFolder folder, string name, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(folder);
        DropboxPlace place = PathOf(folder.Id).Child(name);
        JsonNode? body = await MetadataAsync(place, cancellationToken);
        return body is null ? null : ItemOf(body, place.Namespace);
    }

    public async Task DeleteAsync(StorageItem item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (DropboxPlace.Parse(item.Id) is not { } place)
        {
            throw new EgressException(EgressFailure.Invalid, "That file is not one ZaldaRen knows");
        }

        DropboxAnswer answer = await RpcAsync(
            "files/delete_v2",
            place,
            new JsonObject { ["path"] = place.Path },
            accept: [(int)HttpStatusCode.Conflict],
            cancellationToken);

        // Another conflict than the file being gone is a fault to surface, not one to swallow.
        if (answer.Status == (int)HttpStatusCode.Conflict && !answer.Says("not_found"))
        {
            throw DropboxErrors.Refused((int)HttpStatusCode.Conflict, answer.Body, string.Empty);
        }
    }

    /// <summary>
    /// Marks that Dropbox could not be told about the values — never throwing, so the page still
    /// opens on a good upload.
    /// </summary>
    public Task<MetadataOutcome> DescribeAsync(
        StorageItem item,
        IReadOnlyList<KeyValuePair<string, string>> values,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(values);
        // No value is written anywhere. Each key comes back once in the second list with the same
        // notice, and an empty values list gives two empty lists.
        return Task.FromResult(new MetadataOutcome(
            [],
            [.. values.Select(v => $"{v.Key}: {DropboxSession.NoMetadata}")]));
    }

    /// <summary>The folder at <paramref name="path"/>, or nothing where the name is free.</summary>
    private async Task<StorageFolder?> ExistingFolderAsync(
        DropboxPlace place,
        string name,
        string path,
        CancellationToken cancellationToken)
    {
        if (await MetadataAsync(place, cancellationToken) is not { } existing)
        {
            return null;
        }

        // A file on the name cannot serve as a folder, and it is never deleted to make room.
        if (Tag(existing) != "folder")
        {
            throw new EgressException(
                EgressFailure.Invalid,
                $"A file called {name} is where the folder {path} should be");
        }

        return new StorageFolder(
            new DropboxPlace(place.Namespace, Text(existing, "path_display") ?? place.Path).Id,
            path,
            StableIdOf(place.Namespace, existing));
    }

    private async Task<JsonNode?> MetadataAsync(DropboxPlace place, CancellationToken cancellationToken)
    {
        DropboxAnswer answer = await RpcAsync(
            "files/get_metadata",
            place,
            new JsonObject { ["path"] = place.Path },
            accept: [(int)HttpStatusCode.Conflict],
            cancellationToken);

        // A non-409 answer is the entry's metadata. A 409 with not_found is the only case that
        // means "nothing there".
        if (answer.Status != (int)HttpStatusCode.Conflict)
        {
            return answer.Body;
        }

        if (!answer.Says("not_found"))
        {
            throw DropboxErrors.Refused((int)HttpStatusCode.Conflict, answer.Body, string.Empty);
        }

        return null;
    }

    /// <summary>A place inside a namespace — one an operation needs its own namespace and path of.</summary>
    private static DropboxPlace PathOf(string id)
    {
        // Only path-based places pass, because every caller appends a child name, and an id-based
        // place has no path to extend.
        if (DropboxPlace.Parse(id) is not { } place || place.IsId)
        {
            throw new EgressException(EgressFailure.Invalid, "Choose the Dropbox folder again");
        }

        return place;
    }

    /// <summary>The file Dropbox describes; <paramref name="ns"/> is the namespace every one of its answers carries.</summary>
    private static StorageItem ItemOf(JsonNode body, string ns)
    {
        return new StorageItem(
            new DropboxPlace(ns, Text(body, "id") ?? Text(body, "path_display") ?? string.Empty).Id,
            Text(body, "name") ?? string.Empty,
            Tag(body) == "file" ? body["size"]?.GetValue<long>() ?? 0 : 0,
            Text(body, "content_hash"),
            (string?)null);
    }

    public async Task<StorageItem?> UploadAsync(StorageUpload upload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(upload);

        DropboxPlace place = PathOf(upload.Folder.Id).Child(upload.Name);

        // With "add", strict_conflict and no autorename, an existing file is never renamed around
        // or silently replaced. In "add" mode, strict_conflict makes even an identical file count
        // as a conflict.
        var arg = new JsonObject
        {
            ["path"] = place.Path,
            ["mode"] = upload.Replace ? "overwrite" : "add",
            ["autorename"] = false,
            ["mute"] = true,
            ["strict_conflict"] = true,
        };

        DropboxAnswer answer;
        // The upper bound is inclusive: content exactly at SimpleUploadLimit still goes in one
        // call.
        if (upload.Content.Length <= m_limits.SimpleUploadLimit)
        {
            answer = await PutAsync("files/upload", place, arg, new ArraySegment<byte>(upload.Content), cancellationToken);
        }
        else
        {
            answer = await SessionAsync(place, arg, upload.Content, cancellationToken);
        }

        // Both the single call and finish accept only 409, so any other status that returns here
        // carries the file's metadata.
        if (answer.Status != (int)HttpStatusCode.Conflict)
        {
            return ItemOf(answer.Body, place.Namespace);
        }

        if (!answer.Says("conflict"))
        {
            throw DropboxErrors.Refused((int)HttpStatusCode.Conflict, answer.Body, string.Empty);
        }

        // A file is in the way: nothing is written over it.
        return null;
    }

    /// <summary>
    /// The chunked path — taken when the file is past the one-call ceiling. Start / append_v2 / finish,
    /// with the commit on finish no matter how many chunks the content took.
    /// </summary>
    private async Task<DropboxAnswer> SessionAsync(
        DropboxPlace place,
        JsonObject commit,
        byte[] content,
        CancellationToken cancellationToken)
    {
        // The first piece always goes to start, even when it is the whole file. Every later piece
        // is placed by the byte offset sent in its cursor, so start, append and finish must run in
        // order.
        ArraySegment<byte> first = Piece(content, 0);
        DropboxAnswer started = await SendPieceAsync(
            "files/upload_session/start",
            new JsonObject { ["close"] = false },
            first,
            cancellationToken);

        string? session = Text(started.Body, "session_id");
        if (session is null)
        {
            throw new EgressException(EgressFailure.Invalid, "Dropbox did not start the upload");
        }

        long offset = first.Count;
        // The strict "<" leaves at least one piece for finish whenever content runs past the first
        // chunk. With ChunkSize 8 and 20 bytes, start sends 0–8, append sends 8–16, and finish
        // sends 16–20. With 16 bytes, start sends 0–8 and finish sends 8–16. Finish carries zero
        // bytes only when the first chunk already held everything.
        while (offset + m_limits.ChunkSize < content.Length)
        {
            ArraySegment<byte> piece = Piece(content, offset);
            await SendPieceAsync(
                "files/upload_session/append_v2",
                new JsonObject { ["cursor"] = Cursor(session, offset), ["close"] = false },
                piece,
                cancellationToken);
            // The offset advances by what was actually cut, so the next cursor matches the bytes
            // Dropbox has received.
            offset += piece.Count;
        }

        // The commit options built in UploadAsync ride only on finish, so the overwrite/add mode
        // and conflict rules apply to the whole file at once.
        var finish = new JsonObject { ["cursor"] = Cursor(session, offset), ["commit"] = commit };
        return await PutAsync("files/upload_session/finish", place, finish, Piece(content, offset), cancellationToken);
    }

    private Task<DropboxAnswer> PutAsync(
        string route,
        DropboxPlace place,
        JsonObject arg,
        ArraySegment<byte> bytes,
        CancellationToken cancellationToken)
    {
        return m_dropbox.SendAsync(
            new DropboxCall(m_dropbox.Content(route), m_accessToken, arg)
            {
                Upload = bytes,
                PathRoot = place.PathRoot,
                Accept = [(int)HttpStatusCode.Conflict],
            },
            cancellationToken);
    }

    private Task<DropboxAnswer> SendPieceAsync(string route, JsonObject arg, ArraySegment<byte> bytes, CancellationToken cancellationToken)
    {
        return m_dropbox.SendAsync(
            new DropboxCall(m_dropbox.Content(route), m_accessToken, arg) { Upload = bytes },
            cancellationToken);
    }

    private ArraySegment<byte> Piece(byte[] content, long offset)
    {
        // Narrowing to int is within range because content is a byte array, and an array's length
        // already fits an int. The last piece is shortened to what remains.
        return new ArraySegment<byte>(content, (int)offset, (int)Math.Min(m_limits.ChunkSize, content.Length - offset));
    }

    private static JsonObject Cursor(string session, long offset)
    {
        return new JsonObject { ["session_id"] = session, ["offset"] = offset };
    }
}
