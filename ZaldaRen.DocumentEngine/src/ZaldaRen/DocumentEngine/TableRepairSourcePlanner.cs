/*
 * Plans the training, search and final sets for table repair from labelled documents, after
 * grouping documents that come from the same physical original. Each document's original files are
 * opened for reading and described by BarcodeSourceIdentity. The document is then accepted as a
 * new original, merged into an earlier copy whose rows and scalar answers agree, or marked
 * conflicted, which holds out every document linked to that original. Scalar collateral can only
 * enrich originals that were already accepted. Documents touching excluded pages are dropped, at
 * least twelve must survive, and the last eight become the search and final sets.
 */
using System.Collections.ObjectModel;

namespace ZaldaRen.DocumentEngine;

internal static class TableRepairSourcePlanner
{
    /// <summary>
    /// Returns "ambiguous-document-identity", "insufficient-independent-documents" or "ready". Only
    /// the ready result carries a Plan. Both of the last two carry the held document ids.
    /// </summary>
    internal static async Task<Result> BuildAsync(TableRepairEvidence evidence, CancellationToken token = default, IReadOnlySet<string>? excludedPages = null)
    {
        token.ThrowIfCancellationRequested();
        // Rows, originals and fields are copied into fresh read-only collections, and fields are
        // re-keyed ordinally, so later merges never share the caller's collections.
        var documents = evidence.Documents.Select(x => x with
        {
            Originals = Array.AsReadOnly(x.Originals.ToArray()),
            Truth = new TableRepairExperiment.Truth(
                Array.AsReadOnly(x.Truth.Rows.ToArray()),
                new ReadOnlyDictionary<string, string>(x.Truth.Fields.ToDictionary(
                    p => p.Key,
                    p => p.Value,
                    StringComparer.Ordinal)))
        }).ToArray();
        // Ids are compared ordinally, so "A" and "a" count as distinct. A blank or repeated id
        // aborts before any file is opened.
        if (documents.Any(x => string.IsNullOrWhiteSpace(x.DocumentId)) || documents.Select(x => x.DocumentId).Distinct(StringComparer.Ordinal).Count() != documents.Length)
            return new("ambiguous-document-identity", null);

        // Accepted documents in arrival order. This order decides which documents land in which
        // split.
        var unique = new List<TableRepairDocumentEvidence>();
        // Keyed by the described document identity, case-insensitively. A conflicted original
        // stays here, so later copies still find it.
        var originals = new Dictionary<string, TableRepairDocumentEvidence>(StringComparer.OrdinalIgnoreCase);
        // Every field map already accepted for an original, checked against each new copy.
        var scalarAnswers = new Dictionary<string, List<IReadOnlyDictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        var fingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        var pageFingerprints = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var pages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // First original to claim each page. Later claims do not replace it.
        var pageOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var copiesOf = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var conflicted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var held = new List<string>();
        void Conflict(string original)
        {
            if (!conflicted.Add(original)) return;
            if (originals.TryGetValue(original, out var kept))
            {
                unique.RemoveAll(item => item.DocumentId == kept.DocumentId);
                fingerprints.Remove(kept.DocumentId);
                pageFingerprints.Remove(kept.DocumentId);
            }
            if (copiesOf.TryGetValue(original, out var discovered)) held.AddRange(discovered);
        }
        void Link(string original, string documentId, IEnumerable<string> claimed)
        {
            // Records the document as a copy of the original and claims its pages.
            if (!copiesOf.TryGetValue(original, out var matches)) copiesOf[original] = matches = [];
            matches.Add(documentId);
            foreach (var page in claimed)
            {
                pages.Add(page);
                pageOwners.TryAdd(page, original);
            }
        }
        // Each accepted answer set must agree on the keys it shares with the incoming fields. For
        // example, prior {total:"10.00"} against incoming {date:"x"} passes.
        bool SameScalars(string identity, IReadOnlyDictionary<string, string> incoming) => scalarAnswers[identity]
            .All(prior => prior.All(pair => !incoming.TryGetValue(pair.Key, out var next)
                || SameScalarAnswer(evidence.Type, pair.Key, pair.Value, next)));
        foreach (var document in documents)
        {
            token.ThrowIfCancellationRequested();
            // The streams stay open with FileShare.Read while DescribeAsync runs and are disposed
            // afterwards, even when it throws.
            var files = new List<FileStream>();
            BarcodeSourceIdentity.Description identity;
            try
            {
                foreach (var path in document.Originals.Select(x => x.SourcePath).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // A blank or relative path throws out of BuildAsync rather than returning an
                    // outcome.
                    if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
                        throw new InvalidDataException("Table learning needs retained original file paths.");
                    files.Add(new(path, FileMode.Open, FileAccess.Read, FileShare.Read));
                }
                identity = await BarcodeSourceIdentity.DescribeAsync(document.Originals, token);
            }
            finally
            {
                foreach (var stream in files) stream.Dispose();
            }
            // Once an original is conflicted, each later copy is only linked and held.
            if (conflicted.Contains(identity.Document)) { Link(identity.Document, document.DocumentId, identity.Pages); held.Add(document.DocumentId); continue; }
            if (originals.TryGetValue(identity.Document, out var prior))
            {
                // A scalar revision is not necessarily a physical copy. Compatible copies can
                // enrich the expected row across the dataset; contradictory copies cannot.
                if (!SameScalars(identity.Document, document.Truth.Fields)
                    || !TryMergeTruth(evidence.Type, prior.Truth, document.Truth, out var merged))
                { Link(identity.Document, document.DocumentId, identity.Pages); Conflict(identity.Document); continue; }
                // The scalar answers are kept so later copies are compared against them too.
                scalarAnswers[identity.Document].Add(document.Truth.Fields);
                var mergedPrior = prior with { Truth = merged };
                originals[identity.Document] = mergedPrior;
                // The merged truth replaces the prior entry at its own index, so the split order
                // is unchanged.
                unique[unique.FindIndex(item => item.DocumentId == prior.DocumentId)] = mergedPrior;
                // No pages are claimed here, because the first copy already claimed them.
                Link(identity.Document, document.DocumentId, []);
                continue;
            }
            if (identity.Pages.Distinct(StringComparer.OrdinalIgnoreCase).Count() != identity.Pages.Count
                || identity.Pages.Any(pages.Contains))
            {
                // A multi-page source cannot be divided into independent examples by splitting
                // duplicate pages themselves. Neutralising both offers may expose the surviving
                // fragment, but it must remain outside every split and is not itself retrainable.
                foreach (var other in identity.Pages.Where(pageOwners.ContainsKey)
                    .Select(page => pageOwners[page]).Distinct(StringComparer.OrdinalIgnoreCase).ToList()) Conflict(other);
                // TryAdd keeps the original registered even though it never enters unique, so
                // later copies reach the conflicted branch.
                originals.TryAdd(identity.Document, document);
                Link(identity.Document, document.DocumentId, identity.Pages);
                Conflict(identity.Document);
                continue;
            }
            // A clean new original: it claims its pages and is recorded in every map.
            Link(identity.Document, document.DocumentId, identity.Pages);
            originals.Add(identity.Document, document);
            scalarAnswers.Add(identity.Document,
                [document.Truth.Fields]);
            fingerprints.Add(document.DocumentId, identity.Document);
            pageFingerprints.Add(document.DocumentId, Array.AsReadOnly(identity.Pages.ToArray()));
            unique.Add(document);
        }

        // Unreadable scalar collateral is corroboration only. It may reveal a table answer
        // missed by OCR, but it does not add a retrainable evidence item and must never join
        // a split of its own.
        foreach (var document in evidence.ScalarCollateral)
        {
            // Collateral is described without opening its files. It is skipped when its original
            // is unknown or already conflicted.
            var identity = await BarcodeSourceIdentity.DescribeAsync(document.Originals, token);
            if (conflicted.Contains(identity.Document) || !originals.TryGetValue(identity.Document, out var prior)) continue;
            // Swapping in the prior rows limits the comparison and merge to scalar fields. A
            // disagreement conflicts the whole original.
            if (!SameScalars(identity.Document, document.Truth.Fields)
                || !TryMergeTruth(evidence.Type, prior.Truth,
                    document.Truth with { Rows = prior.Truth.Rows }, out var merged)) { Conflict(identity.Document); continue; }
            scalarAnswers[identity.Document].Add(document.Truth.Fields);
            var mergedPrior = prior with { Truth = merged };
            originals[identity.Document] = mergedPrior;
            unique[unique.FindIndex(item => item.DocumentId == prior.DocumentId)] = mergedPrior;
        }
        token.ThrowIfCancellationRequested();
        if (excludedPages is not null)
        {
            // Declared evaluation collateral is allowed to prove irrelevance. Ordinary training
            // evidence, however, must supply every page used by its answer sheet.
            unique.RemoveAll(document => pageFingerprints[document.DocumentId].Any(excludedPages.Contains));
            var retained = unique.Select(document => document.DocumentId).ToHashSet(StringComparer.Ordinal);
            // The fingerprint maps are pruned to the remaining documents.
            foreach (var identifier in fingerprints.Keys.Where(id => !retained.Contains(id)).ToArray())
            {
                fingerprints.Remove(identifier);
                pageFingerprints.Remove(identifier);
            }
        }
        // Counts the extra copies of each unconflicted original. Three imports of one original add
        // 2.
        var duplicateImports = copiesOf.Where(pair => !conflicted.Contains(pair.Key)).Sum(pair => pair.Value.Count - 1);
        var heldCopies = held.Distinct(StringComparer.Ordinal).ToArray();
        // With 20 documents, training takes indexes 0–11, search 12–15 and final 16–19. At exactly
        // 12, each set gets four.
        if (unique.Count < 12)
            return new("insufficient-independent-documents", null)
            { Held = heldCopies };
        return new("ready", new(unique.Take(unique.Count - 8).ToArray(),
            unique.Skip(unique.Count - 8).Take(4).ToArray(),
            unique.TakeLast(4).ToArray(), new ReadOnlyDictionary<string, string>(fingerprints),
            duplicateImports,
            new ReadOnlyDictionary<string, IReadOnlyList<string>>(pageFingerprints)))
        { Held = heldCopies };
    }
    /// <summary>
    /// Differing text matches only for a field whose kind is "currency", when both values are
    /// non-blank and SameExportAnswer accepts them. SingleOrDefault throws if the type has two
    /// fields with the same id.
    /// </summary>
    private static bool SameScalarAnswer(JobDocumentTypeDefinition type, string fieldId, string left, string right)
    {
        if (left == right) return true;
        var field = type.Fields.SingleOrDefault(field => field.Id == fieldId);
        return field?.Kind.Equals("currency", StringComparison.OrdinalIgnoreCase) == true
            && !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
            && DocumentStore.SameExportAnswer(left, right, field.Kind);
    }
    /// <summary>
    /// The rows must match in order on the six compared columns, and shared fields must agree. The
    /// merged fields are a union in which left's values win. On failure, merged is left unchanged.
    /// </summary>
    private static bool TryMergeTruth(JobDocumentTypeDefinition type, TableRepairExperiment.Truth left,
        TableRepairExperiment.Truth right, out TableRepairExperiment.Truth merged)
    {
        merged = left;
        if (!left.Rows.Select(row => (row.RowNumber, row.Description, row.Quantity, row.UnitPrice, row.Amount, row.Verified))
                .SequenceEqual(right.Rows.Select(row => (row.RowNumber, row.Description, row.Quantity, row.UnitPrice, row.Amount, row.Verified))))
            return false;
        foreach (var pair in left.Fields)
            if (right.Fields.TryGetValue(pair.Key, out var next) && !SameScalarAnswer(type, pair.Key, pair.Value, next))
                return false;
        var fields = left.Fields.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // TryAdd leaves keys that left already has untouched.
        foreach (var pair in right.Fields) fields.TryAdd(pair.Key, pair.Value);
        merged = new(left.Rows, new ReadOnlyDictionary<string, string>(fields));
        return true;
    }

    /// <summary>
    /// Fingerprints maps a document id to its original's identity, and PageFingerprints maps it to
    /// that document's pages.
    /// </summary>
    internal sealed record Plan(
        IReadOnlyList<TableRepairDocumentEvidence> Training,
        IReadOnlyList<TableRepairDocumentEvidence> Search,
        IReadOnlyList<TableRepairDocumentEvidence> Final,
        IReadOnlyDictionary<string, string> Fingerprints,
        int DuplicateImports,
        IReadOnlyDictionary<string, IReadOnlyList<string>> PageFingerprints);

    /// <summary>
    /// Held lists each distinct id linked to a conflicted original and defaults to empty.
    /// </summary>
    internal sealed record Result(string Outcome, Plan? Plan) { public IReadOnlyList<string> Held { get; init; } = []; }
}
