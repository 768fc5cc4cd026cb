using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Microsoft365;

/// <summary>
/// A place to put documents in SharePoint: the signed-in person's own OneDrive, or the document
/// libraries of sites they can see.
/// </summary>
public sealed class GraphSession : IStorageSession
{
    // SharePoint's single-line-of-text columns hold 255 characters until an administrator raises the
    // limit, and refuse anything longer. A column that states its own limit is held to that one instead.
    private const int MaxTextColumn = 255;

    public const string OneDriveName = "My files (OneDrive)";

    public async Task<MetadataOutcome> DescribeAsync(
        StorageItem item, IReadOnlyList<KeyValuePair<string, string>> values, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(values);
        GraphPlace place = DriveItemOf(item.Id);

        // Every visible column on the document library, with its type, and whether it is one of the
        // fields SharePoint keeps for itself (Name, and the hidden ones). Asking for the type is what
        // lets a number go in as a number rather than as text.
        GraphAnswer columns = await GetAsync(
            "/drives/" + Uri.EscapeDataString(place.Drive) +
            "/list/columns?$select=name,displayName,readOnly,hidden,text,number,currency,dateTime,boolean,choice",
            [400, 403, 404], cancellationToken);
        if (columns.Status != 200)
        {
            // Without a readable column list every value is reported as not set, and nothing is
            // written.
            return new MetadataOutcome(Array.Empty<string>(), values.Select(v => v.Key + ": this place has no columns").ToList());
        }

        // Read-only and hidden columns are dropped before matching, so a value named after one is
        // reported as "no such column".
        List<JsonNode> defined = Values(columns.Body).Where(c => c?["readOnly"]?.GetValue<bool>() != true && c?["hidden"]?.GetValue<bool>() != true).ToList();
        JsonObject fields = new();
        List<string> applied = new();
        List<string> unmatched = new();
        foreach (KeyValuePair<string, string> pair in values)
        {
            string target = pair.Key;
            string value = pair.Value;

            // Names are matched exactly rather than taken apart: a SharePoint column may itself be
            // called "Invoice No Date", and a name shared by two columns means a user-made one, not
            // SharePoint's own hidden ContentType field.
            List<JsonNode> named = defined.Where(c => Named(c, target)).ToList();
            // Among columns sharing a name, one that is writable and not SharePoint's own comes
            // first; the first match of any kind is used only so its refusal can be named.
            JsonNode match = named.FirstOrDefault(c => !IsSystem(c) && Typed(c)) ?? named.FirstOrDefault();
            (JsonNode? converted, string problem) = match is null ? (null, "no such column")
                : IsSystem(match) ? (null, "a column SharePoint keeps for itself")
                : Typed(match) ? Convert(match, value)
                : (null, "column type ZaldaRen cannot write");

            if (converted is null)
            {
                unmatched.Add(target + ": " + problem);
                continue;
            }

            string name = Text(match, "name")!;
            if (MultiChoice(match))
            {
                // Multi-choice columns want an array and must be told its type, or the array is
                // refused.
                fields[name + "@odata.type"] = "Collection(Edm.String)";
            }
            fields[name] = converted;
            applied.Add(target);
        }

        // Only sent when there is something to send - an empty PATCH is refused, and needlessly.
        if (fields.Count > 0)
        {
            await graph.SendAsync(new GraphCall(
                HttpMethod.Patch, graph.Url(place.ItemPath + "/listItem/fields"), accessToken, () => EgressHttp.JsonContent(fields)),
                cancellationToken);
        }

        return new MetadataOutcome(applied, unmatched);
    }

    /// <summary>True when the named column is the one the exported value is for.</summary>
    private static bool Named(JsonNode column, string target) =>
        string.Equals(Text(column, "displayName"), target, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Text(column, "name"), target, StringComparison.OrdinalIgnoreCase);

    /// <summary>Columns SharePoint keeps for itself: the file name, the content type, and those whose name begins with an underscore.</summary>
    private static bool IsSystem(JsonNode column)
    {
        string? name = Text(column, "name");
        return name is null || name.StartsWith('_') || string.Equals(name, "FileLeafRef", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "ContentType", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Typed(JsonNode column) =>
        column?["text"] is not null || column?["choice"] is not null || column?["number"] is not null
        || column?["currency"] is not null || column?["dateTime"] is not null || column?["boolean"] is not null;

    /// <summary>
    /// The exported text written as the kind of value the column holds. A number column given the
    /// string "1234.50" files the cell as text - it sorts and totals wrongly, which is the entire
    /// point of exporting a number rather than a picture of one.
    /// </summary>
    private static (JsonNode? Value, string Problem) Convert(JsonNode column, string value)
    {
        if (column["number"] is not null || column["currency"] is not null)
        {
            // A value that does not read as a number is refused rather than written as text.
            return ExportValues.TryNumber(value, out decimal number)
                ? (JsonValue.Create(number), null!)
                : (null, "not a number");
        }
        if (column["dateTime"] is not null)
        {
            // Written as noon UTC, so the day does not shift when it is shown in a local time zone.
            return FilingDates.TryParse(value, out DateTime date)
                ? (JsonValue.Create(date.ToString("yyyy-MM-dd'T'12:00:00'Z'", CultureInfo.InvariantCulture)), null!)
                : (null, "not a date");
        }
        if (column["boolean"] is not null)
        {
            return ExportValues.TryBool(value, out bool flag) ? (JsonValue.Create(flag), null!) : (null, "not yes or no");
        }

        // A positive maxLength the column declares wins; anything missing, unreadable, zero or
        // negative falls back to 255.
        int limit = (column["text"]?["maxLength"] as JsonValue) is { } capped && capped.TryGetValue(out int cap) && cap > 0 ? cap : MaxTextColumn;
        // The value is trimmed before it is cut, so surrounding spaces never use up the limit.
        string text = StorageNameRules.Cut(value.Trim(), limit);
        return MultiChoice(column)
            ? ((JsonNode?)new JsonArray(text), null!)
            : (JsonValue.Create(text), null!);
    }

    /// <summary>True when the user may pick more than one of the choices.</summary>
    private static bool MultiChoice(JsonNode column) =>
        column?["choice"]?["displayAs"] is JsonValue display && display.TryGetValue(out string? kind) && string.Equals(kind, "checkBoxes", StringComparison.OrdinalIgnoreCase);

    public GraphSession(GraphClient graph, string accessToken)
    {
        this.graph = graph;
        this.accessToken = accessToken;
    }

    private GraphClient graph;
    private string accessToken;

    public async Task<StorageAccount> AccountAsync(CancellationToken cancellationToken)
    {
        // No statuses are accepted here, so a refused profile read fails the whole call.
        JsonNode? me = (await GetAsync("/me?$select=id,displayName,userPrincipalName,mail", null, cancellationToken)).Body;
        // The sign-in name is preferred, then the mail address, then the display name, with a
        // fixed label if none is present.
        string who = Text(me, "userPrincipalName") ?? Text(me, "mail") ?? Text(me, "displayName") ?? "Microsoft 365 account";
        return new StorageAccount(who, Text(me, "id"));
    }

    public async Task<IReadOnlyList<StorageEntry>> BrowseAsync(string? parentId, string? query, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(parentId))
        {
            return await TopAsync(query, cancellationToken);
        }

        GraphPlace place = GraphLocations.Parse(parentId) ?? throw new EgressException(EgressFailure.Invalid, "That place is not one ZaldaRen knows; start again from the top");
        if (place.IsSite)
        {
            // A site contains document libraries, and they are what can be written into.
            List<JsonNode> drives = await PagesAsync(
                "/sites/" + Uri.EscapeDataString(place.Site!) + "/drives?$select=id,name,driveType", _ => true, cancellationToken);
            // Libraries are returned as places that can be written into; sites are listed as not
            // writable.
            return drives.Select(d => new StorageEntry(new GraphPlace(null, Text(d, "id"), null).Id, Text(d, "name") ?? "Documents", "library", true)).ToList();
        }

        // Folders only - a file cannot be written into, and would only mislead. Walked as pages,
        // beyond what Graph gives in one reply, so a library of many folders is not cut short.
        List<JsonNode> children = await PagesAsync(place.ItemPath + "/children?$select=id,name,folder&$top=200", c => c?["folder"] is not null, cancellationToken);
        // Each folder's id carries the library's drive, so later calls can reach it without
        // looking the drive up again.
        return children.Select(c => new StorageEntry(new GraphPlace(null, place.Drive, Text(c, "id")).Id, Text(c, "name") ?? string.Empty, "folder", true)).ToList();
    }

    /// <summary>
    /// Tells a filing screen about a folder it is about to offer, with how long its web address is,
    /// so a destination whose addresses would pass the service's limits can be refused up front.
    ///
    /// A site, a file, or a place that cannot be read gives null. The library's root is given an
    /// empty path.
    /// </summary>
    public async Task<StorageFolder?> FolderAsync(string locationId, CancellationToken cancellationToken)
    {
        GraphPlace? place = GraphLocations.Parse(locationId);
        if (place is null || place.IsSite)
        {
            return null;
        }

        GraphAnswer answer = await GetAsync(
            place.ItemPath + "?$select=id,name,folder,root,webUrl", new[] { 403, 404 }, cancellationToken);
        // A reply counts as a folder when it has either a folder facet or a root facet; a file has
        // neither and gives null.
        if (answer.Status != 200 || answer.Body?["folder"] is null && answer.Body?["root"] is null)
        {
            return null;
        }

        return new StorageFolder(
            place.Id, answer.Body?["root"] is null ? Text(answer.Body, "name") ?? string.Empty : string.Empty)
        {
            PathLength = PathLengthOf(answer.Body)
        };
    }

    /// <summary>
    /// How long the folder's server-relative path is, work out from the page address the Graph
    /// gives it - SharePoint's own web address, which is the address the path is part of. Null
    /// when the reply carries no address at all, which is the measurement being unavailable and
    /// not the folder's address being zero characters long.
    /// </summary>
    private static int? PathLengthOf(JsonNode? folder) =>
        Uri.TryCreate(Text(folder, "webUrl"), UriKind.Absolute, out Uri? page)
            ? Uri.UnescapeDataString(page.AbsolutePath).Trim('/').Length
            : null;

    public async Task<StorageFolder> EnsureFolderAsync(StorageFolder parent, string name, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parent);
        GraphPlace place = DriveItemOf(parent.Id);
        // Renamed first, so the lookup, the creation and the returned path all use the same name.
        name = FolderName(parent, name);
        // Under the library root the path is just the name; below it, it is joined with a slash.
        string path = parent.Path.Length == 0 ? name : parent.Path + "/" + name;

        // Look first, and only create when told there is nothing there - asking the service to create
        // an existing folder is refused. A conflict answered here can only be somebody else doing it at
        // the same instant, which is a transient, not a fact about this request.
        StorageFolder? existing = await ExistingFolderAsync(place, name, path, cancellationToken);
        if (existing is not null)
        {
            return existing;
        }

        JsonObject body = new()
        {
            ["name"] = name,
            ["folder"] = new JsonObject(),
            // Fail rather than mean "make a second folder with the same name".
            ["@microsoft.graph.conflictBehavior"] = "fail"
        };
        GraphAnswer created = await graph.SendAsync(new GraphCall(
            HttpMethod.Post, graph.Url(place.ItemPath + "/children"), accessToken, () => EgressHttp.JsonContent(body), [409]), cancellationToken);
        // Any status other than 409 reached here is a success, since the call accepts only 409 as
        // a non-success answer.
        if (created.Status != 409)
        {
            return new StorageFolder(new GraphPlace(null, place.Drive, Text(created.Body, "id")).Id, path);
        }

        // A 409 means the folder appeared between the look and the create, so it is looked up
        // again; if it still cannot be seen, the failure is reported as transient.
        return await ExistingFolderAsync(place, name, path, cancellationToken)
            ?? throw new EgressException(EgressFailure.Unreachable, $"Microsoft 365 said {path} exists but did not show it; trying again");
    }

    public async Task<StorageItem?> FindAsync(StorageFolder folder, string name, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(folder);
        GraphPlace place = DriveItemOf(folder.Id);
        GraphAnswer answer = await GetAsync(
            place.ChildPath(name) + "?" + ItemSelect, [404], cancellationToken);
        // A 404 means no such file; any other refusal is left to the client to raise.
        return answer.Status == 404 ? null : ItemOf(answer.Body, place.Drive);
    }

    public async Task DeleteAsync(StorageItem item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        GraphPlace place = DriveItemOf(item.Id);
        // Deleting something that is already gone is not an error.
        await graph.SendAsync(new GraphCall(HttpMethod.Delete, graph.Url(place.ItemPath), accessToken, Accept: [404]), cancellationToken);
    }

    private async Task<IReadOnlyList<StorageEntry>> TopAsync(string? query, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(query))
        {
            JsonNode? found = (await GetAsync("/sites?search=" + Uri.EscapeDataString(query.Trim()) + "&$select=id,displayName,name&$top=25", null, cancellationToken)).Body;
            return SitesOf(found);
        }

        var entries = new List<StorageEntry>();
        GraphAnswer own = await GetAsync("/me/drive?$select=id", [403, 404], cancellationToken);
        // Without a readable personal drive the OneDrive entry is left out, rather than the whole
        // list failing.
        if (own.Status == 200 && Text(own.Body, "id") is { } drive)
        {
            entries.Add(new StorageEntry(new GraphPlace(null, drive, null).Id, OneDriveName, "drive", true));
        }

        // Followed sites are the ones a person actually works in; if they have not followed any,
        // the tenant's own list of sites is offered instead of an empty dialog.
        List<StorageEntry> followed = SitesOf((await GetAsync("/me/followedSites?$select=id,displayName,name", [403, 404], cancellationToken)).Body);
        // The tenant-wide search is made only when no followed sites come back, including when the
        // followed list cannot be read.
        entries.AddRange(followed.Count > 0 ? followed : SitesOf((await GetAsync("/sites?search=*&$select=id,displayName,name&$top=" + TopSites, [403, 404], cancellationToken)).Body));
        return entries;
    }

    private static List<StorageEntry> SitesOf(JsonNode? body) => Values(body)
        .Where(s => Text(s, "id") is not null)
        .Select(s => new StorageEntry(new GraphPlace(Text(s, "id"), null, null).Id, Text(s, "displayName") ?? Text(s, "name") ?? "Site", "site", false)).ToList();

    private async Task<StorageFolder?> ExistingFolderAsync(GraphPlace parent, string name, string path, CancellationToken cancellationToken)
    {
        GraphAnswer answer = await GetAsync(parent.ChildPath(name) + "?$select=id,name,folder", [404], cancellationToken);
        if (answer.Status == 404)
        {
            return null;
        }
        // Something of that name exists but is a file - filing into it is impossible, and saying so
        // is better than the conflict that would surface when the folder is then used.
        if (answer.Body?["folder"] is null)
        {
            throw new EgressException(EgressFailure.Invalid, $"A file called {name} is where the folder {path} should be");
        }
        return new StorageFolder(new GraphPlace(null, parent.Drive, Text(answer.Body, "id")).Id, path);
    }

    private Task<GraphAnswer> GetAsync(string relative, IReadOnlyList<int>? accept, CancellationToken cancellationToken) =>
        graph.SendAsync(new GraphCall(HttpMethod.Get, graph.Url(relative), accessToken, Accept: accept), cancellationToken);

    /// <summary>
    /// Every entry a query returns that is wanted, read page after page.
    ///
    /// The Graph answers a children query one page at a time, and a library may hold more names
    /// than a page. The walk stops once <see cref="PickerPages"/> pages have brought back a wanted
    /// entry, or after <see cref="PickerPagesAtMost"/> pages altogether, since every page is a round
    /// trip. Next-page addresses are only followed over https and on the host the walk began on.
    /// </summary>
    private async Task<List<JsonNode>> PagesAsync(string relative, Func<JsonNode?, bool> wanted, CancellationToken cancellationToken)
    {
        var values = new List<JsonNode>();
        Uri? url = graph.Url(relative);
        int counted = 0;
        // Both limits apply together: with a filter that matches nothing, the walk still stops
        // after 100 pages, and pages without a match do not count towards the 20.
        for (int page = 0; url is not null && page < PickerPagesAtMost && counted < PickerPages; page++)
        {
            GraphAnswer answer = await graph.SendAsync(new GraphCall(HttpMethod.Get, url, accessToken), cancellationToken);
            List<JsonNode> taken = Values(answer.Body).Where(wanted).ToList();
            values.AddRange(taken);
            if (taken.Count > 0)
            {
                counted++;
            }
            // If the host changed, the access token would be sent to it; so the walk only follows
            // links to the same authority over https, and otherwise stops.
            url = Uri.TryCreate(Text(answer.Body, "@odata.nextLink"), UriKind.Absolute, out Uri? next)
                && next.Scheme == Uri.UriSchemeHttps && string.Equals(next.Authority, url.Authority, StringComparison.OrdinalIgnoreCase)
                ? next : null;
        }
        return values;
    }

    private const string HiddenFormsFolder = "Forms";

    /// <summary>
    /// The Graph treats Forms as SharePoint's own folder and will not disturb it; a company that
    /// really files things under that name gets the same folder under a trailing hyphen, rather
    /// than being sent elsewhere than asked.
    /// </summary>
    public static string FolderName(StorageFolder parent, string name)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(name);
        GraphPlace? place = GraphLocations.Parse(parent.Id);
        // Only the top of a library is affected; a Forms folder deeper down is left as named.
        bool top = place is not null && !place.IsSite && place.Item is null;
        return top && string.Equals(name, HiddenFormsFolder, StringComparison.OrdinalIgnoreCase) ? name + "-" : name;
    }

    /// <summary>
    /// The library or folder a place names. The sites a search lists are only places to look, not
    /// places a document can be written, and are refused.
    /// </summary>
    private static GraphPlace DriveItemOf(string id)
    {
        GraphPlace? place = GraphLocations.Parse(id);
        // Both an unreadable id and a site id are refused with the same message.
        return place is null || place.IsSite
            ? throw new EgressException(EgressFailure.Invalid, "Choose a document library or a folder, not a site")
            : place;
    }

    private static StorageItem ItemOf(JsonNode? body, string drive) => new(
        new GraphPlace(null, drive, Text(body, "id")).Id, Text(body, "name") ?? string.Empty,
        body?["size"]?.GetValue<long>() ?? 0,
        body?["file"]?["hashes"]?["quickXorHash"]?.GetValue<string>(), Text(body, "webUrl"));

    /// <summary>
    /// A reply without a "value" array gives an empty list rather than failing.
    /// </summary>
    private static IEnumerable<JsonNode> Values(JsonNode? body) => body?["value"]?.AsArray() ?? [];

    private static string? Text(JsonNode? node, string name) =>
        node?[name] is JsonValue value && value.TryGetValue<string>(out string? text) ? text : null;

    // The fields asked for when an item is looked up.
    private const string ItemSelect = "$select=id,name,size,file,folder,webUrl";

    // Files up to SimpleUploadLimit go in one request; larger ones in pieces of ChunkSize.
    public const int SimpleUploadLimit = 4 * 1024 * 1024;       // allowed by the Graph
    /// <summary>
    /// 3,276,800 is ten times 327,680, so every piece except the last is a whole number of 320 KiB
    /// blocks.
    /// </summary>
    public const int ChunkSize         = 3276800;               // multiple of 320 KiB

    // How many sites the first screen lists, and how far PagesAsync walks.
    public const int TopSites = 50;    // sites listed when none are followed
    private const int PickerPages = 20;     // pages that brought back a match
    private const int PickerPagesAtMost = 100;  // hard cap on pages asked for

    /// <summary>A document uploaded in one request when small, and in pieces when not.</summary>
    public async Task<StorageItem?> UploadAsync(StorageUpload upload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(upload);
        GraphPlace place = DriveItemOf(upload.Folder.Id);
        // "replace" overwrites an existing file of that name; "fail" leaves it in place and the
        // upload returns null.
        string conflict = upload.Replace ? "replace" : "fail";
        // The 4 MiB boundary itself still goes in one request; only larger content opens an upload
        // session.
        JsonNode? item = upload.Content.Length <= SimpleUploadLimit
            ? await SimpleAsync(place, upload, conflict, cancellationToken)
            : await SessionAsync(place, upload, conflict, cancellationToken);
        return item is null ? null : ItemOf(item, place.Drive);
    }

    private async Task<JsonNode?> SimpleAsync(GraphPlace place, StorageUpload upload, string conflict, CancellationToken cancellationToken)
    {
        Uri url = graph.Url(place.ChildPath(upload.Name) + ":/content?@microsoft.graph.conflictBehavior=" + conflict);
        GraphAnswer answer = await graph.SendAsync(new GraphCall(
            HttpMethod.Put, url, accessToken, () => Bytes(upload.Content, 0, upload.Content.Length, upload.ContentType),
            [409]), cancellationToken);
        // A 409 is a name conflict under "fail", reported as null rather than as an error.
        return answer.Status == 409 ? null : answer.Body;
    }

    private async Task<JsonNode?> SessionAsync(GraphPlace place, StorageUpload upload, string conflict, CancellationToken cancellationToken)
    {
        JsonObject body = new() { ["item"] = new JsonObject { ["@microsoft.graph.conflictBehavior"] = conflict } };
        Uri url = graph.Url(place.ChildPath(upload.Name) + ":/createUploadSession");
        GraphAnswer created = await graph.SendAsync(new GraphCall(
            HttpMethod.Post, url, accessToken, () => EgressHttp.JsonContent(body), [409]), cancellationToken);
        if (created.Status == 409)
        {
            // The conflict is found when the session is opened, before any bytes are sent.
            return null;
        }
        // The upload address must be absolute https, because the pieces are sent to it directly,
        // outside graph.Url.
        if (!Uri.TryCreate(created.Body?["uploadUrl"]?.GetValue<string>(), UriKind.Absolute, out Uri? uploadUrl) || uploadUrl.Scheme != Uri.UriSchemeHttps)
        {
            throw new EgressException(EgressFailure.Invalid, "Microsoft 365 did not give an upload address");
        }
        return await ChunksAsync(uploadUrl, upload, cancellationToken);
    }

    // Each piece is its own request, and none of them can be re-sent if the one after fails - so
    // the whole upload is restarted instead, which the caller's next attempt does.
    private async Task<JsonNode?> ChunksAsync(Uri uploadUrl, StorageUpload upload, CancellationToken cancellationToken)
    {
        int total = upload.Content.Length;
        for (int offset = 0; offset < total; offset += ChunkSize)
        {
            // The loop variable is copied so each content factory keeps its own start, even if the
            // request is built again later.
            int start = offset;
            int length = Math.Min(ChunkSize, total - start);
            // No access token is sent, because the upload address Graph hands back carries its own
            // authorization.
            GraphAnswer piece = await graph.SendAsync(new GraphCall(
                HttpMethod.Put, uploadUrl, null, () => Range(upload.Content, start, length, total),
                [409, 404, 416]), cancellationToken);
            // 404 means the upload session has gone and 416 means the ranges no longer line up;
            // either way no piece can be resent, so the whole upload is reported as transient.
            if (piece.Status is 404 or 416)
            {
                throw new EgressException(EgressFailure.Unreachable, "The upload to Microsoft 365 was interrupted; starting it again", piece.Status);
            }
            if (piece.Status == 409)
            {
                // The conflict ends this upload without a result, so the session is deleted rather
                // than left open; a 404 here means it is already gone.
                await graph.SendAsync(new GraphCall(HttpMethod.Delete, uploadUrl, null, Accept: [404]), cancellationToken);
                return null;
            }
            // Only the last piece's reply carries the finished item; earlier replies only
            // acknowledge the range taken.
            if (start + length >= total)
            {
                return piece.Body;
            }
        }
        // Reached only when the content is empty, since the loop then never runs.
        throw new EgressException(EgressFailure.Invalid, "An empty file cannot be uploaded in pieces");
    }

    private static ByteArrayContent Bytes(byte[] content, int start, int length, string contentType) =>
        new(content, start, length) { Headers = { ContentType = new MediaTypeHeaderValue(contentType) } };

    private static ByteArrayContent Range(byte[] content, int start, int length, int total)
    {
        var part = new ByteArrayContent(content, start, length);
        // For 7,000,000 bytes this gives "bytes 0-3276799/7000000", then "bytes
        // 3276800-6553599/7000000", then "bytes 6553600-6999999/7000000"; the end is inclusive,
        // hence the minus one.
        part.Headers.ContentRange = ContentRangeHeaderValue.Parse(string.Create(CultureInfo.InvariantCulture, $"bytes {start}-{start + length - 1}/{total}"));
        return part;
    }

}
