/*
 * Builds the cloud export service as the engine does, but on a temporary data folder and with all
 * nine service endpoints set to one local CloudStorageServer. Tests sign in through SignInAsync,
 * add documents to the Exports source, let the service deliver them, and read the filed bytes back
 * with ReadBackAsync. Two HTTP clients are kept apart: Browser plays the person's browser and
 * follows redirects, while the service's own client does not. Dispose shuts the service, then the
 * server, then deletes the folder holding the store and tokens.
 */
using System.Text;
using ZaldaRen.CloudExport.Delivery;
using ZaldaRen.CloudExport.Desktop;
using ZaldaRen.CloudExport.Storage;
using ZaldaRen.Stubs.CloudStorage;

namespace ZaldaRen.CloudExport.Tests;

/// <summary>The service as the engine builds it, on a data folder of its own, every service's address pointed at the stand-in server.</summary>
public sealed class CloudExportWorld : IDisposable
{
    public readonly CloudStorageServer Server = CloudStorageServer.Start();
    /// <summary>
    /// Holds the delivery database, the saved tokens and the API key intake folder.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("cloud-export-").FullName;
    public readonly HttpClient Browser = new();
    public readonly Exports Source = new();
    public readonly CloudExportService Service;
    public readonly CloudExportStore Store;
    /// <summary>
    /// With AllowAutoRedirect off, a redirect reaches the service as the response itself.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler { AllowAutoRedirect = false });

    public CloudExportWorld()
    {
        var o = Server.Origin;
        Store = new CloudExportStore(Path.Combine(Root, "cloud-exports.db"));
        // The service and the public Store share one database file, so a test can read through
        // Store what the service wrote.
        Service = new CloudExportService(Store, new DpapiCloudTokenStore(Root),
            new CloudProviders(_http, new CloudEndpoints(o, o, o, o, o, o, o, o, o), TimeProvider.System, _ => new StorageClient("zaldaren-desktop"), shown: _ => true),
            new OAuthClient(_http, TimeProvider.System), Source, keys: new ApiKeyIntake(Root));
    }

    /// <summary>Signs in as a person would: the browser opens the address, the stand-in answers at once.</summary>
    public async Task<CloudAccount> SignInAsync(string kind)
    {
        // The key-based kind has no browser sign-in: a key is fetched from the server and handed
        // in as a file named by a fresh reference.
        if (kind == StorageKinds.NucleusOne)
        {
            var key = await (await Browser.PostAsync(Server.Origin + "/stand-in/api-keys", null)).Content.ReadAsStringAsync();
            var reference = "ckey_" + Guid.NewGuid().ToString("N");
            // The intake folder may not exist yet in a new data folder, so it is created before
            // the key file is written.
            Directory.CreateDirectory(Path.Combine(Root, ApiKeyIntake.FolderName));
            File.WriteAllText(Path.Combine(Root, ApiKeyIntake.FolderName, reference), key);
            return await Service.ConnectKeyAsync(kind, reference, null, CancellationToken.None);
        }
        // Opening the URL with the redirect-following Browser lets the sign-in complete without a
        // person; the status is then polled.
        var view = Service.StartSignIn(kind);
        (await Browser.GetAsync(view.Url)).EnsureSuccessStatusCode();
        // At most 200 polls 50 ms apart, so a sign-in gets about ten seconds before its state is
        // reported.
        for (var i = 0; i < 200 && view.State == CloudSignInStates.Waiting; i++)
        {
            await Task.Delay(50);
            view = Service.SignInStatus(view.SignInId);
        }
        // Anything but a finished account, a timeout or a failure included, throws with the state
        // and message.
        return view.Account ?? throw new InvalidOperationException(view.State + ": " + view.Message);
    }

    public async Task<byte[]?> ReadBackAsync(string space, string path)
    {
        // The path is URL-escaped so spaces and brackets, as in Invoice (2).pdf, reach the server
        // intact.
        var answer = await Browser.GetAsync($"{Server.Origin}/stand-in/file?space={space}&path={Uri.EscapeDataString(path)}");
        // A non-success answer, such as for a file that is not there, comes back as null.
        return answer.IsSuccessStatusCode ? await answer.Content.ReadAsByteArrayAsync() : null;
    }

    public void Dispose()
    {
        Service.Dispose();
        Server.Dispose();
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>A small one-page PDF with a classic cross-reference table, told apart by a comment.</summary>
    public static byte[] Pdf(string text)
    {
        // Catalog, page tree, and one page 200 points square.
        string[] objects = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>"];
        // The comment line carries the text, so documents with different text have different
        // bytes.
        var pdf = new StringBuilder($"%PDF-1.4\n% {text}\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Offsets are counted in characters; Latin1 below makes one character one byte, so
            // they are byte offsets for the table.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // The count is objects + 1 because entry 0 is the free-list head with generation 65535.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each entry is a 10-digit offset, a 5-digit generation and n, then space and newline: the
        // fixed 20-byte lines a classic table needs.
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        // startxref points at the xref keyword, whose offset was recorded before the table was
        // appended.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>The exports the engine's store would offer.</summary>
    public sealed class Exports : ICloudExportSource
    {
        private readonly List<CloudExportDocument> _documents = [];

        public CloudExportDocument Add(string baseName, params string[] folders)
        {
            // The PDF text is the base name plus the current count, so repeated names still give
            // distinct files; FrozenUtc is a minute ahead, and two field values are attached.
            var document = new CloudExportDocument(Guid.NewGuid().ToString("N"), "Invoice", folders, baseName,
                Pdf(baseName + _documents.Count), false, DateTimeOffset.UtcNow.AddMinutes(1), [new("Invoice No", "A-17"), new("Amount", "1,234.50")]);
            _documents.Add(document);
            return document;
        }

        /// <summary>
        /// jobId only fills the candidates: every job sees the same documents, those frozen at or
        /// after fromUtc, paged by offset and limit.
        /// </summary>
        public IReadOnlyList<CloudExportCandidate> Exported(string jobId, DateTimeOffset? fromUtc, int offset, int limit) =>
            _documents.Where(d => fromUtc is null || d.FrozenUtc >= fromUtc).Skip(offset).Take(limit)
                .Select(d => new CloudExportCandidate(d.ExportId, jobId, d.BaseName, d.FrozenUtc)).ToList();

        /// <summary>
        /// Counts by FrozenUtc alone, whatever the job.
        /// </summary>
        public int CountExportedBefore(string jobId, DateTimeOffset beforeUtc) => _documents.Count(d => d.FrozenUtc < beforeUtc);

        public CloudExportDocument Open(string exportId) => _documents.FirstOrDefault(d => d.ExportId == exportId)!;
    }
}
