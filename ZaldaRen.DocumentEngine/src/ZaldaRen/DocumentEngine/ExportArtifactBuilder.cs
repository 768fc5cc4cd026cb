using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Builds an export's package from its frozen snapshot: the searchable PDF (each page's picture
/// over the reading's text, drawn through SkiaSharp in one native lane), the OCR text and the
/// metadata, with the manifest that names their sealed identities. A package is only ever loaded
/// when every file still holds exactly the bytes sealed for it.
/// </summary>
internal static class ExportArtifactBuilder
{
    internal const string CurrentBuilderVersion = "zaldaren-skia-searchable-pdf/5";
    internal const string ManifestFileName = ".zaldaren-package.json";
    internal const string PrimaryDocument = "primary-document";
    internal const string DocumentOcr = "document-ocr";
    internal const string DocumentMetadata = "document-metadata";
    private const long MaximumPageImageBytes = 512L * 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly SemaphoreSlim PdfLane = new(1, 1);
    private static SearchableTextCoverage? _coverage;

    [ThreadStatic]
    private static bool _holdsPdfLane;

    /// <summary>Whether this thread is inside the PDF builder's native lane.</summary>
    internal static bool HoldsPdfLane => _holdsPdfLane;

    /// <summary>The three distinct artifacts, or the PDF alone.</summary>
    internal static bool IsCompleteArtifactSet(IReadOnlyList<ExportArtifact> artifacts)
        => artifacts.Count == 1
            ? artifacts[0].Role == PrimaryDocument
            : artifacts.Count == 3 && artifacts.Select(value => value.Role).ToHashSet(StringComparer.Ordinal)
                .SetEquals([PrimaryDocument, DocumentOcr, DocumentMetadata]);

    internal static int ExpectedArtifactCount(ExportSnapshot snapshot) => snapshot.PdfOnly ? 1 : 3;

    /// <summary>The temporary names a build or install of this export writes before a file is moved into place.</summary>
    internal static IReadOnlyList<string> OwnedTemporaryFileNames(ExportSnapshot snapshot)
        => FileNames(snapshot).Select(name => FileSystemExportAdapter.TemporaryName(name, snapshot.ExportId))
            .Append(FileSystemExportAdapter.TemporaryName(ManifestFileName, snapshot.ExportId))
            .ToList();

    private static IEnumerable<string> FileNames(ExportSnapshot snapshot)
    {
        var baseName = snapshot.Name.ResolvedBaseName;
        yield return baseName + ".pdf";
        if (snapshot.PdfOnly) yield break;
        yield return baseName + ".txt";
        yield return baseName + ".json";
    }

    /// <summary>
    /// The runs of text a page's layer holds, in the order they are drawn. This builder's PDF
    /// writer places every glyph of a line on its own, so each character of a line, as the font
    /// can write it, is one run, carrying the line's box.
    /// </summary>
    internal static IReadOnlyList<(string Text, SKRect Box)> SearchableTextRunsForBuilder(PageResult page,
        string builderVersion)
    {
        if (builderVersion != CurrentBuilderVersion)
            throw new NotSupportedException($"This export was written by PDF builder {builderVersion}, which this version cannot reproduce.");
        return TextLines(page)
            .SelectMany(line => line.Text.EnumerateRunes().Select(rune => (Text: rune.ToString(), line.Box)))
            .ToList();
    }

    /// <summary>
    /// Each recognised line as the builder's font can write it, with the box the reading gave it;
    /// lines with nothing drawable are left out.
    /// </summary>
    private static IReadOnlyList<(string Text, SKRect Box)> TextLines(PageResult page)
    {
        var coverage = Coverage();
        return (page.Lines ?? [])
            .Where(line => line.Polygon is { Count: > 0 })
            .Select(line => (Text: coverage.Drawable(line.Text ?? "").Text, Box: new SKRect(
                line.Polygon.Min(point => point.X), line.Polygon.Min(point => point.Y),
                line.Polygon.Max(point => point.X), line.Polygon.Max(point => point.Y))))
            .Where(run => run.Text.Trim().Length > 0)
            .ToList();
    }

    private static SearchableTextCoverage Coverage()
        => _coverage ?? InLane(() => _coverage ??= SearchableTextCoverage.Read(SearchableTextCoverage.Typeface));

    private static T InLane<T>(Func<T> work)
    {
        if (_holdsPdfLane) return work();
        PdfLane.Wait();
        _holdsPdfLane = true;
        try { return work(); }
        finally
        {
            _holdsPdfLane = false;
            PdfLane.Release();
        }
    }

    /// <summary>
    /// Writes the package into staging from the frozen snapshot and seals its identities. The page
    /// pictures must still be the ones frozen; a Content Central receipt being recovered is
    /// written into the metadata.
    /// </summary>
    internal static BuiltExportPackage Build(ExportSnapshot snapshot, string staging,
        Action<int>? beforePageReserve, Action<int>? beforePage,
        ContentCentralDocumentReceipt? contentCentralReceiptRecovery,
        Action<IReadOnlyList<ExportArtifact>>? sealArtifacts)
    {
        Directory.CreateDirectory(staging);
        FileSystemExportAdapter.RejectReparsePoints(staging);
        var version = snapshot.Generator?.PdfBuilderVersion ?? CurrentBuilderVersion;
        var baseName = snapshot.Name.ResolvedBaseName;
        var pdfPath = Path.Combine(staging, baseName + ".pdf");
        WriteAtomically(snapshot, pdfPath, stream => WritePdf(snapshot, version, stream, beforePageReserve, beforePage));
        SearchablePdfValidator.RequireValid(snapshot, pdfPath, version);
        if (snapshot.PdfProfile == "pdfa-2u")
            PdfAValidator.RequireCompliant(pdfPath);
        var artifacts = new List<ExportArtifact> { Identify(pdfPath, PrimaryDocument, "application/pdf", snapshot.PdfProfile) };
        if (!snapshot.PdfOnly)
        {
            var ocrPath = Path.Combine(staging, baseName + ".txt");
            WriteAtomically(snapshot, ocrPath, stream => stream.Write(OcrText(snapshot)));
            artifacts.Add(Identify(ocrPath, DocumentOcr, "text/plain; charset=utf-8"));
            var metadataPath = Path.Combine(staging, baseName + ".json");
            WriteAtomically(snapshot, metadataPath, stream => stream.Write(Metadata(snapshot, contentCentralReceiptRecovery)));
            artifacts.Add(Identify(metadataPath, DocumentMetadata, "application/json"));
        }
        sealArtifacts?.Invoke(artifacts);
        WriteManifest(snapshot, staging, artifacts);
        return Package(snapshot, staging, artifacts);
    }

    private static void WritePdf(ExportSnapshot snapshot, string version, Stream output,
        Action<int>? beforePageReserve, Action<int>? beforePage)
        => InLane(() =>
        {
            var coverage = Coverage();
            var metadata = new SKDocumentPdfMetadata
            {
                Title = snapshot.Name.ResolvedBaseName,
                Creator = EngineText.ProductName,
                Producer = version,
                Creation = snapshot.FrozenAtUtc.UtcDateTime,
                Modified = snapshot.FrozenAtUtc.UtcDateTime,
                PdfA = snapshot.PdfProfile.StartsWith("pdfa", StringComparison.OrdinalIgnoreCase),
                RasterDpi = 300,
            };
            using var document = SKDocument.CreatePdf(output, metadata)
                ?? throw new NotSupportedException("This computer cannot write PDF files.");
            using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
            using var font = new SKFont(SearchableTextCoverage.Typeface);
            foreach (var page in snapshot.Document.Pages)
            {
                beforePageReserve?.Invoke(page.Number);
                using var picture = PagePicture(snapshot, page);
                beforePage?.Invoke(page.Number);
                // The version decides the runs the file must hold; an unknown one is refused here.
                SearchableTextRunsForBuilder(page, version);
                var runs = TextLines(page);
                coverage.RequireTextFont(runs.Count);
                float width = picture.Width, height = picture.Height;
                var scale = (float)(72.0 / (page.DpiX > 0 ? page.DpiX : 300));
                var canvas = document.BeginPage(width * scale, height * scale);
                canvas.Scale(scale);
                // The reading goes under the picture, which then hides it.
                foreach (var run in runs)
                    SearchableTextPlacement.Draw(canvas, font, paint, run.Text, run.Box, width, height);
                canvas.DrawBitmap(picture, SKRect.Create(width, height));
                document.EndPage();
            }
            document.Close();
            return true;
        });

    /// <summary>A page's picture, refused unless it is still the file frozen for the page.</summary>
    private static SKBitmap PagePicture(ExportSnapshot snapshot, PageResult page)
    {
        using var file = FileSystemExportAdapter.OpenBoundedPhysicalFileForRead(page.PreviewPath, MaximumPageImageBytes);
        var bytes = new byte[file.Length];
        file.ReadExactly(bytes);
        var frozen = snapshot.PageAssets?.FirstOrDefault(asset => asset.PageNumber == page.Number);
        if (frozen is not null && (frozen.Bytes != bytes.Length
                || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(frozen.Sha256, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException($"Page {page.Number}'s picture changed after the document was frozen.");
        return SKBitmap.Decode(bytes) ?? throw new InvalidDataException($"Page {page.Number}'s picture cannot be read.");
    }

    private static byte[] OcrText(ExportSnapshot snapshot)
        => Encoding.UTF8.GetBytes(string.Join("\f\n", snapshot.Document.Pages.Select(page => page.Text ?? "")));

    private static byte[] Metadata(ExportSnapshot snapshot, ContentCentralDocumentReceipt? receipt)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            snapshot.ExportId,
            snapshot.JobId,
            snapshot.JobName,
            snapshot.BatchId,
            snapshot.DocumentId,
            DocumentType = snapshot.DocumentType.Name,
            snapshot.FrozenAtUtc,
            FileName = snapshot.Name.ResolvedBaseName + ".pdf",
            Folders = snapshot.Name.LogicalFolders,
            Pages = snapshot.Document.Pages.Count,
            Fields = snapshot.Document.Fields.Select(field => new { field.FieldId, field.Name, field.Value, field.CanonicalValue }),
            ContentCentral = receipt,
        }, Json);

    private static void WriteAtomically(ExportSnapshot snapshot, string path, Action<Stream> write)
    {
        var temporary = Path.Combine(Path.GetDirectoryName(path)!,
            FileSystemExportAdapter.TemporaryName(Path.GetFileName(path), snapshot.ExportId));
        try
        {
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static ExportArtifact Identify(string path, string role, string mediaType, string? profile = null)
    {
        using var stream = FileSystemExportAdapter.OpenBoundedPhysicalFileForRead(path, long.MaxValue);
        return new ExportArtifact(role, Path.GetFileName(path), mediaType, stream.Length,
            Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), profile);
    }

    private static void WriteManifest(ExportSnapshot snapshot, string directory, IReadOnlyList<ExportArtifact> artifacts)
        => WriteAtomically(snapshot, Path.Combine(directory, ManifestFileName),
            stream => stream.Write(JsonSerializer.SerializeToUtf8Bytes(
                new PackageManifest(snapshot.ExportId, artifacts), Json)));

    private sealed record PackageManifest(string ExportId, IReadOnlyList<ExportArtifact> Artifacts);

    private static BuiltExportPackage Package(ExportSnapshot snapshot, string directory, IReadOnlyList<ExportArtifact> artifacts)
    {
        string PathOf(string role) => artifacts.FirstOrDefault(value => value.Role == role) is { } artifact
            ? Path.Combine(directory, artifact.FileName) : "";
        return new BuiltExportPackage(directory, PathOf(PrimaryDocument), PathOf(DocumentOcr), PathOf(DocumentMetadata), artifacts);
    }

    /// <summary>
    /// The package staged in directory, when its manifest and every file still hold the sealed
    /// identities; otherwise null. Before the first delivery a PDF whose text layer no longer
    /// matches the frozen reading also answers null, so it is rebuilt.
    /// </summary>
    internal static BuiltExportPackage? LoadExisting(ExportSnapshot snapshot, string directory,
        IReadOnlyList<ExportArtifact> artifacts, bool allowSemanticRepairBeforeFirstDelivery = false)
    {
        if (!IsCompleteArtifactSet(artifacts) || artifacts.Count != ExpectedArtifactCount(snapshot)
            || !Directory.Exists(directory))
            return null;
        var manifestPath = Path.Combine(directory, ManifestFileName);
        if (!File.Exists(manifestPath)) return null;
        FileSystemExportAdapter.RejectReparsePoints(manifestPath);
        var manifest = JsonSerializer.Deserialize<PackageManifest>(File.ReadAllBytes(manifestPath), Json);
        if (manifest is null || manifest.ExportId != snapshot.ExportId || !SameIdentities(manifest.Artifacts, artifacts)
            || !artifacts.All(artifact => FileSystemExportAdapter.SameFile(Path.Combine(directory, artifact.FileName), artifact)))
            return null;
        var package = Package(snapshot, directory, artifacts);
        if (allowSemanticRepairBeforeFirstDelivery)
        {
            try { SearchablePdfValidator.RequireValid(snapshot, package.PdfPath, snapshot.Generator?.PdfBuilderVersion ?? CurrentBuilderVersion); }
            catch (Exception error) when (error is InvalidDataException or NotSupportedException) { return null; }
        }
        return package;
    }

    /// <summary>Writes the manifest again from the sealed record when every file still matches it.</summary>
    internal static bool TryRestoreSealedPackageManifest(ExportSnapshot snapshot, string directory,
        IReadOnlyList<ExportArtifact> artifacts)
    {
        if (!IsCompleteArtifactSet(artifacts) || !Directory.Exists(directory)
            || File.Exists(Path.Combine(directory, ManifestFileName))
            || !artifacts.All(artifact => FileSystemExportAdapter.SameFile(Path.Combine(directory, artifact.FileName), artifact)))
            return false;
        WriteManifest(snapshot, directory, artifacts);
        return true;
    }

    /// <summary>Puts a package built elsewhere into staging under the given identities, file by file.</summary>
    internal static void InstallRebuiltPackage(ExportSnapshot snapshot, BuiltExportPackage package, string staging,
        IReadOnlyList<ExportArtifact> artifacts)
    {
        Directory.CreateDirectory(staging);
        FileSystemExportAdapter.RejectReparsePoints(staging);
        foreach (var artifact in artifacts)
        {
            var source = Path.Combine(package.Directory, artifact.FileName);
            if (!FileSystemExportAdapter.SameFile(source, artifact))
                throw new InvalidDataException($"The rebuilt {artifact.Role} does not match its sealed identity.");
            var target = Path.Combine(staging, artifact.FileName);
            if (Path.GetFullPath(source) == Path.GetFullPath(target)) continue;
            WriteAtomically(snapshot, target, stream =>
            {
                using var input = FileSystemExportAdapter.OpenBoundedPhysicalFileForRead(source, artifact.Bytes);
                input.CopyTo(stream);
            });
        }
        WriteManifest(snapshot, staging, artifacts);
    }

    /// <summary>
    /// The package with Content Central's receipt written into its metadata. The PDF and OCR stay
    /// as sealed; the new identities are sealed (through the callback) before the manifest names
    /// them.
    /// </summary>
    internal static BuiltExportPackage FinalizeContentCentralMetadata(ExportSnapshot snapshot, BuiltExportPackage package,
        ContentCentralDocumentReceipt receipt, Action<string>? beforeMetadataWrite, Action<string>? afterMetadataWrite,
        Action<string>? beforeManifestWrite, Action<IReadOnlyList<ExportArtifact>> sealFinalized)
    {
        var metadata = package.Artifacts.FirstOrDefault(value => value.Role == DocumentMetadata);
        if (metadata is null) return package;
        var path = Path.Combine(package.Directory, metadata.FileName);
        beforeMetadataWrite?.Invoke(path);
        WriteAtomically(snapshot, path, stream => stream.Write(Metadata(snapshot, receipt)));
        afterMetadataWrite?.Invoke(path);
        var finalized = package.Artifacts
            .Select(value => value.Role == DocumentMetadata ? Identify(path, DocumentMetadata, value.MediaType, value.Profile) : value)
            .ToList();
        sealFinalized(finalized);
        beforeManifestWrite?.Invoke(package.Directory);
        WriteManifest(snapshot, package.Directory, finalized);
        return Package(snapshot, package.Directory, finalized);
    }

    /// <summary>
    /// After a committed remote operation, the metadata is restored from the receipt over the
    /// sealed PDF and OCR in staging; the PDF is never rebuilt.
    /// </summary>
    internal static BuiltExportPackage FinalizeContentCentralMetadataFromSealedArtifacts(ExportSnapshot snapshot,
        string staging, IReadOnlyList<ExportArtifact> artifacts, ContentCentralDocumentReceipt receipt,
        Action<string>? beforeMetadataWrite, Action<string>? afterMetadataWrite, Action<string>? beforeManifestWrite,
        Action<IReadOnlyList<ExportArtifact>> sealFinalized)
    {
        if (!artifacts.Where(value => value.Role != DocumentMetadata)
                .All(artifact => FileSystemExportAdapter.SameFile(Path.Combine(staging, artifact.FileName), artifact)))
            throw new InvalidDataException("The sealed PDF or OCR text is no longer in staging; it cannot be rebuilt after delivery.");
        return FinalizeContentCentralMetadata(snapshot, Package(snapshot, staging, artifacts), receipt,
            beforeMetadataWrite, afterMetadataWrite, beforeManifestWrite, sealFinalized);
    }

    private static bool SameIdentities(IReadOnlyList<ExportArtifact> left, IReadOnlyList<ExportArtifact> right)
        => left.Count == right.Count && right.All(value => left.Any(other => other.Role == value.Role
            && other.FileName == value.FileName && other.MediaType == value.MediaType && other.Bytes == value.Bytes
            && other.Sha256.Equals(value.Sha256, StringComparison.OrdinalIgnoreCase) && other.Profile == value.Profile));
}
