/*
 * Assigns a type to each document in a batch. It walks the documents in order and asks an
 * expensive classifier for the type of each one that is still unassigned, passing it the type
 * names seen so far. Each answer is recorded as a labelled example. Once a type has three
 * examples, Audit replays the feature-based suggester over every example. The type becomes active
 * only if the suggester gets every positive right and claims no negative. While active, it can be
 * given to later unassigned documents without another classifier call.
 */
namespace ZaldaRen.DocumentEngine;

internal static class ProgressiveDocumentTypeSurvey
{
    /// <summary>
    /// A type is audited only when the number of heavy examples carrying it, counted
    /// case-insensitively, reaches this value.
    /// </summary>
    internal const int MinimumExamples = 3;

    internal sealed record Document(string Id, IReadOnlyList<PageResult> Pages);

    internal sealed record Assignment(string DocumentId, string DocumentType, string Source);

    internal sealed record RouteAudit(
        string DocumentType,
        int Examples,
        int PositiveRight,
        int PositiveWrong,
        int PositiveRefused,
        int NegativeClaims,
        bool Activated);

    internal sealed record Result(
        IReadOnlyList<Assignment> Assignments,
        IReadOnlyList<RouteAudit> Audits,
        int HeavyCalls,
        int FastAssignments,
        int Unresolved,
        IReadOnlyList<string> KnownTypes);

    internal static async Task<Result> RunAsync(
        IReadOnlyList<Document> documents,
        Func<Document, IReadOnlyList<string>, CancellationToken, Task<string>> classifyHeavy,
        System.Text.Json.JsonSerializerOptions json,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(classifyHeavy);

        // Features are built once per document and reused by every later lookup. Ids are compared
        // ordinally, so two documents sharing an Id make ToDictionary throw.
        var features = documents.ToDictionary(
            document => document.Id,
            document => DocumentTypeSuggestionEngine.BuildFeaturesJson(document.Pages, json),
            StringComparer.Ordinal);
        // This array runs parallel to documents, and null marks a document still unresolved. Fast
        // assignments fill later slots, which makes the main loop skip those documents.
        var assignments = new Assignment?[documents.Count];
        var heavyExamples = new List<DocumentTypeExample>();
        var knownTypes = new List<string>();
        var activeTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var audits = new List<RouteAudit>();
        var heavyCalls = 0;
        var fastAssignments = 0;

        for (var index = 0; index < documents.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (assignments[index] is not null)
                continue;

            var document = documents[index];
            heavyCalls++;
            // The call is counted even when Normalize turns a blank answer into null. That
            // document then stays unassigned.
            var proposed = Normalize(await classifyHeavy(
                document,
                knownTypes.ToArray(),
                cancellationToken));
            if (proposed is null)
                continue;

            // The first spelling seen becomes canonical. For example, "Invoice" followed by
            // "INVOICE" both map to "Invoice".
            var canonical = knownTypes.FirstOrDefault(type =>
                type.Equals(proposed, StringComparison.OrdinalIgnoreCase));
            if (canonical is null)
            {
                canonical = proposed;
                knownTypes.Add(canonical);
            }

            assignments[index] = new Assignment(document.Id, canonical, "heavy-provisional");
            heavyExamples.Add(Example(document.Id, canonical, features[document.Id]));
            // The count includes the example just added, so the third heavy example of a type
            // triggers its first audit. Every later heavy example of that type triggers another,
            // so Audits can hold several entries per type.
            if (heavyExamples.Count(example =>
                    example.VerifiedType.Equals(canonical, StringComparison.OrdinalIgnoreCase))
                < MinimumExamples)
            {
                continue;
            }

            var audit = Audit(canonical, heavyExamples, documents, features, json);
            audits.Add(audit);
            if (!audit.Activated)
            {
                // A type that passed an earlier audit is switched off again here if a later audit
                // fails.
                activeTypes.Remove(canonical);
                continue;
            }

            activeTypes.Add(canonical);
            // The sweep looks only forward. A document whose heavy answer was blank is never
            // revisited.
            for (var laterIndex = index + 1; laterIndex < documents.Count; laterIndex++)
            {
                if (assignments[laterIndex] is not null)
                    continue;
                var later = documents[laterIndex];
                // The background is rebuilt for each later document because the assignments in
                // this loop keep shrinking the unresolved set.
                var suggestion = DocumentTypeSuggestionEngine.Suggest(
                    DocumentTypeSuggestionEngine.TermsOf(features[later.Id], json),
                    later.Id,
                    WithUnresolvedBackground(heavyExamples, documents, assignments, features),
                    json);
                // The suggester may return any type it knows, but only a type in the active set is
                // accepted. An active type other than the current candidate can be assigned here
                // too.
                if (suggestion is null || !activeTypes.Contains(suggestion.SuggestedType))
                    continue;
                assignments[laterIndex] = new Assignment(
                    later.Id,
                    suggestion.SuggestedType,
                    "fast-provisional");
                fastAssignments++;
            }
        }

        return new Result(
            assignments.Where(assignment => assignment is not null).Cast<Assignment>().ToArray(),
            audits,
            heavyCalls,
            fastAssignments,
            assignments.Count(assignment => assignment is null),
            knownTypes);
    }

    private static RouteAudit Audit(
        string candidate,
        IReadOnlyList<DocumentTypeExample> heavyExamples,
        IReadOnlyList<Document> documents,
        IReadOnlyDictionary<string, string> features,
        System.Text.Json.JsonSerializerOptions json)
    {
        var positives = heavyExamples
            .Where(example => example.VerifiedType.Equals(candidate, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var background = WithAllDocumentsAsBackground(heavyExamples, documents, features);
        // ExamplesNeeded is lowered to one less than the positive count, but never below 2. For
        // example, with three positives and an in-force value of 5, min(5, 2) = 2, so the result
        // is 2. If the in-force value is 1, max(2, 1) gives 2.
        var tuning = TypeProfileTuning.InForce with
        {
            ExamplesNeeded = Math.Max(
                2,
                Math.Min(TypeProfileTuning.InForce.ExamplesNeeded, positives.Length - 1)),
        };
        var right = 0;
        var wrong = 0;
        var refused = 0;
        foreach (var positive in positives)
        {
            var claim = DocumentTypeSuggestionEngine.Suggest(
                DocumentTypeSuggestionEngine.TermsOf(positive.FeaturesJson, json),
                positive.DocumentId,
                background,
                json,
                tuning);
            if (claim is null)
                refused++;
            else if (claim.SuggestedType.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                right++;
            else
                wrong++;
        }

        var claims = 0;
        // Negatives are heavy examples of other types. Any one of them that the suggester assigns
        // to the candidate counts as a false claim.
        foreach (var negative in heavyExamples.Where(example =>
                     !example.VerifiedType.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
        {
            var claim = DocumentTypeSuggestionEngine.Suggest(
                DocumentTypeSuggestionEngine.TermsOf(negative.FeaturesJson, json),
                negative.DocumentId,
                background,
                json,
                tuning);
            if (claim?.SuggestedType.Equals(candidate, StringComparison.OrdinalIgnoreCase) == true)
                claims++;
        }

        // Activation needs a perfect record: every positive claimed correctly, with no refusals,
        // no wrong types and no false claims.
        var activated = right == positives.Length && wrong == 0 && refused == 0 && claims == 0;
        return new RouteAudit(
            candidate,
            positives.Length,
            right,
            wrong,
            refused,
            claims,
            activated);
    }

    /// <summary>
    /// This background holds the labelled examples plus only the documents that are still
    /// unassigned, so fast-assigned documents drop out of it.
    /// </summary>
    private static IReadOnlyList<DocumentTypeExample> WithUnresolvedBackground(
        IReadOnlyList<DocumentTypeExample> heavyExamples,
        IReadOnlyList<Document> documents,
        IReadOnlyList<Assignment?> assignments,
        IReadOnlyDictionary<string, string> features)
    {
        var examples = new List<DocumentTypeExample>(heavyExamples);
        for (var index = 0; index < documents.Count; index++)
        {
            if (assignments[index] is not null)
                continue;
            var document = documents[index];
            examples.Add(Background(document.Id, features[document.Id]));
        }

        return examples;
    }

    /// <summary>
    /// Unlike the unresolved background, this one adds every document without a heavy label as
    /// background, including fast-assigned ones.
    /// </summary>
    private static IReadOnlyList<DocumentTypeExample> WithAllDocumentsAsBackground(
        IReadOnlyList<DocumentTypeExample> heavyExamples,
        IReadOnlyList<Document> documents,
        IReadOnlyDictionary<string, string> features)
    {
        var labelled = heavyExamples.Select(example => example.DocumentId).ToHashSet(StringComparer.Ordinal);
        return heavyExamples.Concat(documents
            .Where(document => !labelled.Contains(document.Id))
            .Select(document => Background(document.Id, features[document.Id])))
            .ToArray();
    }

    /// <summary>
    /// A heavy example takes a fixed 0.5 value, repeats the type in two fields and stamps the
    /// current UTC time.
    /// </summary>
    private static DocumentTypeExample Example(string id, string type, string features) => new(
        "lab-progressive-type-survey",
        id,
        type,
        0.5,
        type,
        "lab-heavy-provisional",
        DateTimeOffset.UtcNow,
        features);

    /// <summary>
    /// A background entry has an empty type, a zero value and null metadata. Only its features
    /// contribute.
    /// </summary>
    private static DocumentTypeExample Background(string id, string features) => new(
        "lab-progressive-type-survey",
        id,
        string.Empty,
        0,
        null,
        null,
        null,
        features);

    /// <summary>
    /// Returns the trimmed value, or null when the value is null, empty or whitespace only.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }
}
