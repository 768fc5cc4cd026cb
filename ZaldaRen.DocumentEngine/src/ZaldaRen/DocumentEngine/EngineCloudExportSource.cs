using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ZaldaRen.CloudExport.Delivery;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The delivery process's view of the exports the engine holds.
///
/// <para>This class holds the engine's document store and reads the exported documents from
/// it; its caller sees only the candidates it is given.</para>
/// </summary>
internal sealed class EngineCloudExportSource : ICloudExportSource
{
    private readonly DocumentStore _store;

    private const string PrimaryDocument = "primary-document";

    /// <summary>
    /// The longest PDF this delivery process will read for an upload. The bound exists so
    /// that a file made large since it was written cannot fill this process's memory.
    /// </summary>
    private const long MaxPdfBytes = 1 << 30;

    public EngineCloudExportSource(DocumentStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Only documents the engine has finished with: exported and purged ones.
    /// </summary>
    private static readonly string[] Finished =
    [
        "exported",
        "purged",
    ];

    /// <summary>
    /// Each finished state is queried on its own with the same offset and limit, so a page can hold
    /// up to twice the limit, exported documents first, then purged ones.
    /// </summary>
    public IReadOnlyList<CloudExportCandidate> Exported(string jobId,
        DateTimeOffset? fromUtc, int offset, int limit)
        => Finished
            .SelectMany(state => _store.ListExportedDocuments(jobId, offset, limit,
                query: null, documentType: null,
                state: state, exportedFromUtc: fromUtc).Documents)
            .Select(document => new CloudExportCandidate(document.ExportId, document.JobId,
                Label(document), document.VerifiedAtUtc ?? document.FrozenAtUtc))
            .ToList();

    /// <summary>
    /// The same documents, restricted to those the engine routed to the given cloud
    /// destination.
    /// <para>
    /// The state is passed for each state in turn, the same per-state call the unrouted
    /// method makes, so a page returns the same order whichever method fills it.
    /// </para>
    /// </summary>
    public IReadOnlyList<CloudExportCandidate> RoutedExports(string jobId,
        string cloudDestinationId, DateTimeOffset? fromUtc, int offset, int limit)
        => Finished
            .SelectMany(state => _store.ListExportedDocuments(jobId, offset, limit,
                null, null, state, fromUtc, null, true, cloudDestinationId).Documents)
            .Select(document => new CloudExportCandidate(document.ExportId, document.JobId,
                Label(document), document.VerifiedAtUtc ?? document.FrozenAtUtc))
            .ToList();

    /// <summary>
    /// A limit of one keeps the rows fetched to a minimum; only the Total of each state is used,
    /// and the two totals are added.
    /// </summary>
    public int CountExportedBefore(string jobId, DateTimeOffset beforeUtc)
        => Finished.Sum(state => _store.ListExportedDocuments(jobId, 0, 1, query: null,
            documentType: null, state: state, exportedToUtc: beforeUtc).Total);

    /// <summary>
    /// The exported document as it was frozen: its name, the fields it was sent with and its PDF,
    /// read from the retained package. A record that is gone, or a PDF no longer the one sealed,
    /// answers null.
    /// </summary>
    public CloudExportDocument Open(string exportId)
    {
        var summary = _store.GetExportDocument(exportId);
        var stored = _store.GetStoredExport(exportId);
        var artifact = stored?.Artifacts.FirstOrDefault(item => item.Role == PrimaryDocument);
        if (summary is null || stored is null || artifact is null
            || string.IsNullOrWhiteSpace(stored.LocalPackagePath))
        {
            return null!;
        }
        var pdf = ReadIfSame(Path.Combine(stored.LocalPackagePath, artifact.FileName), artifact);
        if (pdf is null)
        {
            return null!;
        }
        var snapshot = stored.Snapshot;
        // The job's own field order; a field read under its id first, then under its name.
        var written = snapshot.DocumentType.Fields
            .Select(field => (field.Name, Captured: snapshot.Document.Fields.FirstOrDefault(item => item.FieldId == field.Id)
                ?? snapshot.Document.Fields.FirstOrDefault(item =>
                    item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))))
            .Where(pair => pair.Captured is not null && !string.IsNullOrWhiteSpace(pair.Captured.Value))
            .Select(pair => KeyValuePair.Create(pair.Name, pair.Captured!.Value!))
            .ToList();
        return new CloudExportDocument(exportId, summary.DocumentType,
            summary.RealizedLogicalFolders ?? summary.LogicalFolders, summary.ResolvedBaseName, pdf,
            snapshot.PdfProfile.StartsWith("pdfa", StringComparison.OrdinalIgnoreCase),
            snapshot.FrozenAtUtc, CloudFields(snapshot, written));
    }

    /// <summary>
    /// The fields a completed document is sent with.
    ///
    /// <para>A <c>date</c>-kind field whose canonical value is one day in yyyy-MM-dd, or two
    /// such days joined by a slash, is sent as that value. A date field without such a value
    /// whose printed text is a period of numeric day-month pairs that read either way is left
    /// out rather than guessed. Every other field is sent as written.</para>
    /// </summary>
    internal static IReadOnlyList<KeyValuePair<string, string>> CloudFields(
        ExportSnapshot snapshot, IReadOnlyList<KeyValuePair<string, string>> written)
    {
        // Both collections use ordinal keys, so field names must match exactly as written, case
        // included, against the written pairs.
        var days = new Dictionary<string, string>(StringComparer.Ordinal);
        var unsent = new HashSet<string>(StringComparer.Ordinal);

        foreach (var field in snapshot.DocumentType.Fields.Where(item
                     => item.Kind.Equals("date", StringComparison.OrdinalIgnoreCase)))
        {
            // The match by field id is tried first; the name match, which ignores case, is only a
            // fallback for captured fields without that id.
            var captured = snapshot.Document.Fields.FirstOrDefault(item => item.FieldId == field.Id)
                ?? snapshot.Document.Fields.FirstOrDefault(item =>
                    item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (captured is null || string.IsNullOrWhiteSpace(captured.Value))
            {
                continue;
            }

            // A canonical value that is one day, or two days joined by a slash, is sent as
            // it stands.
            if (captured.CanonicalValue is { } value
                && (IsoDay(value) || value.Split('/') is [var first, var last]
                    && IsoDay(first) && IsoDay(last)))
            {
                // TryAdd keeps the first value when two date fields share a name, so a later one
                // never overwrites it.
                days.TryAdd(field.Name, value);
                continue;
            }

            // Only a date field with no usable canonical value gets here; its printed text decides
            // whether it is held back.
            if (IsEitherWayPeriod(captured.Value))
            {
                unsent.Add(field.Name);
            }
        }

        // With no date changes the caller's own list is returned unchanged, not a copy.
        if (days.Count == 0 && unsent.Count == 0)
        {
            return written;
        }

        // Dropped fields are removed before replacement, and the original order of the remaining
        // pairs is kept.
        return written
            .Where(pair => !unsent.Contains(pair.Key))
            .Select(pair => days.TryGetValue(pair.Key, out var resolved)
                ? KeyValuePair.Create(pair.Key, resolved)
                : pair)
            .ToList();

        // A day in yyyy-MM-dd naming a date that exists.
        static bool IsoDay(string text)
            => DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _);
    }

    /// <summary>
    /// Whether a captured value joins two parts with a range word or a dash.
    /// </summary>
    private static readonly Regex PeriodJoin = new(
        @"\S\s+(?:to|through|thru|-|–|—)\s+\S|\S\s*[–—]\s*\S",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The lookarounds keep a pair from being taken out of a longer number, a time or a full date,
    /// so "2024-03-05" and "10:03/04" give no pair.
    /// </summary>
    private static readonly Regex NumericDayMonth =
        new(@"(?<![\d/:-])(?<a>\d{1,2})[/-](?<b>\d{1,2})(?![\d:])", RegexOptions.CultureInvariant);

    /// <summary>
    /// A joined period whose numeric day-month pairs all read either way, held back from the
    /// cloud fields rather than parsed one way or the other.
    /// </summary>
    private static bool IsEitherWayPeriod(string text)
    {
        if (!PeriodJoin.IsMatch(text))
        {
            return false;
        }
        var pieces = NumericDayMonth.Matches(text);
        if (pieces.Count == 0)
        {
            return false;
        }
        // A single pair with a part above 12 reads only one way, and the whole period is then sent
        // as written; "03/04 - 05/06" is held back, "03/04 - 25/06" is not.
        return pieces.All(piece =>
        {
            // Both groups hold one or two digits, so the parse never fails or overflows.
            var a = int.Parse(piece.Groups["a"].Value, CultureInfo.InvariantCulture);
            return 1 <= a && a <= 12
                && int.Parse(piece.Groups["b"].Value, CultureInfo.InvariantCulture) is >= 1 and <= 12;
        });
    }

    /// <summary>
    /// The PDF at <paramref name="path"/> as bytes, provided its size and hash still match
    /// <paramref name="artifact"/>.
    ///
    /// <para>A file that is absent under a root that can be reached answers <c>null</c>. A
    /// file that is absent under a root that cannot be reached right now throws, because it
    /// is not known to be gone.</para>
    ///
    /// <para>A file of another size or hash, one larger than the bound, or a reparse point
    /// also answers <c>null</c>.</para>
    /// </summary>
    internal static byte[]? ReadIfSame(string path, ExportArtifact artifact)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                // A path that cannot be reached right now — its volume offline, its share
                // unmapped, its mount not yet up — is not a file that has gone. A path that
                // can be reached and holds nothing there is the confirmed-absent case.
                var root = Path.GetPathRoot(path);
                // A path with no root, such as a relative one, counts as reachable and answers
                // null.
                if (!string.IsNullOrEmpty(root) && !Directory.Exists(root))
                {
                    throw new IOException(root + " cannot be reached just now.");
                }
                return null;
            }
            // The size is compared before reading, so a file changed in size or too big is never
            // loaded into memory; the bound is 1 GiB, 1073741824 bytes.
            if (info.Length != artifact.Bytes
                || info.Length > MaxPdfBytes
                || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return null;
            }
            var bytes = File.ReadAllBytes(path);
            // The stored hash may be upper or lower case hex; the comparison ignores case.
            return Convert.ToHexString(SHA256.HashData(bytes))
                .Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase) ? bytes : null;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// The document type stands in when no usable base name is given.
    /// </summary>
    private static string Label(ExportDocumentSummary document)
        => string.IsNullOrWhiteSpace(document.PreferredBaseName)
            ? document.DocumentType
            : document.PreferredBaseName;
}
