/*
 * Builds a table trial that pairs each compared document with confirmed line-item rows, and holds
 * the leases it took until disposed. OpenAsync first leases the compared documents' originals,
 * then leases the evidence documents through LeaseEvidenceAsync. For each compared document it
 * picks every evidence document whose page list matches, ignoring case but keeping order, and
 * takes their rows as that document's truth. If there is no match or the rows differ, the build
 * fails, and the catch releases every lease opened so far. On success the trial owns all the
 * leases and Dispose releases them.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>Held immutable page inputs for one table trial.</summary>
internal sealed record ProductionTableTrial(
    string TypeId,
    string EvidenceKey,
    IReadOnlyDictionary<string, IReadOnlyList<LineItemRow>> Truth,
    TableOriginalLease Originals) : IDisposable
{
    /// <summary>
    /// Evidence leases are kept only so Dispose can release them; OpenAsync sets this through init.
    /// </summary>
    private IReadOnlyList<TableOriginalLease> EvidenceOriginals { get; init; } = [];

    public void Dispose()
    {
        foreach (TableOriginalLease original in EvidenceOriginals) original.Dispose();
        Originals.Dispose();
    }

    /// <summary>
    /// Duplicate ids make ToDictionary throw, and an id missing from the compared originals fails
    /// at the indexer.
    /// </summary>
    internal IReadOnlyDictionary<string, IReadOnlyList<string>> FinalPages(IReadOnlyList<string> ids) =>
        ids.ToDictionary(id => id, id => Originals.Pages[id], StringComparer.Ordinal);

    internal static async Task<ProductionTableTrial> OpenAsync(string typeId, string evidenceKey,
        TableRepairEvidence evidence,
        IReadOnlyDictionary<string, DocumentResult> documents, CancellationToken token)
    {
        TableOriginalLease originals = await TableOriginalLease.OpenAsync(documents.Values, token);
        var evidenceLeases = new List<TableOriginalLease>();
        try
        {
            IReadOnlyDictionary<string, IReadOnlyList<string>> evidencePages = await LeaseEvidenceAsync(evidence, evidenceLeases, token);
            var truth = new Dictionary<string, IReadOnlyList<LineItemRow>>(StringComparer.Ordinal);
            foreach ((string id, IReadOnlyList<string> pages) in originals.Pages)
            {
                // For example, compared pages [A.png, B.png] match evidence pages [a.png, b.png]
                // but not [B.png, A.png].
                TableRepairDocumentEvidence[] answers = evidence.Documents.Where(document =>
                    evidencePages.TryGetValue(document.DocumentId, out IReadOnlyList<string>? evidenceDocumentPages)
                    && evidenceDocumentPages.SequenceEqual(pages, StringComparer.OrdinalIgnoreCase)).ToArray();
                if (answers.Length == 0)
                    throw new InvalidDataException("Complete confirmed table evidence is needed for every compared original.");
                IReadOnlyList<LineItemRow> first = answers[0].Truth.Rows;
                // Several matching evidence documents are allowed only when their rows agree field
                // by field and in the same order.
                if (answers.Skip(1).Any(document => !SameTableTruth(first, document.Truth.Rows)))
                    throw new InvalidDataException("Conflicting table answers exist for the same original.");
                // The rows are copied into a new array, so later changes to the evidence row list
                // do not reach the trial.
                truth.Add(id, Array.AsReadOnly(first.ToArray()));
            }
            // A cancellation raised here still passes through the catch, so the leases are
            // released.
            token.ThrowIfCancellationRequested();
            return new ProductionTableTrial(typeId, evidenceKey, truth, originals) { EvidenceOriginals = evidenceLeases };
        }
        catch
        {
            // LeaseEvidenceAsync adds each lease to this list as it opens it, so leases opened
            // before a failure are released here too.
            foreach (TableOriginalLease lease in evidenceLeases) lease.Dispose();
            originals.Dispose();
            throw;
        }
    }

    private static async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> LeaseEvidenceAsync(
        TableRepairEvidence evidence, List<TableOriginalLease> leases, CancellationToken token)
    {
        var evidenceIds = evidence.Documents.Select(document => document.DocumentId).ToHashSet(StringComparer.Ordinal);
        try
        {
            // The whole evidence set is opened as one lease first; if that succeeds, its pages are
            // returned without the independence check below.
            TableOriginalLease lease = await TableOriginalLease.OpenAsync(evidence.Documents
                .Select(document => new KeyValuePair<string, IReadOnlyList<PageResult>>(document.DocumentId, document.Originals)), token, evidenceIds);
            leases.Add(lease);
            return lease.Pages;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Fall back to opening each document on its own so that unreadable
            // originals are skipped instead of failing the whole set.
        }
        var pages = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var skipped = 0;
        foreach (TableRepairDocumentEvidence document in evidence.Documents)
        {
            token.ThrowIfCancellationRequested();
            TableOriginalLease single;
            try
            {
                single = await TableOriginalLease.OpenAsync(
                    [new KeyValuePair<string, IReadOnlyList<PageResult>>(document.DocumentId, document.Originals)], token);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // A skipped document gives no pages, so any compared original that needed it fails
                // later in OpenAsync.
                skipped++;
                continue;
            }
            leases.Add(single);
            pages[document.DocumentId] = single.Pages[document.DocumentId];
        }
        // Each page path maps to the page list of a document that holds it. A path shared by two
        // documents is allowed only when both list the same pages in the same order; for example,
        // X with [p1, p2] and Y with [p2] throws.
        var byOriginal = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (IReadOnlyList<string> documentPages in pages.Values)
        {
            foreach (string path in documentPages)
            {
                if (byOriginal.TryGetValue(path, out IReadOnlyList<string>? previous)
                    && !previous.SequenceEqual(documentPages, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidDataException("Table learning needs independent original pages across its examples.");
                byOriginal[path] = documentPages;
            }
        }
        if (skipped > 0)
            EngineLog.Write($"Reading comparison left out confirmed table originals that could not be read count={skipped}");
        return pages;
    }

    /// <summary>
    /// Rows are compared as tuples in sequence, so the same rows in a different order count as
    /// different truth.
    /// </summary>
    private static bool SameTableTruth(IReadOnlyList<LineItemRow> left, IReadOnlyList<LineItemRow> right) =>
        left.Select(row => (row.RowNumber, row.Description, row.Quantity, row.UnitPrice, row.Amount, row.Verified))
            .SequenceEqual(right.Select(row => (row.RowNumber, row.Description, row.Quantity, row.UnitPrice, row.Amount, row.Verified)));
}
