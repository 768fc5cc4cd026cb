using System.Text.RegularExpressions;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    internal static JobBootstrapProposal ApplyDeterministicResidualKindEvidenceForLab(
        JobBootstrapProposal proposal, IReadOnlyList<DeterministicResidualClaimedObservation> claimedObservations)
    {
        if (claimedObservations.Count == 0) return proposal;
        // Each evidence item and its vote list is copied so the incoming proposal is never
        // mutated. Callers may still hold the unchanged proposal.
        var votes = (proposal.FieldKindEvidence ?? []).Select(item => item with { Votes = [.. item.Votes] }).ToList();
        foreach (var claim in claimedObservations)
        {
            var type = proposal.DocumentTypes.SingleOrDefault(candidate => candidate.Id.Equals(claim.DocumentTypeId, StringComparison.Ordinal));
            var field = type?.Fields.SingleOrDefault(candidate => candidate.Id.Equals(claim.FieldId, StringComparison.Ordinal));
            // Every claim must resolve to exactly one type and field by provisional id, both with
            // semantic ids and the same kind. Otherwise the whole batch fails rather than voting
            // under an unknown identity.
            if (type is null || field is null || string.IsNullOrWhiteSpace(type.SemanticId) || string.IsNullOrWhiteSpace(field.SemanticId) || !field.Kind.Equals(claim.Kind, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A deterministic residual claim did not match its provisional schema identity.");
            // Evidence is keyed by the semantic ids, case-insensitively, not by the provisional
            // ids.
            int itemIndex = votes.FindIndex(item => item.DocumentTypeSemanticId.Equals(type.SemanticId, StringComparison.OrdinalIgnoreCase) && item.FieldSemanticId.Equals(field.SemanticId, StringComparison.OrdinalIgnoreCase));
            var kindVotes = itemIndex >= 0 ? votes[itemIndex].Votes.ToList() : [];
            int voteIndex = kindVotes.FindIndex(vote => vote.Kind.Equals(claim.Kind, StringComparison.OrdinalIgnoreCase));
            // A repeated kind adds one to its count and keeps the earliest observation. A new kind
            // is stored lowercased with a count of 1.
            if (voteIndex >= 0) kindVotes[voteIndex] = kindVotes[voteIndex] with { Count = kindVotes[voteIndex].Count + 1, FirstObservation = Math.Min(kindVotes[voteIndex].FirstObservation, claim.Observation) };
            else kindVotes.Add(new BootstrapFieldKindVote(claim.Kind.ToLowerInvariant(), 1, claim.Observation));
            var updated = new BootstrapFieldKindEvidence(type.SemanticId, field.SemanticId, kindVotes);
            if (itemIndex >= 0) votes[itemIndex] = updated;
            else votes.Add(updated);
        }
        return proposal with { FieldKindEvidence = votes };
    }

    internal static (List<DocumentResult> Documents, JobBootstrapProposal Proposal) FinalizeDeterministicResidualBootstrapForLab(
        IReadOnlyList<DocumentResult> enrichedDocuments,
        JobBootstrapProposal provisionalProposal,
        int documentsAvailable = 0)
    {
        // A default of 0 for documentsAvailable is passed through unchanged to normalisation.
        (List<DocumentResult> Documents, JobBootstrapProposal Proposal) normalized = NormalizeDiscoveredSchemas(enrichedDocuments, documentsAvailable);
        var drafts = new List<JobDocumentTypeDefinition>(normalized.Proposal.DocumentTypes.Count);
        // Schema normalisation clones every definition and may give a refreshed
        // type a fresh id. Types and fields whose semantic id matches a
        // provisional one take back the provisional id, and documents of a
        // refreshed type are projected through the stabilised definition.
        var stabilizedByRefreshedId = new Dictionary<string, JobDocumentTypeDefinition>(StringComparer.Ordinal);
        foreach (var type in normalized.Proposal.DocumentTypes)
        {
            string candidateSemanticId = type.SemanticId ?? Slug(type.Name);
            // A prior type matches by semantic id, or by the slug of its name when the id is
            // absent. Two provisional types resolving to the same key make SingleOrDefault throw.
            var prior = provisionalProposal.DocumentTypes.SingleOrDefault(candidate => (candidate.SemanticId ?? Slug(candidate.Name)).Equals(candidateSemanticId, StringComparison.OrdinalIgnoreCase));
            var canonical = type;
            if (prior is not null)
            {
                var fields = type.Fields.Select(field =>
                {
                    string fieldSemanticId = field.SemanticId ?? Slug(field.Name);
                    var priorField = prior.Fields.SingleOrDefault(candidate => (candidate.SemanticId ?? Slug(candidate.Name)).Equals(fieldSemanticId, StringComparison.OrdinalIgnoreCase));
                    // Fields follow the same rule. Unmatched fields keep the id normalisation gave
                    // them.
                    return priorField is null ? field : field with { Id = priorField.Id };
                }).ToList();
                canonical = type with { Id = prior.Id, Fields = fields };
            }
            drafts.Add(canonical);
            // The map is keyed by the id before stabilising, because normalised documents still
            // carry that id.
            stabilizedByRefreshedId[type.Id] = canonical;
        }
        var documents = normalized.Documents
            .Select(document => document.DocumentTypeId is not null
                && stabilizedByRefreshedId.TryGetValue(document.DocumentTypeId, out var stable)
                    ? ProjectBootstrapDocument(document, stable, false)
                    : document)
            .ToList();
        return (documents, normalized.Proposal with { DocumentTypes = drafts });
    }

    private static bool IsDeterministicResidualReplacementOpportunity(DocumentResult document, FieldResult field)
    {
        string fieldKind = field.FieldKind ?? string.Empty;
        // Residual replacement applies only to these fixed type, field and kind combinations.
        // Names and kinds compare case-insensitively, and a missing kind never matches.
        if (document.DocumentType.Equals("Invoice", StringComparison.OrdinalIgnoreCase) || document.DocumentType.Equals("Purchase Order", StringComparison.OrdinalIgnoreCase))
            if (field.Name.Equals("Total", StringComparison.OrdinalIgnoreCase) && fieldKind.Equals("currency", StringComparison.OrdinalIgnoreCase)) return true;
        if (document.DocumentType.Equals("Invoice", StringComparison.OrdinalIgnoreCase) && field.Name.Equals("Order Number", StringComparison.OrdinalIgnoreCase) && fieldKind.Equals("identifier", StringComparison.OrdinalIgnoreCase))
            return true;
        return document.DocumentType.Equals("Purchase Order", StringComparison.OrdinalIgnoreCase)
            && ((field.Name.Equals("Estimated Tax", StringComparison.OrdinalIgnoreCase) && fieldKind.Equals("currency", StringComparison.OrdinalIgnoreCase))
                || (field.Name.Equals("Required By Date", StringComparison.OrdinalIgnoreCase) && fieldKind.Equals("date", StringComparison.OrdinalIgnoreCase)));
    }

    private async Task<List<DocumentResult>> EnrichCappedDiscoveryFieldsAsync(List<DocumentResult> documents, IReadOnlyList<ResidualDiscoveryPlan> plans, HelperDispatch dispatch, CancellationToken cancellationToken, SemanticWorkContext semanticScope, IReadOnlyDictionary<string, string> semanticWorkItemKeys, bool excludeSettledFields = false)
    {
        if (plans.Count == 0) return documents;
        // Document ids must be unique, since ToDictionary throws on a duplicate. Each plan's
        // document id must exist, because the lookup runs before the try.
        var byId = documents.ToDictionary(document => document.Id, StringComparer.Ordinal);
        var answers = await Task.WhenAll(plans.Select(async plan =>
        {
            var document = byId[plan.DocumentId];
            try
            {
                // Declared output fields are exclusions, not additional work or
                // evidence. Represent them through the public residual focus
                // shape but keep authored names out of the semantic request so
                // domain wording cannot narrow a General discovery panel.
                var diagnosticSchema = new DocumentTypeSchema(
                    plan.Focus.DocumentType,
                    plan.Focus.Exclusions.Select(exclusion => new FieldSchema(exclusion.Name, "text", false, Description: exclusion.SemanticRole)).ToList());
                var context = semanticScope.ForDocument(document.Pages);
                var result = await dispatch.DiscoverResidualAsync(
                    document.Pages,
                    plan.Focus,
                    token => DiscoverResidualPreparedDocumentAsync(document.Pages, plan.Focus, token, context),
                    cancellationToken);
                return (DocumentId: plan.DocumentId,
                    Discoveries: excludeSettledFields
                        ? ResidualDiscovery.NovelFieldsAfterDeterministicRepair(plan.Focus, result, document)
                        : ResidualDiscovery.NovelFields(plan.Focus, result));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Discovery is additive and structurally gated. Still leave the
                // document unchanged when the model or host is unavailable, but
                // record the failure: silently converting a host outage into
                // "no extra fields" would hide it.
                EngineFailureLog.Handled(EngineFailureSite.ResidualDiscovery, ex);
                return ((DocumentId: plan.DocumentId,
                    Discoveries: (IReadOnlyList<SemanticDiscoveryField>)Array.Empty<SemanticDiscoveryField>()));
            }
        }));
        // Discoveries are appended after the existing fields and applied in plan order. A document
        // with several plans receives each plan's fields in turn.
        var enriched = documents.ToList();
        foreach (var answer in answers)
        {
            if (answer.Discoveries.Count == 0) continue;
            int index = enriched.FindIndex(document => document.Id == answer.DocumentId);
            if (index >= 0)
            {
                var document = enriched[index];
                enriched[index] = document with { Fields = [.. document.Fields, .. answer.Discoveries.Select(field => ToResidualFieldResult(document.Pages, field))] };
            }
        }
        return enriched;
    }

    private static FieldResult ToResidualFieldResult(IReadOnlyList<PageResult> pages, SemanticDiscoveryField field)
    {
        string value = field.Value?.Trim() ?? string.Empty;
        // The value is trimmed before the evidence search, and date reconciliation may then
        // replace it.
        var evidence = FindEvidenceWithFallback(pages, field.EvidenceText, [value]);
        var reconciled = DateEvidenceReconciler.Reconcile(
            field.Kind, value, pages, evidence.PageNumber, evidence.LineIndexes);
        value = reconciled.Value;
        var interpretation = reconciled.Interpretation;
        var barcode = MatchingBarcode(pages, value);
        return new FieldResult(
            Name: field.Name,
            Value: value,
            // A schema-valid field is not evidence by itself. A projection with
            // no matching page/barcode span remains a guess.
            Confidence: barcode is not null ? .9 : interpretation.Status == "warning" ? DoubtedValueConfidence : GroundedConfidence(pages, evidence.PageNumber, evidence.LineIndexes, value),
            Source: barcode is not null ? $"barcode ({barcode.Barcode.Symbology})" : "Local document evidence",
            NeedsReview: barcode is null && (evidence.LineIndexes.Count == 0 || interpretation.Status == "warning"),
            EvidencePageNumber: barcode?.PageNumber ?? evidence.PageNumber,
            EvidenceLineIndexes: evidence.LineIndexes,
            CanonicalValue: interpretation.CanonicalValue,
            ValidationStatus: interpretation.Status,
            ValidationMessage: interpretation.Message,
            Verified: false,
            BarcodeEvidence: barcode?.Barcode,
            // The residual model reports its own kind for the field it read;
            // pass that through instead of leaving it null.
            FieldKind: field.Kind);
    }

    internal static async Task<List<DocumentResult>> ConvergeDiscoveredTypesAsync(
        List<DocumentResult> documents, CancellationToken cancellationToken, SemanticWorkContext semanticScope,
        IReadOnlyDictionary<string, string> semanticWorkItemKeys,
        Func<string, IReadOnlyList<string>, CancellationToken, SemanticWorkContext, IReadOnlyList<string>?, Task<string?>> classify,
        bool onlyVariants = false)
    {
        var plan = PlanTypeConvergence(documents.Select(document => document.DocumentType).ToList());
        // Fewer than two Dominant entries means at most one distinct defensible name. Documents
        // left unclassified are also returned untouched here.
        if (plan.Dominant.Count < 2)
            return documents;
        // Names that hold a strict minority of the corpus are where a distinction
        // drawn from a title prefix fails: on a corpus of orders of which one is a
        // quote, the prefix both splits the majority and sweeps the quote into it.
        // Classifying each document against the names it does not hold asks it for
        // the qualification the title prefix was substituting for.
        var variants = QualifiedVariants(documents.Select(document => document.DocumentType).ToList());
        // Restricting to variants leaves Dominant whole, so the alternatives offered stay
        // complete.
        if (onlyVariants)
            plan = (plan.Dominant, [.. plan.Conflicting.Where(name => variants.Contains(name, StringComparer.OrdinalIgnoreCase))]);
        var answers = await Task.WhenAll(plan.Conflicting.Select(async name =>
        {
            // One document stands for every holder of the name. The name came from these
            // documents, so First always finds one.
            var document = documents.First(document => document.DocumentType.Equals(name, StringComparison.OrdinalIgnoreCase));
            string displayText = string.Join(Environment.NewLine, document.Pages.Select(page => page.Text));
            bool variant = variants.Contains(name, StringComparer.OrdinalIgnoreCase);
            var options = variant
                // A variant is judged against the names it does NOT hold, so the
                // names it holds are not shown back at it as alternatives to agree
                // with: doing so invited the model to rename the odd one out to
                // its peers rather than weigh the qualification itself.
                ? [.. plan.Dominant.Where(candidate => !candidate.Equals(name, StringComparison.OrdinalIgnoreCase))]
                : plan.Dominant;
            // A variant needs one alternative besides itself. Any other name needs two, because
            // the options then include the name itself and a single option would decide nothing.
            if (options.Count < (variant ? 1 : 2)) return (Current: name, Settled: (string?)null);
            // The convergence judges the whole document: all page texts and the
            // page previews are passed to the classification.
            var decisionScope = semanticScope.ForDocument(document.Pages);
            string? settled = await classify(displayText, options, cancellationToken, decisionScope, document.Pages.Select(page => page.PreviewPath).ToArray());
            return (Current: name, Settled: settled);
        }));
        // Keys are case-insensitive. A rename is recorded only when the model settled on a
        // different name, so agreeing with the current name changes nothing.
        var renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var answer in answers)
            if (answer.Settled is not null && !answer.Settled.Equals(answer.Current, StringComparison.OrdinalIgnoreCase))
                renames[answer.Current] = answer.Settled;
        // Each entry lines up by index with documents and is null for every classified document.
        // The loop below relies on that alignment.
        var unclassifiedAnswers = await Task.WhenAll(documents.Select(async document =>
        {
            if (!document.DocumentType.Equals(UnclassifiedDocumentType, StringComparison.OrdinalIgnoreCase)) return null;
            string text = string.Join(Environment.NewLine, document.Pages.Select(page => page.Text));
            var decisionScope = semanticScope.ForDocument(document.Pages);
            // Unclassified documents are judged against all known names, with no variant
            // narrowing.
            return await classify(text, plan.Dominant, cancellationToken, decisionScope, document.Pages.Select(page => page.PreviewPath).ToArray());
        }));
        for (int i = 0; i < documents.Count; i++)
        {
            // An unclassified document's answer still passes through the rename chain. An answer
            // naming a type that was itself renamed therefore lands on the final name.
            string? chosen = documents[i].DocumentType.Equals(UnclassifiedDocumentType, StringComparison.OrdinalIgnoreCase)
                ? unclassifiedAnswers[i] is { } answer ? ResolveTypeRename(renames, answer) : null
                : ResolveTypeRename(renames, documents[i].DocumentType);
            if (chosen is not null && !chosen.Equals(documents[i].DocumentType, StringComparison.OrdinalIgnoreCase))
            {
                // DocumentTypeSource describes the extractor definition that
                // produced a value and supplies projection semantics. A
                // consolidated raw document projected through the chosen schema
                // is no longer "unavailable", a candidate family, or unbacked;
                // leaving those semantic flags stale produced a user statement
                // contradicted by the same result's Document type field.
                documents[i] = documents[i] with
                {
                    DocumentType = chosen,
                    DocumentTypeSource = null,
                    DocumentTypeExampleSupport = 0,
                    DocumentTypeMatchingCues = null,
                    DocumentTypeTrust = DocumentTypeTrustLevel.Unspecified,
                    // The settled decision may deliberately merge a narrower type
                    // name into its dominant peer. Only the Document type field
                    // follows the new name; the other fields stay as read.
                    Fields = [.. documents[i].Fields.Select(field => field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
                        ? field with { Value = chosen } : field)]
                };
            }
        }
        // Changed documents are written back into the caller's list, which is also the list
        // returned.
        return documents;
    }

    internal static string? ResolveTypeRename(IReadOnlyDictionary<string, string> renames, string name)
    {
        // Renames are followed as a chain. For example, A→B and B→C resolve A to C. The starting
        // name is seeded as visited so a cycle back to it is caught.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name };
        string current = name;
        while (renames.TryGetValue(current, out var next))
        {
            if (!visited.Add(next)) return name; // guard against a cycle; keep the original name
            current = next;
        }
        return current;
    }

    internal static FieldResult DiscoveredLineItemsField(IReadOnlyList<PageResult> pages)
        => new("Line items", string.Empty, .5, "Local document evidence", false,
            pages.Count > 0 ? pages[0].Number : 1, null, null, "unparsed", null, false, null,
            FieldKind: "line-items");

    // Convergence compares document TYPE names. A less common name that shares a
    // run of words with a more common one (extending it or contained in it)
    // names a distinction a title prefix may have drawn. Such names are split
    // off so their holders can be classified against the other names,
    // independently of the prefix.
    internal static IReadOnlyList<string> QualifiedVariants(IReadOnlyList<string> discoveredTypes)
    {
        var counts = discoveredTypes
            .Where(name => !string.IsNullOrWhiteSpace(name) && !name.Equals(UnclassifiedDocumentType, StringComparison.OrdinalIgnoreCase))
            .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        // Lowercasing comes before stripping, so any character outside a-z, 0-9 and space splits
        // words. For example, "Credit-Note" becomes ["credit", "note"].
        string[] Words(string name) => System.Text.RegularExpressions.Regex
            .Replace(name.ToLowerInvariant(), @"[^a-z0-9 ]", " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool ContainsRun(string[] outer, string[] inner)
        {
            // The inner run must be strictly shorter. Equal word lists, such as names differing
            // only in punctuation, are not treated as a contained run.
            if (inner.Length == 0 || inner.Length >= outer.Length) return false;
            for (int start = 0; start + inner.Length <= outer.Length; start++)
            {
                bool match = true;
                for (int i = 0; i < inner.Length && match; i++) match = outer[start + i] == inner[i];
                if (match) return true;
            }
            return false;
        }
        var qualified = new List<string>();
        foreach (var (name, count) in counts)
        {
            var words = Words(name);
            foreach (var (other, otherCount) in counts)
            {
                // Only a strictly more common name can mark this one as a variant. Two names with
                // equal counts never qualify each other.
                if (other.Equals(name, StringComparison.OrdinalIgnoreCase) || otherCount <= count) continue;
                var otherWords = Words(other);
                // For example, with "Purchase Order" held 5 times and "Purchase Order Quote" once,
                // the rarer name extends the common one and is returned. Containment in either
                // direction qualifies.
                if (ContainsRun(words, otherWords) || ContainsRun(otherWords, words))
                {
                    qualified.Add(name);
                    break;
                }
            }
        }
        return qualified;
    }

    internal static (IReadOnlyList<string> Dominant, IReadOnlyList<string> Conflicting) PlanTypeConvergence(IReadOnlyList<string> discoveredTypes)
    {
        var counts = discoveredTypes
            // A discovered schema label may itself be undefined. Treat only the
            // non-blank defensible names as semantic TYPES when planning; keep the
            // comparisons case-insensitive so ordinary label spelling does not
            // manufacture a conflict.
            .Where(name => !string.IsNullOrWhiteSpace(name) && !name.Equals(UnclassifiedDocumentType, StringComparison.OrdinalIgnoreCase))
            .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        // With fewer than two distinct names there is nothing to converge. Blank and unclassified
        // labels never count toward this.
        if (counts.Count < 2) return (counts.Keys.ToArray(), []);
        // The largest group is the dominant form; every smaller differing form
        // is a conflicting name to converge.
        var dominant = counts.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => pair.Key).ToList();
        // Dominant holds every distinct name, largest group first and ties broken alphabetically,
        // so Conflicting is all of them but the first. For example, counts {Order: 3, Quote: 1}
        // give Dominant [Order, Quote] and Conflicting [Quote].
        return (dominant, dominant.Skip(1).ToList());
    }

    private static bool SameDocumentKindName(string raw, string settled)
        => Regex.Replace(raw ?? "", "[^a-zA-Z0-9]", "").Equals(
            Regex.Replace(settled ?? "", "[^a-zA-Z0-9]", ""),
            StringComparison.OrdinalIgnoreCase);

    private static string? FirstPageText(DocumentResult document)
        => document.Pages.Count > 0 ? document.Pages[0].Text : null;
}
