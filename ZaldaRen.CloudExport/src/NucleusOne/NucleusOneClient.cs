using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.NucleusOne;

/// <summary>
/// Talks to the Nucleus One API. It reads organizations, projects, fields and folders,
/// makes folders, and sends documents to the upload storage.
/// </summary>
public sealed class NucleusOneClient(
    HttpClient http,
    CloudEndpoints endpoints,
    TimeProvider clock)
{
    private readonly HttpClient _http = http;
    private readonly CloudEndpoints _endpoints = endpoints;
    private readonly TimeProvider _clock = clock;

    /// <summary>
    /// The product's name, for messages that end in a person's hands.
    /// </summary>
    public const string Product = "Nucleus One";

    /// <summary>
    /// The header that says what a resumable upload step is for.
    /// </summary>
    public const string ResumableHeader = "x-goog-resumable";

    /// <summary>
    /// Longest excerpt of an error body quoted in a message; longer text is cut to this many
    /// characters.
    /// </summary>
    private const int DetailLimit = 200;

    /// <summary>
    /// Cap on cursor pages read for one parent; hitting it returns a list marked incomplete, never
    /// an error.
    /// </summary>
    private const int MaxFolderPages = 50;

    /// <summary>
    /// How many bytes of the document travel in one request.
    /// </summary>
    public const int PieceSize = 8 * 1024 * 1024;

    /// <summary>
    /// The status the upload storage answers with while pieces are still missing. HttpStatusCode
    /// has no named member for it, so it is cast from this number.
    /// </summary>
    private const int ResumeIncomplete = 308;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads every organization the key can see.
    /// </summary>
    /// <exception cref="EgressException">
    /// The key or URL was refused, the service is busy, or the answer makes no sense.
    /// </exception>
    public Task<IReadOnlyList<NucleusOneItem>> ListOrganizationsAsync(
        string key,
        CancellationToken cancellationToken) =>
        GetAsync(
            key,
            "organizations",
            (OrganizationPage page) => page.Organizations ?? [],
            cancellationToken);

    /// <summary>
    /// Reads every project the key can see in <paramref name="organizationId"/>.
    /// </summary>
    /// <exception cref="EgressException">
    /// The key or URL was refused, the service is busy, or the answer makes no sense.
    /// </exception>
    public Task<IReadOnlyList<NucleusOneItem>> ListProjectsAsync(
        string key,
        string organizationId,
        CancellationToken cancellationToken) =>
        GetAsync(
            key,
            $"organizations/{Escape(organizationId)}/projects?getAll=true",
            (ProjectPage page) => page.Projects ?? [],
            cancellationToken);

    /// <summary>
    /// Reads every field of the place's project.
    /// </summary>
    /// <exception cref="EgressException">
    /// The key or URL was refused, the service is busy, or the answer makes no sense.
    /// </exception>
    public Task<IReadOnlyList<NucleusOneField>> ListFieldsAsync(
        string key,
        NucleusOneLocation place,
        CancellationToken cancellationToken) =>
        GetAsync(
            key,
            $"{Project(place)}/fields?getAll=true",
            (FieldPage page) => page.Fields ?? [],
            cancellationToken);

    /// <summary>
    /// Reads every folder directly under <paramref name="parentId"/> but not its
    /// descendants; a <see langword="null"/> parent is the field's root.
    /// </summary>
    /// <exception cref="EgressException">
    /// The key or URL was refused, the service is busy, or the answer makes no sense.
    /// </exception>
    public async Task<NucleusOneFolderList> ListFoldersAsync(
        string key,
        NucleusOneLocation place,
        string? parentId,
        CancellationToken cancellationToken)
    {
        List<NucleusOneFolder> folders = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        string? cursor = null;
        // Stops after MaxFolderPages pages even when the service keeps handing out cursors.
        for (var page = 0; page < MaxFolderPages; page++)
        {
            // Only the parts that are set go into the query, so a root listing with no cursor asks
            // for the bare folders path.
            string query = string.Join(
                "&",
                new[]
                {
                    parentId is null ? null : $"parentId={Escape(parentId)}",
                    cursor is null ? null : $"cursor={Escape(cursor)}",
                }.Where(q => q is not null));
            string path = query.Length == 0
                ? Folders(place)
                : $"{Folders(place)}?{query}";
            FolderPage next = await GetAsync(
                key,
                path,
                (FolderPage p) => p,
                cancellationToken);
            folders.AddRange(next.DocumentFolders ?? []);
            // Paging ends on an empty page, on a missing cursor, or on a cursor already seen. The
            // last guard stops a service that repeats a cursor from looping until the page cap.
            if ((next.DocumentFolders?.Count ?? 0) <= 0
                || string.IsNullOrEmpty(next.Cursor)
                || !seen.Add(next.Cursor))
            {
                return new NucleusOneFolderList(folders, Complete: true);
            }

            cursor = next.Cursor;
        }

        // Reached only when every page carried a fresh cursor. The caller must treat this list as
        // possibly missing folders.
        return new NucleusOneFolderList(folders, Complete: false);
    }

    /// <summary>
    /// Reads one of the place's folders, or <see langword="null"/> when it is not there.
    /// </summary>
    /// <exception cref="EgressException">
    /// The key or URL was refused, the service is busy, or the answer makes no sense.
    /// </exception>
    public async Task<NucleusOneFolder?> FolderAsync(
        string key,
        NucleusOneLocation place,
        string folderId,
        CancellationToken cancellationToken)
    {
        try
        {
            return await GetAsync(
                key,
                $"{Folders(place)}/{Escape(folderId)}",
                (NucleusOneFolder folder) => folder,
                cancellationToken);
        }
        catch (EgressException e) when (e.StatusCode == 404)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks the service to make <paramref name="name"/> under
    /// <paramref name="parentId"/>, and returns the folder it answers with.
    /// </summary>
    /// <exception cref="EgressException">
    /// The key or URL was refused, the service is busy, or the answer makes no sense.
    /// </exception>
    public async Task<NucleusOneFolder> CreateFolderAsync(
        string key,
        NucleusOneLocation place,
        string? parentId,
        string name,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(place);

        // This prefix is sent as a query value and is escaped once, as a whole. Its ids go in
        // unescaped, unlike the ids in the request path.
        string prefix = $"/organizations/{place.OrganizationId}" +
                        $"/link/workspace/documents/projects/{place.ProjectId}" +
                        "/documentFolders";
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            Url($"{Folders(place)}?documentFolderPathPrefix=" +
                Uri.EscapeDataString(prefix)))
        {
            // The body is an array of one folder. A root folder is sent with an empty ParentID
            // rather than null.
            Content = EgressHttp.JsonContent(
                new JsonArray(new JsonObject
                {
                    ["Name"] = name,
                    ["ParentID"] = parentId ?? string.Empty,
                })),
        };
        using var response = await SendAsync(request, key, cancellationToken);
        List<NucleusOneFolder> answer = await ReadAsync<List<NucleusOneFolder>>(
            response,
            cancellationToken);
        // The first answered folder with an id wins. An answer without one is reported as
        // Unreachable, so the caller treats it as worth another try.
        return answer.FirstOrDefault(f => !string.IsNullOrEmpty(f.Id))
            ?? throw new EgressException(
                EgressFailure.Unreachable,
                $"{Product} did not say which folder it made for {name}; trying again");
    }

    /// <summary>
    /// Asks the service for somewhere to put one document and how to send it there.
    /// </summary>
    public Task<JsonObject> ReserveUploadAsync(
        string key,
        NucleusOneLocation place,
        CancellationToken cancellationToken) =>
        GetAsync(key, Uploads(place), (JsonObject reply) => reply, cancellationToken);

    /// <summary>
    /// Tells the upload queue to take in the document put at a reservation: the reservation goes back
    /// with the record's fields added, and the <paramref name="tags"/> where there are any.
    /// </summary>
    /// <exception cref="EgressException">
    /// The key or URL was refused, the service is busy, or the answer makes no sense.
    /// </exception>
    public async Task FinalizeAsync(
        string key,
        NucleusOneLocation place,
        JsonObject reservation,
        IReadOnlyList<string> tags,
        CancellationToken cancellationToken)
    {
        var record = (JsonObject)reservation.DeepClone();
        if (tags.Count > 0)
        {
            record["Tags"] = new JsonArray(tags.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray());
        }
        using var request = new HttpRequestMessage(HttpMethod.Post, Url(Uploads(place)))
        {
            Content = EgressHttp.JsonContent(new JsonArray(record)),
        };
        using var response = await SendAsync(request, key, cancellationToken);
    }

    /// <summary>
    /// Sends the document to the signed upload address in pieces, resuming with the
    /// storage's resumable protocol until everything has arrived.
    /// </summary>
    /// <exception cref="EgressException">
    /// The storage did not open an upload session, or stopped taking pieces.
    /// </exception>
    public async Task PutContentAsync(Uri signedUrl, byte[] pdf, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        Uri session;
        using (var start = new HttpRequestMessage(HttpMethod.Post, signedUrl))
        {
            // The opening request carries no bytes; it only asks the storage for a session
            // address, which comes back in Location.
            start.Content = new ByteArrayContent([]);
            start.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            start.Headers.TryAddWithoutValidation(ResumableHeader, "start");
            using var answer = await SendAsync(start, key: null, cancellationToken, acceptResumeIncomplete: false);
            session = answer.Headers.Location
                ?? throw new EgressException(
                    EgressFailure.Invalid,
                    "The upload storage did not open an upload session");
        }

        var sent = 0;
        // Each piece needs at most two round trips, plus slack. Example: a 20 MiB file gives 20/8
        // = 2, so (2 + 1) × 2 + 2 = 8 requests at most.
        var allowed = 2 * (pdf.Length / PieceSize + 1) + 2;
        for (var piece = 0; piece < allowed; piece++)
        {
            // The last piece is whatever remains. An empty pdf sends one zero-length piece.
            var count = Math.Min(PieceSize, pdf.Length - sent);
            using var part = new HttpRequestMessage(HttpMethod.Put, session);
            part.Content = new ByteArrayContent(pdf, sent, count);
            part.Content.Headers.ContentLength = count;
            // Content-Range is inclusive. The first 8 MiB piece of a 20 MiB file is bytes
            // 0–8388607/20971520.
            part.Content.Headers.ContentRange = new ContentRangeHeaderValue(
                sent,
                sent + count - 1,
                pdf.Length);
            using var result = await SendAsync(
                part,
                key: null,
                cancellationToken,
                acceptResumeIncomplete: true);
            // Any success ends the upload. Failures other than 308 were already thrown by
            // SendAsync.
            if (result.StatusCode != (HttpStatusCode)ResumeIncomplete)
            {
                return;
            }

            // The next piece starts where the storage says its data ends, not where this loop
            // stopped. The storage may keep fewer bytes than were sent.
            sent = Received(result);
            // A 308 that claims every byte arrived would otherwise repeat a full-range send
            // forever, so it counts as a stall.
            if (sent >= pdf.Length)
            {
                throw Stall();
            }
        }

        throw Stall();
    }

    /// <summary>
    /// Reads a Range header such as "bytes=0-8388607" as 8388608 bytes received. A missing or
    /// unparsable header means nothing was kept, so the upload restarts at 0.
    /// </summary>
    private static int Received(HttpResponseMessage response)
    {
        string? range = response.Headers.TryGetValues("Range", out var values)
            ? values.FirstOrDefault()
            : null;
        var at = range?.LastIndexOf('-') ?? -1;
        // NumberStyles.None rejects signs and spaces, so a malformed end value falls back to 0.
        return at >= 0
               && int.TryParse(
                   range!.AsSpan(at + 1),
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out var last)
            ? last + 1
            : 0;
    }

    private async Task<TOut> GetAsync<TPage, TOut>(
        string key,
        string path,
        Func<TPage, TOut> select,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url(path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Headers-only completion leaves the body to be streamed by ReadAsync.
        using var response = await SendAsync(request, key, cancellationToken);
        return select(await ReadAsync<TPage>(response, cancellationToken));
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        string? key,
        CancellationToken cancellationToken,
        bool acceptResumeIncomplete = false)
    {
        /*
         * The upload storage takes no bearer; only calls to the service carry the key.
         */
        if (key is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }

        // Added on every send of this request, including each upload piece.
        request.Headers.UserAgent.ParseAdd("ZaldaRen/6");

        HttpResponseMessage response;
        // Upload calls carry no key, so a null key names the storage in messages.
        var where = key is null ? "The upload storage" : Product;
        try
        {
            response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
        }
        catch (HttpRequestException e)
        {
            throw new EgressException(
                EgressFailure.Unreachable,
                $"Could not reach {(key is null ? "the upload storage" : Product)}",
                innerException: e);
        }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new EgressException(
                EgressFailure.Unreachable,
                $"{where} did not answer within the timeout",
                innerException: e);
        }

        /*
         * 308 counts as an answer only for the upload step that is allowed to end in one.
         */
        if (response.IsSuccessStatusCode
            || (acceptResumeIncomplete
                && response.StatusCode == (HttpStatusCode)ResumeIncomplete))
        {
            return response;
        }

        // The failed response is disposed here because the caller never receives it.
        using (response)
        {
            var status = (int)response.StatusCode;
            var detail = await ExcerptAsync(response, cancellationToken);
            var said = $"{status} {detail}".TrimEnd();
            throw status switch
            {
                401 when key is not null => new EgressException(
                    EgressFailure.AuthFailed,
                    $"{Product} did not accept the API key ({said})",
                    status),
                403 when key is not null => new EgressException(
                    EgressFailure.Invalid,
                    $"{Product} does not let the API key's user do this in that project ({said})",
                    status),
                409 => new EgressException(
                    EgressFailure.Unreachable,
                    $"{where} asked ZaldaRen to try again later ({said})",
                    status),
                429 => new EgressException(
                    EgressFailure.Unreachable,
                    $"{where} is busy or failed ({said})",
                    status)
                {
                    RetryAfter = EgressHttp.RetryAfterOf(response, _clock),
                },
                402 => new EgressException(
                    EgressFailure.Invalid,
                    $"The {Product} organization's subscription has ended ({said})",
                    status),
                410 => new EgressException(
                    EgressFailure.Invalid,
                    $"That {Product} organization is disabled ({said})",
                    status),
                418 => new EgressException(
                    EgressFailure.Invalid,
                    $"{Product} has no such project ({said})",
                    status),
                _ when status >= 500 => new EgressException(
                    EgressFailure.Unreachable,
                    $"{where} is busy or failed ({said})",
                    status)
                {
                    RetryAfter = EgressHttp.RetryAfterOf(response, _clock),
                },
                _ => new EgressException(
                    EgressFailure.Invalid,
                    $"{where} refused this ({said})",
                    status),
            };
        }
    }

    private static async Task<T> ReadAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            // A JSON null body becomes Invalid rather than a null result.
            return await response.Content.ReadFromJsonAsync<T>(
                Json,
                cancellationToken)
            ?? throw new EgressException(EgressFailure.Invalid, $"{Product} answered with nothing");
        }
        catch (JsonException e)
        {
            throw new EgressException(
                EgressFailure.Invalid,
                $"{Product} answered in a way ZaldaRen does not understand",
                innerException: e,
                statusCode: (int)response.StatusCode);
        }
    }

    /*
     * The body names the cause worth quoting; raw text is the fallback, flattened onto one
     * line and cut to a length that cannot flood a terminal — enough to recognize, not a dump.
     */
    private static async Task<string> ExcerptAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        string text;
        try
        {
            text = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (HttpRequestException)
        {
            // A body that cannot be read leaves only the status code in the message.
            return string.Empty;
        }

        try
        {
            using var body = JsonDocument.Parse(text);
            // A JSON object with a string "message" is quoted instead of the whole body. Any other
            // shape, or non-JSON, keeps the raw text.
            if (body.RootElement.ValueKind == JsonValueKind.Object
                && body.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String)
            {
                text = message.GetString() ?? string.Empty;
            }
        }
        catch (JsonException)
        {
        }

        text = text.ReplaceLineEndings(" ").Trim();
        return text.Length <= DetailLimit ? text : text[..DetailLimit];
    }

    /// <summary>
    /// Trailing slashes on the configured base are dropped so the path never gets a double slash.
    /// </summary>
    private Uri Url(string path) =>
        new(
            $"{_endpoints.NucleusOne.TrimEnd('/')}/api/v1/{path}",
            UriKind.Absolute);

    private static string Escape(string id) => Uri.EscapeDataString(id);

    private static string Project(NucleusOneLocation place)
    {
        ArgumentNullException.ThrowIfNull(place);
        return $"organizations/{Escape(place.OrganizationId)}/projects/{Escape(place.ProjectId)}";
    }

    private static string Folders(NucleusOneLocation place) => $"{Project(place)}/documentFolders";

    private static string Uploads(NucleusOneLocation place) => $"{Project(place)}/documentUploads";

    /// <summary>
    /// Reported as Unreachable with status 308, so callers may retry the whole upload.
    /// </summary>
    internal static EgressException Stall() =>
        new(
            EgressFailure.Unreachable,
            $"The upload storage is busy or failed ({ResumeIncomplete})",
            statusCode: ResumeIncomplete);
}
