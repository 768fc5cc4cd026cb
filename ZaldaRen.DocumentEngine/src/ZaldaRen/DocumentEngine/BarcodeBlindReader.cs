/*
 * Re-reads a job's original pages from scratch to produce barcode evidence that does not depend on
 * any earlier preparation of those pages. The entry points bind the pipeline and store into
 * delegates and all lead to ReadPreparedEvidenceCoreAsync. That method validates page identities,
 * holds the source files open read-only and fingerprints them. It then prepares fresh pages under
 * claimed work roots, matches one fresh frame to each original, and checks the fingerprint again
 * before and after the caller's consumer runs. Work roots claimed during preparation are tracked
 * in one set, so each one is released once, whether preparation, success or failure releases it.
 */
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>Immutable blind reading of the original pages with its extracted answer and source fingerprint.</summary>
internal sealed record BarcodeBlindReading(
    IReadOnlyList<PageResult> Pages,
    SemanticExtractionResult Answer,
    string SourceFingerprint);

/// <summary>Produces barcode evidence from a fresh preparation of the original pages.</summary>
internal static class BarcodeBlindReader
{
    /// <summary>
    /// Passes an identity consumer, so the result is the reading itself. ReadWithEvidenceAsync is
    /// the variant to use when more work must run while the source files are still held open.
    /// </summary>
    internal static Task<BarcodeBlindReading> ReadAsync(
        DocumentPipeline pipeline,
        DocumentStore store,
        string jobId,
        IReadOnlyList<PageResult> originals,
        DocumentTypeSchema schema,
        CancellationToken token)
        => ReadWithEvidenceAsync(pipeline, store, jobId, originals, schema, static (reading, _, _) => Task.FromResult(reading), token);

    /// <summary>
    /// The consumer runs inside the read. It sees the pages while the originals are still held open
    /// read-only and before the final fingerprint check.
    /// </summary>
    internal static Task<T> ReadWithEvidenceAsync<T>(
        DocumentPipeline pipeline,
        DocumentStore store,
        string jobId,
        IReadOnlyList<PageResult> originals,
        DocumentTypeSchema schema,
        Func<BarcodeBlindReading, DocumentTypeSchema, CancellationToken, Task<T>> consumeEvidence,
        CancellationToken token)
    {
        // The processing mode comes from the job's learning execution and is handed to both
        // preparation and extraction, so both stages run under the same mode.
        var execution = pipeline.ResolveProcessingMode(store.LearningExecutionFor(jobId));
        return ReadWithEvidenceCoreAsync(
            originals, schema,
            (files, claim, release, cancellation) => pipeline.PreparePagesAsync(
                files, cancellation,
                claimWorkRoot: claim, releaseWorkRoot: release,
                semanticContext: execution),
            (pages, frozenSchema, cancellation) => pipeline.ExtractPreparedDocumentAsync(pages, [frozenSchema], cancellation, execution),
            consumeEvidence,
            root => store.ClaimJobWorkRoot(jobId, root),
            root => ReleaseTransientWork(store, jobId, root),
            token);
    }

    /// <summary>
    /// Releases the job's claim on the root and then discards it, so transient preparation output
    /// does not outlive the reading.
    /// </summary>
    internal static void ReleaseTransientWork(DocumentStore store, string jobId, string root)
    {
        store.ReleaseJobWorkRoot(jobId, root);
        store.DiscardReleasedJobWorkRoot(jobId, root);
    }

    /// <summary>
    /// Behaves like ReadWithEvidenceCoreAsync with an identity consumer, taking raw delegates in
    /// place of a pipeline and store.
    /// </summary>
    internal static async Task<BarcodeBlindReading> ReadCoreAsync(
        IReadOnlyList<PageResult> originals,
        DocumentTypeSchema schema,
        Func<string[], Action<string>, Action<string>, CancellationToken, Task<PreparedPageStream>> prepare,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<SemanticExtractionResult>> extract,
        Action<string> claimWorkRoot,
        Action<string> releaseWorkRoot,
        CancellationToken token)
        => await ReadWithEvidenceCoreAsync(
            originals, schema, prepare, extract,
            static (reading, _, _) => Task.FromResult(reading),
            claimWorkRoot, releaseWorkRoot, token);

    internal static async Task<T> ReadWithEvidenceCoreAsync<T>(
        IReadOnlyList<PageResult> originals,
        DocumentTypeSchema schema,
        Func<string[], Action<string>, Action<string>, CancellationToken, Task<PreparedPageStream>> prepare,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<SemanticExtractionResult>> extract,
        Func<BarcodeBlindReading, DocumentTypeSchema, CancellationToken, Task<T>> consumeEvidence,
        Action<string> claimWorkRoot,
        Action<string> releaseWorkRoot,
        CancellationToken token)
    {
        // Freeze the field list so the schema cannot change during the reading.
        var frozenSchema = schema with { Fields = Array.AsReadOnly(schema.Fields.ToArray()) };
        return await ReadPreparedEvidenceCoreAsync(
            originals, prepare,
            async (selected, fingerprint, cancellation) =>
            {
                var answer = await extract(selected, frozenSchema, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                // Recomputing the fingerprint after extraction means an answer drawn from files
                // that changed meanwhile is rejected instead of reaching the consumer.
                if (await BarcodeSourceIdentity.ComputeAsync(selected, cancellation).ConfigureAwait(false) != fingerprint)
                    throw new InvalidDataException("Original bytes changed during the blind reading.");
                return await consumeEvidence(
                    new BarcodeBlindReading(selected, answer, fingerprint),
                    frozenSchema,
                    cancellation).ConfigureAwait(false);
            },
            claimWorkRoot, releaseWorkRoot, token);
    }

    internal static async Task<T> ReadPreparedEvidenceCoreAsync<T>(
        IReadOnlyList<PageResult> originals,
        Func<string[], Action<string>, Action<string>, CancellationToken, Task<PreparedPageStream>> prepare,
        Func<IReadOnlyList<PageResult>, string, CancellationToken, Task<T>> consumeEvidence,
        Action<string> claimWorkRoot,
        Action<string> releaseWorkRoot,
        CancellationToken token)
    {
        var source = originals.ToArray();
        // Every page needs an absolute source path, a positive source frame and a positive Number,
        // and the Numbers must be unique. For example, Numbers 1, 2, 2 fail here.
        if (source.Length == 0 || source.Any(page =>
            string.IsNullOrWhiteSpace(page.SourcePath) ||
            !Path.IsPathFullyQualified(page.SourcePath) ||
            page.SourcePageNumber <= 0 ||
            page.Number <= 0) ||
            source.Select(page => page.Number).Distinct().Count() != source.Length)
        {
            throw new InvalidDataException("Blind reading requires exact original page identities.");
        }
        // Full paths are case-folded, so C:\Scan.pdf page 3 and c:\scan.pdf page 3 count as the
        // same physical frame and are rejected as a repeat.
        var occurrences = source
            .Select(page => (File: Path.GetFullPath(page.SourcePath).ToUpperInvariant(), Page: page.SourcePageNumber))
            .ToArray();
        if (occurrences.Distinct().Count() != occurrences.Length)
            throw new InvalidDataException("Repeated physical frames cannot supply independent reading evidence.");

        // Each distinct file is opened and prepared once, even when several pages come from it.
        var files = source.Select(page => Path.GetFullPath(page.SourcePath))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var handles = new List<FileStream>();
        var claims = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            foreach (var path in files)
            {
                token.ThrowIfCancellationRequested();
                // Opening with FileShare.Read asks the OS to refuse other writers while the handle
                // lives, so the bytes being fingerprinted stay the bytes being prepared.
                handles.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            var fingerprint = await BarcodeSourceIdentity.ComputeAsync(source, token).ConfigureAwait(false);
            // The claim wrapper records each root that preparation claims. The release wrapper
            // only forwards roots still recorded, so a root released during preparation is not
            // released again in the finally block.
            var prepared = await prepare(
                files,
                root => { claimWorkRoot(root); claims.Add(root); },
                root => { if (claims.Remove(root)) releaseWorkRoot(root); },
                token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // The fresh images are used only while this reading still owns the prepared batch's
            // root.
            if (!claims.Contains(prepared.BatchId))
                throw new InvalidDataException("Fresh reading lost its prepared-image ownership.");
            var selected = new List<PageResult>();
            foreach (var original in source)
            {
                var matches = prepared.Pages
                    .Where(item => item.SourcePageNumber == original.SourcePageNumber &&
                        Path.GetFullPath(item.SourcePath).Equals(Path.GetFullPath(original.SourcePath), StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // A frame that is missing, duplicated or marked with a NotReadReason stops the
                // reading; no other frame is substituted.
                if (matches.Length != 1 || !string.IsNullOrWhiteSpace(matches[0].Page.NotReadReason))
                    throw new InvalidDataException("Fresh reading did not return exactly one readable original frame.");
                // The fresh image data is kept, but it takes the original's number and source
                // identity, so the evidence lines up page for page with the originals.
                selected.Add(matches[0].Page with
                {
                    Number = original.Number,
                    SourcePath = original.SourcePath,
                    SourcePageNumber = original.SourcePageNumber,
                    SourceOccurrenceId = original.SourceOccurrenceId
                });
            }
            var selectedPages = selected.AsReadOnly();
            // Selected pages carry the original paths and frames, so this hashes the same files
            // and frames as the first fingerprint.
            if (await BarcodeSourceIdentity.ComputeAsync(selectedPages, token).ConfigureAwait(false) != fingerprint)
                throw new InvalidDataException("Original bytes changed during fresh page preparation.");
            var result = await consumeEvidence(selectedPages, fingerprint, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // A third check after the consumer confirms that its result rests on unchanged
            // originals.
            if (await BarcodeSourceIdentity.ComputeAsync(selectedPages, token).ConfigureAwait(false) != fingerprint)
                throw new InvalidDataException("Original bytes changed while consuming blind evidence.");
            return result;
        }
        finally
        {
            foreach (var handle in handles) handle.Dispose();
            // Iterating over a copy lets each remaining claim be removed from the set and released
            // during the loop.
            foreach (var claim in claims.ToArray()) if (claims.Remove(claim)) releaseWorkRoot(claim);
        }
    }
}
