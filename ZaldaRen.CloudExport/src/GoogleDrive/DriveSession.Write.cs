using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.GoogleDrive;

/// <summary>
/// Writing half of a session on someone's own Google Drive: filing a finished export into a chosen folder,
/// either replacing an earlier copy or leaving it alone, and sending large files in resumable pieces.
/// </summary>
public sealed partial class DriveSession
{
    public async Task<StorageItem?> UploadAsync(StorageUpload upload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(upload);
        var place = FolderOf(upload.Folder.Id);
        // An existing copy is found first; when Replace is off, that copy is left untouched and
        // null is returned.
        var existing = await FindAsync(upload.Folder, upload.Name, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return upload.Replace ? ItemOf(await ReplaceAsync(DrivePlaces.FileOf(existing.Id)!, upload, cancellationToken).ConfigureAwait(false)) : null;
        }

        var created = await CreateAsync(place, upload, cancellationToken).ConfigureAwait(false);
        // A replacing upload skips duplicate resolution: its new copy is reported as is.
        if (upload.Replace)
        {
            return ItemOf(created);
        }
        // Two jobs uploading the same new name at once may each create a copy; only the job whose copy is
        // the oldest reports it, and the other copy is removed.
        var oldest = await OldestAsync(DriveQuery.FilesNamed(place.Folder, upload.Name), place, Text(created, "id"), keepUnlisted: false, cancellationToken)
            .ConfigureAwait(false);
        // Null from OldestAsync means the listing does not show the new copy yet, so it is kept
        // and reported.
        return oldest is null || Text(oldest, "id") == Text(created, "id") ? ItemOf(created) : null;
    }

    private async Task<JsonNode?> CreateAsync(DrivePlace place, StorageUpload upload, CancellationToken cancellationToken)
    {
        var metadata = new JsonObject { ["name"] = upload.Name, ["parents"] = new JsonArray(place.Folder) };
        if (upload.Content.Length > MultipartLimit)
        {
            return await ResumableAsync(HttpMethod.Post, drive.UploadUrl($"?uploadType=resumable&{AllDrives}&fields={FileFields}"), metadata, upload, cancellationToken).ConfigureAwait(false);
        }
        var url = drive.UploadUrl($"?uploadType=multipart&{AllDrives}&fields={FileFields}");
        return (await drive.SendAsync(new DriveCall(HttpMethod.Post, url, accessToken, () => Multipart(metadata, upload)), cancellationToken).ConfigureAwait(false)).Body;
    }

    private async Task<JsonNode?> ReplaceAsync(string fileId, StorageUpload upload, CancellationToken cancellationToken)
    {
        var id = Uri.EscapeDataString(fileId);
        if (upload.Content.Length > MultipartLimit)
        {
            // An empty metadata object keeps the file's name and parents while its content is
            // replaced.
            return await ResumableAsync(HttpMethod.Patch, drive.UploadUrl($"/{id}?uploadType=resumable&{AllDrives}&fields={FileFields}"), new JsonObject(), upload, cancellationToken).ConfigureAwait(false);
        }
        var url = drive.UploadUrl($"/{id}?uploadType=media&{AllDrives}&fields={FileFields}");
        return (await drive.SendAsync(new DriveCall(HttpMethod.Patch, url, accessToken, () => BytesOf(upload.Content, 0, upload.Content.Length, upload.ContentType)), cancellationToken).ConfigureAwait(false)).Body;
    }

    /// <summary>
    /// A large file goes through a resumable session: the opening request carries the metadata and declares
    /// the file's type and length, and Drive answers with the address the pieces are sent to, which must be
    /// on Drive's own host over HTTPS.
    /// </summary>
    private async Task<JsonNode?> ResumableAsync(HttpMethod method, Uri start, JsonObject metadata, StorageUpload upload, CancellationToken cancellationToken)
    {
        var withContentTotals = new Dictionary<string, string>
        {
            ["X-Upload-Content-Type"] = upload.ContentType,
            ["X-Upload-Content-Length"] = upload.Content.Length.ToString(CultureInfo.InvariantCulture),
        };
        var opening = await drive.SendAsync(new DriveCall(method, start, accessToken, () => EgressHttp.JsonContent(metadata)) { Headers = withContentTotals }, cancellationToken).ConfigureAwait(false);
        // The session address must be absolute, HTTPS and on Drive's own host; pieces are sent
        // without the access token, so no other place may receive them.
        if (opening.Location is not { IsAbsoluteUri: true } destination || destination.Scheme != Uri.UriSchemeHttps
            || !string.Equals(destination.Host, drive.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new EgressException(EgressFailure.Unreachable, "Google Drive did not give an upload address");
        }
        return await PiecesAsync(destination, upload, cancellationToken).ConfigureAwait(false);
    }

    private async Task<JsonNode?> PiecesAsync(Uri address, StorageUpload upload, CancellationToken cancellationToken)
    {
        var total = upload.Content.Length;
        // Enough tries for every piece twice plus two; e.g. 10 MiB gives 2 × (2 + 1) + 2 = 8
        // attempts.
        var allowed = 2 * (total / ChunkSize + 1) + 2;
        var received = 0;
        for (var piece = 0; piece < allowed; piece++)
        {
            // Each piece starts right after the last byte Drive says it holds.
            var start = received;
            var length = Math.Min(ChunkSize, total - start);
            // No token is sent; the session address itself authorises the pieces.
            var sent = await drive.SendAsync(new DriveCall(HttpMethod.Put, address, null, () => Range(upload.Content, start, length, total), [308]), cancellationToken).ConfigureAwait(false);
            // Any status other than 308 ends the upload with its body; failures arrive as
            // exceptions from SendAsync.
            if (sent.Status != 308)
            {
                return sent.Body;
            }
            received = Received(sent.Range);
        }
        throw new EgressException(EgressFailure.Unreachable, "Google Drive kept asking for the same part of the file; trying again");
    }

    /// <summary>How much Google says it holds, from its own <c>Range</c> header; nothing for a fresh session.</summary>
    private static int Received(string? range)
    {
        // Google's header reads like "bytes=0-4194303", so the last byte held is after the final
        // dash; 4194303 gives 4194304 received.
        var dash = range?.LastIndexOf('-') ?? -1;
        // A missing or unparseable range means nothing was kept, so the upload restarts from byte
        // 0.
        return dash >= 0 && int.TryParse(range![(dash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var last) ? last + 1 : 0;
    }

    private static MultipartContent Multipart(JsonObject metadata, StorageUpload upload)
    {
        var body = new MultipartContent("related");
        body.Add(new StringContent(metadata.ToJsonString(), Encoding.UTF8, "application/json"));
        body.Add(BytesOf(upload.Content, 0, upload.Content.Length, upload.ContentType));
        return body;
    }

    private static ByteArrayContent BytesOf(byte[] content, int start, int length, string contentType) =>
        new(content, start, length) { Headers = { ContentType = new MediaTypeHeaderValue(contentType) } };

    /// <summary>One piece of a resumable upload, with the range of the file it covers.</summary>
    private static ByteArrayContent Range(byte[] content, int start, int length, int total)
    {
        var part = new ByteArrayContent(content, start, length);
        // For example start 0, length 4194304, total 10485760 gives "bytes 0-4194303/10485760".
        part.Headers.ContentRange = ContentRangeHeaderValue.Parse(
            $"bytes {start.ToString(CultureInfo.InvariantCulture)}-{(start + length - 1).ToString(CultureInfo.InvariantCulture)}/{total.ToString(CultureInfo.InvariantCulture)}");
        return part;
    }
}
