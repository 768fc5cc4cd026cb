using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The durable wave journal: a record of which in-flight work is already
/// finished, so that an interrupted job resumes rather than restarts.
///
/// Every completed unit is journalled as it completes, keyed by an
/// acquisition and a stream-relative identity (<see cref="WaveKeys"/>). Resume
/// consults the journal before doing work: a unit whose output artifact still
/// exists on disk is used as already produced and not redone. A unit whose
/// record exists but whose artifact is missing is recomputed, and its record is
/// written again when it completes.
///
/// Design decisions
/// ----------------
///
///   * Identity is the source file plus its stream-relative page number, not the
///     temp path the scan produced.
///   * Boundaries and document grouping are keyed by the page identities folded
///     with a schema signature that also covers the separation configuration:
///     change it and the keys change, so nothing is silently reused.
///   * A source is reused only when it has journalled pages and every one of
///     them still exists on disk; a page is reused only when its source was.
/// </summary>
internal sealed class StoreWaveJournal : ZaldaRen.DocumentEngine.IWaveJournal, ZaldaRen.DocumentEngine.IEnhancedTableJournal, ZaldaRen.DocumentEngine.ISharedPageReadings, ISetupJournal, IPreparationTimingsJournal
{
    private const string SetupPlanKey = "plan";

    private readonly DocumentStore _store;
    private readonly string _jobId;
    private readonly string _acquisitionId;
    private readonly Dictionary<string, PipelineTimings> _preparationTimings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _setupEntries = new(StringComparer.Ordinal);

    private bool _boundariesReused;
    private int _sourcesReused;
    private int _pagesReused;
    private int _documentsReused;
    private int _sourceCount;
    private int _pageCount;
    private int _documentCount;

    private readonly Dictionary<string, IReadOnlyList<JournalledPage>> _sources =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, PageResult> _pages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DocumentResult> _documents = new(StringComparer.Ordinal);
    private readonly Dictionary<string, EnhancedTableCheckpoint> _enhancedTables = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<SemanticBoundaryDecision>> _boundaries =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _reusedSourceKeys = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public StoreWaveJournal(
        DocumentStore store,
        string jobId,
        string acquisitionId)
    {
        _store = store;
        _jobId = jobId;
        _acquisitionId = acquisitionId;
        // The summary is taken from the store before the entries are loaded, so it reflects what
        // was journalled before this session, not what this session records.
        Pending = store.SummarizeWaveJournal(jobId, acquisitionId);

        // Later entries for the same kind and key overwrite earlier ones in the maps. Unknown
        // kinds are skipped, so a journal written with other kinds still loads.
        foreach (var (kind, key, json) in store.ReadWaveJournal(jobId, acquisitionId))
        {
            switch (kind)
            {
                case "source":
                    var pages = store.FromJournalJson<List<JournalledPage>>(json);
                    if (pages is not null) _sources[key] = pages;
                    break;
                case "page":
                    var page = store.FromJournalJson<PageResult>(json);
                    if (page is not null) _pages[key] = page;
                    break;
                case "document":
                    var document = store.FromJournalJson<DocumentResult>(json);
                    if (document is not null) _documents[key] = document;
                    break;
                case "enhanced-table-v1":
                    var enhanced = store.FromJournalJson<EnhancedTableCheckpoint>(json);
                    if (enhanced is not null) _enhancedTables[key] = enhanced;
                    break;
                case "boundaries":
                    var boundaries = store.FromJournalJson<List<SemanticBoundaryDecision>>(json);
                    if (boundaries is not null) _boundaries[key] = boundaries;
                    break;
                case "preparation-timings-v1":
                    PipelineTimings? timings = store.FromJournalJson<PipelineTimings>(json);
                    if (timings is not null) _preparationTimings[key] = timings;
                    break;
                case "setup-plan-v1":
                case "setup-schema-v1":
                case "setup-reading-v1":
                    // Setup kinds are held as raw JSON under a combined kind and key, and are only
                    // deserialized when asked for.
                    _setupEntries[SetupEntryKey(kind, key)] = json;
                    break;
            }
        }

    }

    public void RecordPreparationTimings(PipelineTimings timings)
    {
        // Each call gets a fresh key, so timings from every session accumulate instead of
        // replacing one another.
        var key = Guid.NewGuid().ToString("N");
        _store.RecordWaveEntry(_jobId, _acquisitionId,
            "preparation-timings-v1", key, timings,
            replaceExisting: true);
        lock (_gate) _preparationTimings[key] = timings;
    }

    public PipelineTimings? PreparationTimings()
    {
        lock (_gate)
        {
            // Ordering by key makes the fold run in the same order on every call. Combine starts
            // from null, so an empty journal yields null rather than zero timings.
            return _preparationTimings
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Aggregate((PipelineTimings?)null,
                    (total, pair) => PipelineTimings.Combine(total, pair.Value));
        }
    }

    /// <summary>
    /// Summary of the completed work this journal already holds.
    /// </summary>
    public WaveJournalSummary Pending { get; }

    private static string SetupEntryKey(string kind, string key)
        => kind + '\u001F' + key;

    private T? ReadSetupEntry<T>(string kind, string key) where T : class
    {
        string? json;
        lock (_gate) _setupEntries.TryGetValue(SetupEntryKey(kind, key), out json);
        return json is null ? null : _store.FromJournalJson<T>(json);
    }

    private void RecordSetupEntry<T>(string kind, string key, T entry)
    {
        // The entry is written to the store before the cache, so an entry found in memory has
        // always been passed to the store first.
        _store.RecordWaveEntry(_jobId, _acquisitionId, kind, key, entry, replaceExisting: true);
        var json = _store.ToJournalJson(entry);
        lock (_gate) _setupEntries[SetupEntryKey(kind, key)] = json;
    }

    public SetupPlanEntry? SetupPlan()
        => ReadSetupEntry<SetupPlanEntry>("setup-plan-v1", SetupPlanKey);

    public void RecordSetupPlan(SetupPlanEntry plan)
        => RecordSetupEntry("setup-plan-v1", SetupPlanKey, plan);

    /// <summary>
    /// Document types are folded to lower case both when read and when recorded, so "Invoice" and
    /// "invoice" share one entry.
    /// </summary>
    public SetupSchemaEntry? SetupSchema(string documentType)
        => ReadSetupEntry<SetupSchemaEntry>("setup-schema-v1", documentType.ToLowerInvariant());

    public void RecordSetupSchema(SetupSchemaEntry schema)
        => RecordSetupEntry("setup-schema-v1", schema.DocumentType.ToLowerInvariant(), schema);

    public SetupReadingEntry? SetupReading(string key)
        => ReadSetupEntry<SetupReadingEntry>("setup-reading-v1", key);

    public void RecordSetupReading(string key, SetupReadingEntry reading)
        => RecordSetupEntry("setup-reading-v1", key, reading);

    // Prepared sources.

    public IReadOnlyList<JournalledPage>? PreparedSource(string sourcePath)
    {
        var key = WaveKeys.Source(sourcePath);
        lock (_gate)
        {
            // The count goes up on every lookup, hit or miss, so it is the denominator for the
            // reuse ratio in Recovered.
            _sourceCount++;
            if (!_sources.TryGetValue(key, out var pages)) return null;

            // One stale page is enough. Reusing nine of ten would hand the
            // pipeline a stream with a hole in it.
            if (pages.Count == 0 || pages.Any(p => !File.Exists(p.PagePath))) return null;

            // A source counts as reused only after this point. RecognizedPage checks this set, so
            // a call to PreparedSource must come before page lookups for that source.
            _reusedSourceKeys.Add(key);
            _sourcesReused++;
            return pages;
        }
    }

    public void RecordPreparedSource(string sourcePath, IReadOnlyList<JournalledPage> pages)
    {
        var key = WaveKeys.Source(sourcePath);
        // Here the cache is updated before the store write, the reverse of the setup and table
        // records.
        lock (_gate) _sources[key] = pages;
        _store.RecordWaveEntry(_jobId, _acquisitionId, "source", key, pages, replaceExisting: true);
    }

    // Pages.

    public PageResult? RecognizedPage(string sourcePath, int sourcePageNumber)
    {
        var sourceKey = WaveKeys.Source(sourcePath);
        lock (_gate)
        {
            _pageCount++;
            // A page is reused only when its whole source was; otherwise the
            // source is prepared again and its pages are recognized anew.
            if (!_reusedSourceKeys.Contains(sourceKey)) return null;

            if (!_pages.TryGetValue(WaveKeys.Page(sourceKey, sourcePageNumber), out var page)) return null;

            // A reported page whose preview has been deleted is worse than one
            // that was never reported: it would print a path that does not exist.
            if (!File.Exists(page.PreviewPath)) return null;

            _pagesReused++;
            return page;
        }
    }

    /// <summary>
    /// Looks up the same page identity in other journals for this job, so a page recognized under
    /// another acquisition can be reused. Store errors are treated as a miss rather than failing
    /// the lookup, and these hits are not counted as reused.
    /// </summary>
    public PageResult? RecognizedElsewhere(string sourcePath, int sourcePageNumber)
    {
        var identity = WaveKeys.Page(WaveKeys.Source(sourcePath), sourcePageNumber);
        string? json;
        try
        {
            json = _store.ReadWaveJournalEntryElsewhere(_jobId, _acquisitionId, "page", identity);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            return null;
        }
        var page = json is null ? null : _store.FromJournalJson<PageResult>(json);
        return page is not null
            && !string.IsNullOrWhiteSpace(page.PreviewPath)
            && File.Exists(page.PreviewPath)
            ? page
            : null;
    }

    public void RecordRecognizedPage(string sourcePath, int sourcePageNumber, PageResult page)
    {
        var key = WaveKeys.Page(WaveKeys.Source(sourcePath), sourcePageNumber);
        lock (_gate) _pages[key] = page;
        _store.RecordWaveEntry(_jobId, _acquisitionId, "page", key, page, replaceExisting: true);
    }

    // Whole-stream results.

    public IReadOnlyList<SemanticBoundaryDecision>? Boundaries(string streamKey)
    {
        lock (_gate)
        {
            // An empty decision list is treated as absent, so it is always recomputed.
            if (!_boundaries.TryGetValue(streamKey, out var boundaries) || boundaries.Count == 0)
                return null;

            // Boundaries are only as valid as the recognition that produced
            // them: if no page in this session was reused, every page has been
            // recognized again, so the boundaries are recomputed too.
            if (_pagesReused == 0) return null;

            _boundariesReused = true;
            return boundaries;
        }
    }

    public void RecordBoundaries(string streamKey, IReadOnlyList<SemanticBoundaryDecision> decisions)
    {
        lock (_gate) _boundaries[streamKey] = decisions;
        _store.RecordWaveEntry(_jobId, _acquisitionId, "boundaries", streamKey, decisions, replaceExisting: true);
    }

    // Understood documents.

    public DocumentResult? UnderstoodDocument(string groupKey)
    {
        lock (_gate)
        {
            _documentCount++;
            if (!_documents.TryGetValue(groupKey, out var document)) return null;
            // Every page of the document must still have its preview on disk. A document with no
            // pages is never reused.
            if (document.Pages.Count == 0 || document.Pages.Any(p =>
                    string.IsNullOrEmpty(p.PreviewPath) || !File.Exists(p.PreviewPath)))
                return null;

            _documentsReused++;
            return document;
        }
    }

    public void RecordUnderstoodDocument(string groupKey, DocumentResult document)
    {
        lock (_gate) _documents[groupKey] = document;
        _store.RecordWaveEntry(_jobId, _acquisitionId, "document", groupKey, document, replaceExisting: true);
    }

    public EnhancedTableCheckpoint? ReadEnhancedTable(string key)
    {
        // Table checkpoints are returned without any file check and are not counted in Recovered.
        lock (_gate) return _enhancedTables.GetValueOrDefault(key);
    }

    public void RecordEnhancedTable(string key, EnhancedTableCheckpoint checkpoint)
    {
        _store.RecordWaveEntry(_jobId, _acquisitionId, "enhanced-table-v1", key, checkpoint, replaceExisting: true);
        lock (_gate) _enhancedTables[key] = checkpoint;
    }

    /// <summary>What this session actually reused. Zero across the board on a
    /// fresh job; on a resumed one, the gap between this and the volume size is
    /// the work that did not have to happen.</summary>
    public WaveRecovery Recovered
    {
        get
        {
            lock (_gate)
            {
                return new(
                    _sourcesReused, _pagesReused, _documentsReused,
                    _sourceCount, _pageCount, _documentCount,
                    _boundariesReused);
            }
        }
    }
}

/// <summary>What a resumed session reused from its predecessor, next to how
/// many units it looked up.</summary>
public sealed record WaveRecovery(
    int SourcesReused,
    int PagesReused,
    int DocumentsReused,
    int SourceCount,
    int PageCount,
    int DocumentCount,
    bool BoundariesReused = false)
{
    /// <summary>
    /// Counts are left out here, so a session that looked things up but reused nothing reports
    /// false.
    /// </summary>
    public bool Any => SourcesReused > 0 || PagesReused > 0 || DocumentsReused > 0 || BoundariesReused;

    public static readonly WaveRecovery None = new(0, 0, 0, 0, 0, 0);
}

public sealed record ArrivingDocument(string AcquisitionId, DocumentResult Document, string WrittenAt);

public sealed record JournalledPage(string PagePath, double DeskewDegrees);

/// <summary>
/// Identities for journalled units. These are deliberately content-derived:
/// acquisition ids are timestamp-shaped and so not a key at all.
/// </summary>
public static class WaveKeys
{
    private const char Separator = '\u001F';

    /// <summary>
    /// A source is identified by its path, size and modification time. Touching
    /// a file to the same length but a new time is treated as a new file, which
    /// is the conservative reading: reusing anchors computed against bytes that
    /// are no longer there is worse than re-doing a little work.
    /// </summary>
    public static string Source(string sourcePath)
    {
        // The path is made absolute first, so relative and absolute spellings of the same file
        // give the same key.
        var full = Path.GetFullPath(sourcePath);
        try
        {
            var info = new FileInfo(full);
            // The path is lower-cased, so paths that differ only in case share a key even on a
            // case-sensitive file system. On a missing file FileInfo.Length throws, and that is
            // caught below.
            return $"{full.ToLowerInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        }
        catch
        {
            // Unreadable now: give it a key nothing else shares so nothing
            // journalled is reused for it.
            return $"{full.ToLowerInvariant()}|unreadable|{Guid.NewGuid():N}";
        }
    }

    public static string Page(string sourceKey, int sourcePageNumber)
        => $"{sourceKey}#{sourcePageNumber}";

    /// <summary>The whole stream's key: its page keys under the schema
    /// signature, kept apart from document keys by a prefix.</summary>
    public static string Stream(
        IEnumerable<string> pageKeys,
        string schemaSignature)
        => Document(pageKeys, $"stream{Separator}{schemaSignature}");

    /// <summary>A hash of the schema signature and the page keys.</summary>
    public static string Document(IEnumerable<string> pageKeys, string schemaSignature)
    {
        // The order of the page keys is kept, so the same pages in another order give a different
        // key.
        var raw = $"{schemaSignature}{Separator}{string.Join(Separator, pageKeys)}";
        // 32 of 64 hex characters keeps 128 bits of the SHA-256 hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..32];
    }

    /// <summary>
    /// A stable fingerprint of every knob that can change what any wave
    /// produces: the document types, their fields, which barcode each field
    /// reads, the reading instruction, and the separation configuration.
    /// </summary>
    public static string SchemaSignature(
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        string separationMode,
        string separationBarcodeText)
    {
        var raw = new StringBuilder();
        // Null settings and empty settings give the same signature.
        raw.Append(separationMode ?? string.Empty).Append(Separator)
        .Append(separationBarcodeText ?? string.Empty);
        // Types and fields are sorted by name, so their order in the input does not change the
        // signature. Duplicate names keep their input order, because OrderBy is stable.
        foreach (var type in documentTypes.OrderBy(t => t.Name, StringComparer.Ordinal))
        {
            raw.Append(Separator).Append(type.Id).Append('|')
               .Append(type.Name).Append('|').Append(type.SchemaVersion);
            foreach (var field in type.Fields.OrderBy(f => f.Name, StringComparer.Ordinal))
                raw.Append(Separator).Append(field.Name).Append('|').Append(field.Kind)
                   .Append('|').Append(field.ReadBarcode).Append('|').Append(field.ReadingInstruction);
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw.ToString())))[..32];
    }
}
