
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The operator's aid for a document that reads its totals but none of its line items: a customer bill
/// in a stacked layout. Reading the table is the model's job (see ocr-and-validation-architecture.md),
/// so nothing here parses a position on a page — it re-reads the one region through the configured reader
/// and saves only what the reader returned: each row verbatim, or nothing.
/// </summary>
internal static class FindTableCommand
{
    /// <summary>
    /// The source token on a row this command wrote, and its one source of truth: the review diff
    /// writes it into <c>rowChanges[*].after.Source</c>, and every later turn's packet renders it as
    /// the <c>source</c> column, so the model can tell on its own that a row was found by a previous
    /// turn and confirm it in place instead of adding it again.
    /// </summary>
    internal const string Source = "table-found";

    /// <summary>
    /// Reads the region, and when the re-read produced at least one row, appends them. Rows are
    /// appended in the order found and numbered after the document's existing ones, unverified, and
    /// carry <see cref="Source"/>. Everything already on the document is preserved exactly: scans,
    /// captured values, other line items, and the current validation findings. If the document
    /// changes while the model is reading, the command stops instead of saving through that reading.
    /// </summary>
    /// <exception cref="InvalidDataException">The document cannot accept a table find, or it changed while it was being read.</exception>
    internal static async Task<FindTableResponse> RunAsync(
        DocumentStore store,
        DocumentPipeline pipeline,
        string jobId,
        string batchId,
        string documentId,
        DocumentTypeSchema schema,
        TableRegion region,
        CancellationToken cancellationToken,
        bool forOperator = false)
    {
        // This snapshot is taken before the slow read and compared against the store again before
        // saving.
        var stored = store.GetBatchDocument(jobId, batchId, documentId)
            ?? throw new InvalidDataException("That document no longer exists in the batch.");
        if (stored.LineItems.Count > 0)
        {
            throw new InvalidDataException("This document already has line items; Find the table only reads a document with none.");
        }

        if (!string.Equals(stored.DocumentType, schema.Name, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The document's type changed. Reload it before finding its table.");
        }

        // The read can take long, and the document may be edited meanwhile. Save detects that.
        var found = await pipeline.FindTableAsync(stored, schema, region, cancellationToken);
        return Save(store, jobId, batchId, stored, found, forOperator);
    }

    /// <summary>
    /// Appends a read's rows to the document as it stands right now, and says so: a read that came
    /// back empty changes nothing, and every later find starts from here, so one that was dismissed
    /// and asked again could be asking about a document that no longer exists. This is the save
    /// step; <see cref="RunAsync"/> (the tool's face to the model) and the review window's
    /// <see cref="DocumentEngineContract.FindTablePath"/> case (its button) read differently —
    /// the review window's <c>region</c> parameter defaults to nothing, and the table reader is
    /// handed the whole bill — but they always save through here.
    /// </summary>
    /// <exception cref="InvalidDataException">The document cannot accept a table find, or it changed while it was being read.</exception>
    internal static FindTableResponse Save(
        DocumentStore store,
        string jobId,
        string batchId,
        DocumentResult stored,
        FoundTable found,
        bool forOperator = false)
    {
        var documentId = stored.Id;
        // An empty read saves nothing and returns the snapshot without touching the store again.
        if (found.Rows.Count == 0)
        {
            return new FindTableResponse(false, 0, found.Route, stored);
        }

        var current = store.GetBatchDocument(jobId, batchId, documentId)
            ?? throw new InvalidDataException("That document no longer exists in the batch.");
        // The whole serialized document must match the snapshot, so any edit during the read, not
        // only to line items, aborts the save.
        if (current.LineItems.Count > 0
            || JsonSerializer.Serialize(current) != JsonSerializer.Serialize(stored))
        {
            throw new InvalidDataException("The document changed while its table was being read. Try Find the table again.");
        }

        // A subtotal-completeness finding is about rows the engine could not complete, and this
        // command adds exactly what it was missing: a finding carried over would contradict the
        // result on every turn until the model happens to dismiss it, and one the model dismissed
        // for want of an action would also orphan its note against the new review batch.
        // Arithmetic findings are dropped for the same reason — they are about the rows as they
        // read, and recomputing them is mechanical. Everything else still describes this
        // document: every correction tool before this one recomputed the findings from the
        // document and left the rest alone, and this route's only option is the one row the
        // deterministic reader's note names.
        var retained = current.ValidationFindings.Where(finding =>
            finding.Message != "No line-item rows were mapped from explicit table headings. Review the document."
            && finding.Code is not ("line_item_arithmetic"
                or "line_items_possibly_incomplete"));
        // Computed once; every entry below shares the same findings list.
        var findings = retained.Concat(found.Findings).ToList();

        // One durable correction record per row, in row order, each carrying the current findings
        // (identical for all of them — they are computed once, above) and one correction the review
        // diff turns into this row's entry in its rowChanges (and, from there, the next turn's
        // source column). A row is never duplicated if SaveDocumentCorrections throws partway —
        // that only leaves the already-applied rows in place, and retrying the whole find-table
        // request starts over from whatever the document now shows.
        var disposition = System.Text.Json.JsonSerializer.Serialize(new { route = found.Route });
        var entries = new List<DocumentCorrectionBatchEntry>();
        var expected = new List<LineItemRow>();
        foreach (var row in found.Rows)
        {
            // Numbering starts at 1 because the document was required to have no line items. A
            // Source the reader already set is kept.
            var numbered = row with
            {
                RowNumber = expected.Count + 1,
                Verified = false,
                Source = row.Source ?? Source,
            };
            expected.Add(numbered);
            // Each entry holds the cumulative rows, so entry 3 stores rows 1 to 3, and a partial
            // apply still leaves a consistent prefix.
            var result = current with { LineItems = [.. expected], ValidationFindings = findings };
            entries.Add(new DocumentCorrectionBatchEntry(result,
            [
                new CorrectionInput(
                    "line-item-added",
                    $"{current.Id}:new",
                    System.Text.Json.JsonSerializer.Serialize(new { documentId = current.Id, lineItem = (LineItemRow?)null }, Json),
                    System.Text.Json.JsonSerializer.Serialize(new { documentId = current.Id, lineItem = numbered }, Json),
                    disposition)
            ]));
        }

        CorrectionBatchResult saved;
        try
        {
            // The expected map keys the document id, compared ordinally, to the snapshot, so the
            // store can refuse the write if the document moved on.
            saved = store.SaveDocumentCorrections(jobId, batchId, entries, new Dictionary<string, DocumentResult>(StringComparer.Ordinal) { [documentId] = current }, null, forOperator);
        }
        catch (InvalidOperationException ex) when (ex.Message == "The document or job changed after it was read. The newer work was preserved.")
        {
            throw new InvalidDataException("The document changed while its table was being read. Try Find the table again.");
        }

        // A partial apply is reported as failure even though the applied rows stay stored.
        if (saved.Applied != entries.Count || saved.MissingDocumentIds.Count > 0)
        {
            throw new InvalidDataException("The found rows could not be saved. Try Find the table again.");
        }

        // Re-read so the response reflects what the store actually holds.
        var updated = store.GetBatchDocument(jobId, batchId, documentId)
            ?? throw new InvalidDataException("That document no longer exists in the batch.");
        return new FindTableResponse(true, updated.LineItems.Count, found.Route, updated);
    }

    /// <summary>
    /// Web defaults give camelCase property names in the stored before and after values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
