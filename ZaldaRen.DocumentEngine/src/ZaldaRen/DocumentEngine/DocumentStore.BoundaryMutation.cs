/*
 * Applies a split, merge or undo of document boundaries to a stored batch. It reads the batch,
 * checks that the documents being replaced form the contiguous run at the given position and, when
 * the caller sends its own copies, that they still hash to the stored revision tokens. It then
 * rebuilds the replacement documents from the stored pages. The spliced batch is saved through
 * SaveCorrectionCore, follow-up work is queued, and the settled replacements and a fresh overview
 * are returned. Revision tokens are SHA-256 hashes of canonical JSON, and CollectDifferences walks
 * the same JSON to log which paths differ.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// removedDocumentIds must name, in order, the documents at position..position+count-1; for a
    /// batch [A,B,C,D], position 1 and removed [B,C], the saved batch becomes A, the normalized
    /// replacements, then D.
    /// </summary>
    public BatchBoundaryMutationResult SaveBoundaryMutation(
        string jobId, string batchId, int position,
        IReadOnlyList<string> removedDocumentIds, IReadOnlyList<DocumentResult> replacements,
        CorrectionInput correction, IReadOnlyList<DocumentResult>? expectedDocuments = null)
    {
        if (!IsStructuralBoundaryCorrection(correction)) throw new InvalidDataException("A boundary mutation must carry a split, merge, or undo correction.");
        if (removedDocumentIds.Count == 0 || replacements.Count == 0) throw new InvalidDataException("A boundary change must replace at least one document.");
        // Readings for the batch are warmed before the guard is entered, and skipWarm: true is
        // passed because that warming has just been done.
        WarmSaveReadings(jobId, [batchId]);
        using var guard = EnterWarmed(jobId, [batchId], () => Enter("SaveBoundaryMutation"), skipWarm: true);
        ProcessResult current;
        bool hasCompletedAnalysis;
        // The transaction only gives the batch read one consistent view; nothing is written in it,
        // so it is rolled back once current and hasCompletedAnalysis are captured.
        using (var transaction = _connection.BeginTransaction())
        {
            current = ReadBatchForCorrections(transaction, jobId, batchId, removedDocumentIds.ToHashSet(StringComparer.Ordinal), out hasCompletedAnalysis, out _)
                ?? throw new InvalidDataException("That batch no longer exists.");
            transaction.Rollback();
        }
        // Rejects runs that fall off either end; position 3 with two removed ids in a
        // four-document batch gives 5 > 4 and is refused.
        if (position < 0 || position + removedDocumentIds.Count > current.Documents.Count) throw new InvalidDataException("The boundary change is outside the current batch.");
        // The stored ids at the run must equal the removed ids in the same order under ordinal
        // comparison, so a reordered or shifted batch is refused rather than silently edited.
        if (!current.Documents.Skip(position).Take(removedDocumentIds.Count).Select(document => document.Id).SequenceEqual(removedDocumentIds, StringComparer.Ordinal))
            throw new InvalidDataException("The documents around this boundary changed. Reload them before trying again.");
        if (replacements.Select(document => document.Id).Distinct(StringComparer.Ordinal).Count() != replacements.Count)
            throw new InvalidDataException("A boundary change produced duplicate document identities.");
        // Replacements may reuse the ids of the documents they replace, but not the id of any
        // document left outside the run, since two documents would then share an identity.
        var outsideIds = current.Documents.Where((_, index) => index < position || index >= position + removedDocumentIds.Count).Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
        if (replacements.Any(document => outsideIds.Contains(document.Id))) throw new InvalidDataException("A boundary change reused an unrelated document identity.");
        var replacedDocuments = current.Documents.Skip(position).Take(removedDocumentIds.Count).ToList();
        if (expectedDocuments is not null)
        {
            // Refuses the change when the caller's copies differ from the stored run in count, in
            // ids by position, or in any revision token; token bytes are compared with
            // FixedTimeEquals.
            if (expectedDocuments.Count != replacedDocuments.Count
                || expectedDocuments.Select(document => document.Id).Where((id, index) => !string.Equals(id, replacedDocuments[index].Id, StringComparison.Ordinal)).Any()
                || replacedDocuments.Where((stored, index) => !CryptographicOperations.FixedTimeEquals(BoundaryRevisionToken(stored), BoundaryRevisionToken(expectedDocuments[index]))).Any())
            {
                // This quiet comparison found the first nonmatch, often ordering; the actionable
                // field itself has been unavailable in user reports.
                var causes = (expectedDocuments.Count != replacedDocuments.Count
                        ? new[] { "documents" }
                        : replacedDocuments.SelectMany((stored, index) => BoundaryRevisionDifferences(stored, expectedDocuments[index])).Distinct().Take(8))
                    .ToList();
                // A count mismatch logs the single cause "documents"; otherwise up to eight
                // distinct paths are logged, rewritten so ".Pages[] length" becomes
                // "Pages.n:length" ("[]" to ".n", " length" to ":length", leading dot trimmed).
                foreach (var cause in causes) EngineLog.Write($"Boundary change refused, documents changed while it waited; differing: {EngineLogTerm.Word(cause.Replace("[]",".n").Replace(" length",":length").TrimStart('.'))}.");
                throw new InvalidOperationException("The documents changed while this boundary change was waiting, so nothing was changed. (boundary-revision-changed)");
            }
        }
        // Normalization uses the stored run, not the caller's copies, so page data always comes
        // from what is stored.
        var normalizedReplacements = NormalizedBoundaryReplacements(replacedDocuments, replacements, correction);
        // Splices the normalized replacements into the run's place, leaving the documents before
        // and after in their order.
        var normalizedDocuments = current.Documents.Take(position).Concat(normalizedReplacements).Concat(current.Documents.Skip(position + removedDocumentIds.Count)).ToList();
        // A boundary-changed document might carry prior confirmed answers such as
        // review answers. Its current alignment is no longer trustworthy until a person reviews it,
        // so do not let it keep quietly inheriting prior labels on this or a later save.
        if (replacedDocuments.Any(WaitsForPerson))
        {
            // Only replacement documents are marked, and only if not already marked, so documents
            // outside the run keep their record as it was.
            var replacementIds = normalizedReplacements.Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
            normalizedDocuments = normalizedDocuments.Select(document => replacementIds.Contains(document.Id) && document.ChangedInReview is not true ? document with { ChangedInReview = true } : document).ToList();
        }
        var normalizedCurrent = current with{ Documents = normalizedDocuments };
        var replacementIdSet = normalizedReplacements.Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
        // Non-replacement documents are passed as skeleton ids only when the batch had completed
        // analysis; otherwise null is passed. durableBatch receives the batch as read, before the
        // splice.
        var result = SaveCorrectionCore(
            jobId, normalizedCurrent, correction,
            changedDocumentIds: replacementIdSet.ToArray(),
            allowPageMutationCorrection: false,
            skeletonDocumentIds: hasCompletedAnalysis
                ? normalizedDocuments.Where(document => !replacementIdSet.Contains(document.Id)).Select(document => document.Id).ToList()
                : null,
            durableBatch: current);
        // The correction kind decides which layout evidence is now out of date: membership or maps
        // queue layout catch-up, and maps also raise FieldEvidenceChanged.
        var debt = LayoutEvidenceDebtFor(correction.Kind);
        if (debt.Membership || debt.Maps) QueueLayoutCatchUpForConfirmation(jobId);
        if (debt.Maps) FieldEvidenceChanged?.Invoke(jobId);
        RecordVisiblePagesBefore(jobId, batchId, normalizedReplacements);
        var (joinQuestionCount, joinQuestionRejections) = SaveJoinLookalikeQuestions(
            jobId, hasCompletedAnalysis ? WithStartQuestions(result) : result, JoinedPageOf(correction));
        RequestBoundaryLearning(jobId);
        // Replacements are reread after saving; any not found in the settled read fall back to the
        // normalized copy so the returned list keeps one entry per replacement.
        var settled = ReadSettledDocuments(null, jobId, batchId, normalizedReplacements.Select(replacement => replacement.Id).ToList());
        var overview = GetBatchOverview(jobId, batchId) ?? throw new InvalidDataException("The updated batch projection is unavailable.");
        var documentIndex = GetBatchDocumentIndex(jobId, batchId);
        var settledReplacements = normalizedReplacements
            .Select(replacement => settled.FirstOrDefault(candidate => candidate.Id.Equals(replacement.Id, StringComparison.Ordinal)) ?? replacement)
            .ToList();
        // An empty rejection list is returned as null.
        return new BatchBoundaryMutationResult(
            overview,
            documentIndex,
            removedDocumentIds,
            settledReplacements,
            joinQuestionCount,
            joinQuestionRejections.Count == 0 ? null : joinQuestionRejections);
    }

    /// <summary>
    /// Rebuilds the caller's replacements from the stored pages: the caller decides only how pages
    /// are grouped and the document-level fields, while every page keeps its stored data. Merging
    /// [1,2,3] and [4] into [1,2,3,4] turns page 4 into a non-start with confidence 0 and no
    /// reasons.
    /// </summary>
    private List<DocumentResult> NormalizedBoundaryReplacements(
        IReadOnlyList<DocumentResult> replacedDocuments,
        IReadOnlyList<DocumentResult> replacements,
        CorrectionInput correction)
    {
        var originalPages = replacedDocuments.SelectMany(document => document.Pages).ToList();
        var replacementPages = replacements.SelectMany(document => document.Pages).ToList();
        // Stored pages with repeated numbers are refused before the replacements are checked,
        // because pages are matched by number and position.
        if (originalPages.Select(page => page.Number).Distinct().Count() != originalPages.Count)
            throw new InvalidDataException("The stored boundary contains duplicate page identities and cannot be changed safely.");
        if (replacementPages.Select(page => page.Number).Distinct().Count() != replacementPages.Count)
            throw new InvalidDataException("A boundary change produced duplicate page identities.");
        // Replacement page numbers must be exactly the stored numbers in the same order, which
        // lets the loops below pair pages purely by index.
        if (!originalPages.Select(page => page.Number).SequenceEqual(replacementPages.Select(page => page.Number)))
            throw new InvalidDataException("The boundary change would lose, duplicate, or reorder pages.");
        // A boundary change does not change which preview belongs to a page.
        for (var index = 0; index < originalPages.Count; index++)
        {
            // Same position means same page here, since the numbers were already shown to match in
            // order.
            var original = originalPages[index];
            var replacement = replacementPages[index];
            if (!string.Equals(original.PreviewPath, replacement.PreviewPath, StringComparison.Ordinal)
                || !string.Equals(original.SourcePath, replacement.SourcePath, StringComparison.Ordinal)
                || original.SourcePageNumber != replacement.SourcePageNumber)
                throw new InvalidDataException($"Page {original.Number} changed its stored preview or source identity. Reload the batch before changing this boundary.");
        }
        // Maps each stored page number to its one source file; it throws first if any page lacks
        // one or a number repeats.
        var sourceByPage = ResolveBoundaryPageSources(replacedDocuments);
        // Page numbers that already started a document before this change; their starts keep the
        // stored confidence and reasons.
        var priorStarts = replacedDocuments
            .Where(document => document.Pages.Count > 0)
            .Select(document => document.Pages[0].Number)
            .ToHashSet();
        var normalized = new List<DocumentResult>(replacements.Count);
        var pageIndex = 0;
        foreach (var replacement in replacements)
        {
            var normalizedPages = new List<PageResult>(replacement.Pages.Count);
            for (var replacementPageIndex = 0; replacementPageIndex < replacement.Pages.Count; replacementPageIndex++)
            {
                var original = replacement.Pages[replacementPageIndex];
                // pageIndex runs across all replacements together, pairing each replacement page
                // with the stored page at the same overall position.
                var stored = originalPages[pageIndex++];
                var documentStart = replacementPageIndex == 0;
                var isPriorDocumentStart = priorStarts.Contains(stored.Number);
                var isInsertedStart = documentStart && !isPriorDocumentStart;
                // A new start that the caller flagged must carry a confidence from 0 through 1;
                // NaN, infinities and out-of-range values are refused.
                if (isInsertedStart && original.StartsNewDocument
                    && (!double.IsFinite(original.BoundaryConfidence) || original.BoundaryConfidence is < 0 or > 1))
                    throw new InvalidDataException("A boundary confidence must be a number from zero through one.");
                // Non-starts get 0, new starts get 1, prior starts keep the stored value;
                // splitting [1,2,3,4] at page 3 gives page 1 its stored value, page 3 a value of 1
                // and pages 2 and 4 zero.
                var startConfidence = !documentStart ? 0 : isInsertedStart ? 1 : stored.BoundaryConfidence;
                var startReasons
                    = documentStart
                        ? (isInsertedStart ? new[] { "Operator inserted boundary" } : stored.BoundaryReasons ?? Array.Empty<string>())
                        : Array.Empty<string>();
                // Only the three start fields are replaced; every other page field comes from the
                // stored copy, so the caller's other page edits are not applied.
                normalizedPages.Add(stored with
                {
                    StartsNewDocument = documentStart,
                    BoundaryConfidence = startConfidence,
                    BoundaryReasons = startReasons
                });
            }
            // For a split whose piece begins at a prior start, a non-null split suggestion not
            // kept by a lesson, with no later page in the piece detected as a start, lets the
            // first page be recorded as confirmed with confidence 1.
            if (correction.Kind == "boundary-split" && normalizedPages.Count > 0 && priorStarts.Contains(normalizedPages[0].Number))
            {
                var predecessor = replacedDocuments.FirstOrDefault(document => document.Pages.Count > 0 && document.Pages[0].Number == normalizedPages[0].Number);
                var retirement = predecessor is null ? null : SourceSeparation.SplitSuggestion(predecessor);
                if (retirement is not null
                    && !retirement.KeptByLesson
                    && normalizedPages.Skip(1).All(page => page.DetectedStart != true))
                    normalizedPages[0] = normalizedPages[0] with
                    {
                        BoundaryConfidence = 1,
                        BoundaryReasons = new[] { "You confirmed this document starts here" }
                    };
            }
            // Distinct source paths in page order, ignoring case; the first one becomes the
            // document's SourcePath.
            var sourcePaths = normalizedPages
                .Select(page => sourceByPage.GetValueOrDefault(page.Number))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Every page in the piece must resolve to a nonblank source, not just some of them.
            if (sourcePaths.Count == 0 || normalizedPages.Any(page => !sourceByPage.TryGetValue(page.Number, out var path) || string.IsNullOrWhiteSpace(path)))
                throw new InvalidDataException("This boundary cannot be saved safely because its pages are missing their source-file history. Read the batch again before changing it.");
            var sourceName = Path.GetFileName(sourcePaths[0]);
            if (string.IsNullOrWhiteSpace(sourceName)) throw new InvalidDataException("A page's stored source file has no usable name.");
            // With three distinct paths the name reads "<first file name> + 2 files"; with one it
            // is just the file name.
            normalized.Add(replacement with
            {
                Pages = normalizedPages,
                SourcePath = sourcePaths[0],
                SourcePaths = sourcePaths,
                SourceName = sourcePaths.Count == 1 ? sourceName : $"{sourceName} + {sourcePaths.Count - 1} files"
            });
        }
        return normalized;
    }

    /// <summary>
    /// Hashes the comparable revision so that two documents with equal content give equal tokens
    /// whatever order their JSON properties were written in.
    /// </summary>
    private byte[] BoundaryRevisionToken(DocumentResult document)
    {
        // Match TypeScript's absent-array representation.
        // Remove exactly the review flags decodeDocumentResult never carries over the bridge.
        // The remaining OCR and interpretation material—pages, source paths, alignment evidence, and
        // slot candidates—must be identical before the boundary mutation can proceed.
        var comparable = ComparableRevision(document);
        // Serializing and parsing back gives a JsonElement tree that WriteCanonicalJson can
        // rewrite with sorted keys before hashing.
        using var parsed = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(comparable, _json));
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
            WriteCanonicalJson(writer, parsed.RootElement);
        return SHA256.HashData(buffer.ToArray());
    }

    /// <summary>
    /// Clears the review flags and turns absent BoundaryReasons into an empty array, so null and
    /// empty reasons produce the same token.
    /// </summary>
    private DocumentResult ComparableRevision(DocumentResult document) =>
        WithoutReadModel(document) with{
            ConfirmedAsWhole = false,
            NeedsTeaching = false,
            FieldTeachingRequested = false,
            TableTeachingRequested = false,
            BoundaryTeachingRequested = false,
            Pages = document.Pages.Select(page => page with{ BoundaryReasons = page.BoundaryReasons ?? Array.Empty<string>() }).ToList()};

    // The comparable revision of a document as JSON, the shape the revision token hashes.
    private JsonElement ToJsonValue(DocumentResult document) =>
        JsonSerializer.SerializeToElement(ComparableRevision(document), _json);

    // Adds the path of every value where the two revisions differ: ".name" for a property, "[]"
    // for an array's elements, and " length" where two arrays differ in length.
    private static void CollectDifferences(JsonElement stored, JsonElement expected, string path, List<string> causes)
    {
        // Once two values differ in kind, the path is recorded and their contents are not compared
        // further.
        if (stored.ValueKind != expected.ValueKind)
        {
            causes.Add(path);
            return;
        }
        switch (stored.ValueKind)
        {
            case JsonValueKind.Object:
                // Uses the union of both property sets, so a property present on only one side is
                // recorded as a difference at its own path.
                var names = stored.EnumerateObject().Select(property => property.Name)
                    .Union(expected.EnumerateObject().Select(property => property.Name), StringComparer.Ordinal);
                foreach (var name in names)
                {
                    if (stored.TryGetProperty(name, out var left) && expected.TryGetProperty(name, out var right))
                        CollectDifferences(left, right, path + "." + name, causes);
                    else
                        causes.Add(path + "." + name);
                }
                break;
            case JsonValueKind.Array:
                // Arrays of unequal length record one " length" cause and are not compared element
                // by element.
                if (stored.GetArrayLength() != expected.GetArrayLength())
                {
                    causes.Add(path + "[] length");
                    break;
                }
                foreach (var (left, right) in stored.EnumerateArray().Zip(expected.EnumerateArray()))
                    CollectDifferences(left, right, path + "[]", causes);
                break;
            default:
                // Strings, numbers, booleans and nulls are compared by their raw JSON text.
                if (stored.GetRawText() != expected.GetRawText()) causes.Add(path);
                break;
        }
    }

    /// <summary>
    /// Starts at an empty path, so top-level properties appear as ".Name".
    /// </summary>
    private IEnumerable<string> BoundaryRevisionDifferences(DocumentResult stored, DocumentResult expected)
    {
        var causes = new List<string>();
        CollectDifferences(ToJsonValue(stored), ToJsonValue(expected), "", causes);
        return causes;
    }

    /// <summary>
    /// Writes JSON with object keys in ordinal order and array order kept, which makes the token
    /// independent of property order.
    /// </summary>
    private static void WriteCanonicalJson(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonicalJson(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                    WriteCanonicalJson(writer, item);
                writer.WriteEndArray();
                break;
            case JsonValueKind.Number:
                // A floating negative zero and zero are the same value; write both as one normalized 0.
                var number = element.GetDouble();
                // Every number is reread as a double, so values such as 1 and 1.0 are written
                // alike, and -0 equals 0 and is written as 0.
                writer.WriteNumberValue(number == 0 ? 0 : number);
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Page sources are read by index alongside each document's pages; a blank source, or a page
    /// number already claimed by another document in the run, throws instead of choosing one.
    /// </summary>
    private static Dictionary<int, string> ResolveBoundaryPageSources(IReadOnlyList<DocumentResult> documents)
    {
        // Resolve the exact source file for every stored page.
        var sourceByPage = new Dictionary<int, string>();
        foreach (var document in documents)
        {
            var pageSources = ResolveDocumentPageSources(document);
            for (var index = 0; index < document.Pages.Count; index++)
            {
                var source = pageSources[index];
                if (string.IsNullOrWhiteSpace(source) || !sourceByPage.TryAdd(document.Pages[index].Number, source))
                    throw new InvalidDataException("The stored pages do not have one unambiguous source-file identity each.");
            }
        }
        return sourceByPage;
    }
}
