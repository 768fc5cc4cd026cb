using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Suggests a type for an unclassified document only when its retained vocabulary closely agrees with
/// human-verified examples. It never infers a type from a filename.
/// </summary>
internal static partial class DocumentTypeSuggestionEngine
{
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "and", "are", "for", "from", "has", "have", "into", "not",
        "of", "on", "or", "page", "the", "this", "to", "was",
        "were", "will", "with", "your"
    };

    /// <summary>Identity of a feature snapshot without re-reading its embedded text, which can be multi-megabyte.</summary>
    private sealed record FeatureIdentity(string Key);

    /// <summary>One derivation per stored snapshot per process — the stored content is immutable under its id.</summary>
    private static readonly ConditionalWeakTable<string, FeatureIdentity> FeatureKeys = new();

    /// <summary>Deduplication runs a Restore and an extraction per snapshot in the working set, per predict request.</summary>
    private static readonly ConditionalWeakTable<string, HashSet<string>> TermsCache = new();

    public static string BuildFeaturesJson(DocumentResult document, JsonSerializerOptions json) =>
        BuildFeaturesJson(document.Pages, json);

    internal static bool HasPrintedTypeName(DocumentResult document, string name)
    {
        // The name passes through the same term extraction as page text, so stop words and terms
        // shorter than three characters in the name are ignored here too.
        var terms = ExtractTerms([name]);
        var target = terms.Select(Normalize).Where(term => term.Length > 0).ToArray();
        // Only the first two pages are read, matching the pages the stored snapshots were built
        // from.
        var visible = Terms(document.Pages.Take(2).SelectMany(page => page.Words).Select(word => word.Text))
            .Select(Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A multi-word name counts as printed when every one of its words appears, or when the
        // words appear joined into one token, as in "DELIVERYADDRESS".
        return target.Length > 0 && (target.All(visible.Contains) || visible.Contains(string.Concat(target)));

        static string Normalize(string term) => Regex.Replace(term, @"[^\p{L}\p{N}]", "");
    }

    public static string BuildFeaturesJson(
        IReadOnlyList<PageResult> pages,
        JsonSerializerOptions json)
    {
        var first = pages.FirstOrDefault();
        var pageNumbers = pages.Select(page => page.Number).ToList();
        var snapshot = new TypeFeatureSnapshot(
            pageNumbers,
            pages.Count,
            first?.OcrConfidence ?? 0,
            first?.Words.Count ?? 0,
            first?.Barcodes.Select(barcode => new TypeBarcodeFeature(barcode.Symbology, barcode.Value)).ToList() ??
                [],
            ExtractTerms(pages.Take(2).SelectMany(page => page.Words).Select(word => word.Text)),
            TypePageCues.Of(pages));
        return JsonSerializer.Serialize(snapshot, json);
    }

    public static DocumentTypeSuggestion? Suggest(
        DocumentResult target,
        IReadOnlyList<DocumentTypeExample> examples,
        JsonSerializerOptions json,
        TypeProfileTuning? tuning = null) =>
        Suggest(
            ExtractTerms(target.Pages.Take(2).SelectMany(page => page.Words).Select(word => word.Text)).ToHashSet(StringComparer.OrdinalIgnoreCase),
            target.Id,
            examples,
            json,
            tuning);

    public static DocumentTypeSuggestion? Suggest(
        HashSet<string> targetTerms,
        string? excludingDocumentId,
        IReadOnlyList<DocumentTypeExample> examples,
        JsonSerializerOptions json,
        TypeProfileTuning? tuning = null)
    {
        var tuned = tuning ?? TypeProfileTuning.InForce;
        var suggestion = SuggestFromProfiles(targetTerms, excludingDocumentId, examples, json, tuned);
        if (suggestion is not null)
            return suggestion;

        // The neighbour rule is the proposed tuning's least corroborated part — a type is never
        // presented in a way that represents more evidence than exists, and no nearest match is offered
        // at all until that part has itself met the bar.
        return tuned.NeighbourBar <= 0 ? null : SuggestFromNeighbour(targetTerms, excludingDocumentId, examples, json, tuned);
    }

    private static DocumentTypeSuggestion? SuggestFromProfiles(
        HashSet<string> targetTerms,
        string? excludingDocumentId,
        IReadOnlyList<DocumentTypeExample> examples,
        JsonSerializerOptions json,
        TypeProfileTuning tuned)
    {
        // An empty target shares nothing with any type, so no suggestion is attempted.
        if (targetTerms.Count == 0) return null;

        // Deduplication re-inserts a document's own words as a fresh example while the original is still
        // in the working set. Excluding the held document is not enough: that twin still stands as two
        // independent sources agreeing — which is extraction reading the same page again, not a second
        // source — so every vocabulary present on the pair counts twice and clears the independence rule.
        var held = examples.FirstOrDefault(example => string.Equals(example.DocumentId, excludingDocumentId, StringComparison.Ordinal));
        // The held document's feature key is taken from the full list before deduplication, so its
        // twin is still found even if deduplication kept a different example under the same key.
        var heldKey = held is null ? null : FeatureKey(held.FeaturesJson, json);
        var independent = IndependentExamples(examples, json);

        // The independence rule can do nothing about two documents that legitimately share their
        // surroundings yet are different types: when two competing types contain exactly this vocabulary,
        // the support counts below would belong to whichever type the distinguishing terms happen to pick,
        // which is a coin flip.
        var exactMatches = independent
            .Where(example => !string.IsNullOrWhiteSpace(example.VerifiedType) && ReadTerms(example.FeaturesJson, json).SetEquals(targetTerms))
            .Select(example => example.VerifiedType)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .Count();
        // Take(2) stops as soon as a second type is seen; two types are enough to decline.
        if (exactMatches > 1) return null;

        // Examples of the held document itself can never be offered as corroboration: counting one's own
        // copy satisfies the independence rule, since the twin that stands in the set pulls the
        // type-independent cues through the discount as though a second, unrelated page agreed.
        examples = heldKey is null
            ? independent
            : independent.Where(example => FeatureKey(example.FeaturesJson, json) != heldKey).ToArray();

        var verified = examples
            .Where(example => !string.IsNullOrWhiteSpace(example.VerifiedType) &&
                              !string.Equals(example.DocumentId, excludingDocumentId, StringComparison.Ordinal))
            .Select(example => new VerifiedTypeFeatures(example.VerifiedType!, ReadTerms(example.FeaturesJson, json)))
            .Where(example => example.Terms.Count > 0)
            .ToList();
        var background = examples
            .Where(example => string.IsNullOrWhiteSpace(example.VerifiedType) &&
                              !string.Equals(example.DocumentId, excludingDocumentId, StringComparison.Ordinal))
            .Select(example => ReadTerms(example.FeaturesJson, json))
            .Where(terms => terms.Count > 0)
            .ToList();
        var namesOf = verified
            .Select(example => example.Type)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(type => type, type => ExtractTerms([type]).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        // Types of which the document carries at least one name word.
        var namedTypes = namesOf
            .Where(entry => entry.Value.Any(targetTerms.Contains))
            .Select(entry => entry.Key)
            .ToList();

        // A type is compared with the verified examples of every other type, with unlabelled documents as
        // the fallback contrast. A specific type such as a batch sheet should not become more likely merely
        // because this store's open examples happen to be individually rare: the factual contrast is the
        // other type that must be distinguished.
        var profiles = verified
            .GroupBy(example => example.Type, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() >= tuned.ExamplesNeeded)
            .Select(group => BuildProfile(
                group.Key,
                group.Select(example => example.Terms).ToList(),
                verified,
                targetTerms,
                SoleNameTerms(group.Key, namesOf),
                background,
                tuned))
            .Where(profile => profile is not null)
            .Cast<TypeProfile>()
            .OrderByDescending(profile => profile.Score)
            .ThenByDescending(profile => profile.Support)
            .ToList();
        if (profiles.Count == 0) return null;

        // Profiles are ordered by score, then by support, so with equal scores the type with more
        // confirmed documents leads.
        var winner = profiles[0];
        // A document's own words, stemmed the way the name terms were stemmed. OCR keeps the printed
        // punctuation, so an identifier reads "PTIF-8039973/"; its stem "ptif-8039973" pads with no
        // separator at all and contains no other type's name.
        var normalizedTarget = targetTerms.Select(term => Regex.Replace(term, @"[^\p{L}\p{N}]", ""))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A name the value contains is a property of the document, and when exactly one type is spelled
        // out in full, that type settles the suggestion if its profile was named by the target.
        // Matching is on whole value stems, not on written terms: a joined name has no space in it, so no
        // set built by splitting the value on spaces can ever see it.
        var completeNames = namesOf
            .Where(entry => entry.Value.Count > 0 && (entry.Value.All(term => normalizedTarget.Contains(Regex.Replace(term, @"[^\p{L}\p{N}]", ""))) || normalizedTarget.Contains(Regex.Replace(entry.Key, @"[^\p{L}\p{N}]", ""))))
            .Select(entry => entry.Key)
            .ToList();
        // A complete name settles the suggestion only when it is unique and that type's profile
        // also matched one of its own name words; otherwise a single partly named type takes the
        // best named profile, which is the first because profiles are already ordered by score.
        var named = (completeNames.Count == 1
                ? profiles.FirstOrDefault(profile => profile.NamedByTarget && profile.Type.Equals(completeNames[0], StringComparison.OrdinalIgnoreCase))
                : null)
            // Otherwise, when the document carries words of exactly one type's name, the best profile
            // the target named is taken.
            ?? (namedTypes.Count == 1
                ? profiles.FirstOrDefault(profile => profile.NamedByTarget)
                : null);
        if (named is not null)
            winner = named;
        else if (profiles.Skip(1).FirstOrDefault() is { } runnerUp && winner.Score - runnerUp.Score < tuned.WinningMargin)
            return null;

        // A value printed as one word that *is* a competing type's multi-word name is not neutral
        // vocabulary: "DELIVERYADDRESS" joins the only two words that distinguish the delivery address
        // from the invoice address, and judging it by vocabulary alone would pick an arbitrary one of the
        // two. Such a document is not ready for automation.
        if (HasJoinedCompetingName(targetTerms, winner.Type, namesOf))
            return null;

        // Confidence starts at 0.55, adds up to 0.30 for coverage and up to 0.09 for match count,
        // and is capped at 0.94: coverage 0.6 with 6 matches gives 0.55 + 0.18 + 0.09 = 0.82.
        var confidence = Math.Min(0.94,
            0.55 + winner.Coverage * 0.30 + Math.Min(0.09, winner.MatchingTerms.Count * 0.02));
        return new DocumentTypeSuggestion(
            winner.Type,
            confidence,
            winner.Support,
            winner.MatchingTerms.Take(5).ToList(),
            named is not null
                ? $"This document names itself a {winner.Type} and names no other kind, and {winner.Support} confirmed {winner.Type} documents share {winner.MatchingTerms.Count} distinguishing cues with it."
                : $"{winner.Support} confirmed {winner.Type} documents share {winner.MatchingTerms.Count} distinguishing cues with this document.");
    }

    private static DocumentTypeSuggestion? SuggestFromNeighbour(
        HashSet<string> targetTerms,
        string? excludingDocumentId,
        IReadOnlyList<DocumentTypeExample> examples,
        JsonSerializerOptions json,
        TypeProfileTuning tuned)
    {
        if (targetTerms.Count == 0) return null;
        var held = examples.FirstOrDefault(example => string.Equals(example.DocumentId, excludingDocumentId, StringComparison.Ordinal));
        var heldKey = held is null ? null : FeatureKey(held.FeaturesJson, json);
        var independent = IndependentExamples(examples, json)
            .Where(example => !string.Equals(example.DocumentId, excludingDocumentId, StringComparison.Ordinal) &&
                              (heldKey is null || FeatureKey(example.FeaturesJson, json) != heldKey))
            .Select(example => (example.VerifiedType, Terms: ReadTerms(example.FeaturesJson, json)))
            .Where(example => example.Terms.Count > 0)
            .ToList();
        var verified = independent
            .Where(example => !string.IsNullOrWhiteSpace(example.VerifiedType))
            .ToList();
        if (verified.Count == 0) return null;
        // Two types whose examples carry exactly this vocabulary make the nearest match a coin flip.
        if (verified.Where(example => example.Terms.SetEquals(targetTerms))
                .Select(example => example.VerifiedType!).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).Count() > 1)
            return null;

        var frequency = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var terms in independent.Select(example => example.Terms).Append(targetTerms)
                     .SelectMany(terms => terms))
        {
            frequency[terms] = frequency.GetValueOrDefault(terms) + 1;
        }

        // The target counts as one of the documents, because its own terms were added to the
        // frequency table above.
        var documents = independent.Count + 1;
        // Inverse document frequency over the independent examples plus the target itself,
        // smoothed by one on both sides so that a term every document holds weighs log(1) = 0
        // rather than going negative: with 9 documents, a term in 2 of them weighs log(10 / 3) ≈
        // 1.20.
        double Weight(string term) => Math.Log((documents + 1d) / (frequency.GetValueOrDefault(term) + 1d));
        double Magnitude(HashSet<string> terms) => Math.Sqrt(terms.Sum(term => Weight(term) * Weight(term)));

        var targetNorm = Magnitude(targetTerms);
        // A target whose every term appears in every document has zero weight throughout, and no
        // similarity can be taken.
        if (targetNorm <= 0) return null;
        var nearest = verified
            .Select(example =>
            {
                var shared = example.Terms.Where(targetTerms.Contains).ToList();
                var magnitude = Magnitude(example.Terms);
                // Cosine similarity over binary term sets weighted by IDF; only shared terms
                // contribute to the numerator, and an example whose terms all weigh zero scores 0
                // instead of dividing by zero.
                var similarity = magnitude <= 0 ? 0 : shared.Sum(term => Weight(term) * Weight(term)) / (magnitude * targetNorm);
                return (Type: example.VerifiedType!, similarity, Shared: shared);
            })
            .OrderByDescending(candidate => candidate.similarity)
            .First();
        if (nearest.similarity < tuned.NeighbourBar)
            return null;

        // A document that spells out another type's name in full is not the neighbour's type.
        var namesOf = verified
            .Select(example => example.VerifiedType!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(type => type, type => ExtractTerms([type]).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        if (namesOf
                .Where(entry => entry.Value.Count > 0 && entry.Value.All(targetTerms.Contains))
                .Select(entry => entry.Key)
                .Any(type => !type.Equals(nearest.Type, StringComparison.OrdinalIgnoreCase)))
            return null;
        if (HasJoinedCompetingName(targetTerms, nearest.Type, namesOf)) return null;

        var nearestCount = verified.Count(example => example.VerifiedType!.Equals(nearest.Type, StringComparison.OrdinalIgnoreCase));
        // A neighbour's confidence stays below the profile path's ceiling: similarity 0.9 gives
        // 0.50 + 0.27 = 0.77, and it never exceeds 0.80.
        var confidence = Math.Min(0.80, 0.50 + nearest.similarity * 0.30);
        return new DocumentTypeSuggestion(
            nearest.Type,
            confidence,
            nearestCount,
            nearest.Shared.OrderByDescending(Weight).Take(5).ToList(),
            $"The confirmed document most like this one is a {nearest.Type} ({nearest.similarity:P0} alike).");
    }

    /// <summary>
    /// The words of a type's name that no other type's name shares.
    /// </summary>
    private static HashSet<string> SoleNameTerms(string type, IReadOnlyDictionary<string, HashSet<string>> namesOf)
    {
        // The set is copied so that removing shared words never alters the name table used by
        // other types.
        var terms = new HashSet<string>(namesOf[type], StringComparer.OrdinalIgnoreCase);
        foreach (var (other, otherTerms) in namesOf)
        {
            if (!string.Equals(other, type, StringComparison.OrdinalIgnoreCase))
                terms.ExceptWith(otherTerms);
        }
        return terms;
    }

    /// <summary>
    /// Whether one of the target's words is another type's multi-word name written without separators.
    /// </summary>
    private static bool HasJoinedCompetingName(
        HashSet<string> terms,
        string selectedType,
        IReadOnlyDictionary<string, HashSet<string>> names)
    {
        var normalized = terms.Select(term => Regex.Replace(term, @"[^\p{L}\p{N}]", ""))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (type, nameWords) in names)
        {
            // Only multi-word names count; a single-word name written alone is ordinary
            // vocabulary, and the selected type's own joined name is allowed.
            if (nameWords.Count > 1 && !type.Equals(selectedType, StringComparison.OrdinalIgnoreCase) &&
                normalized.Contains(Regex.Replace(type, @"[^\p{L}\p{N}]", "")))
                return true;
        }
        return false;
    }

    private static TypeProfile? BuildProfile(
        string type,
        IReadOnlyList<HashSet<string>> typeDocuments,
        IReadOnlyList<VerifiedTypeFeatures> allDocuments,
        HashSet<string> targetTerms,
        HashSet<string> nameTerms,
        IReadOnlyList<HashSet<string>> background,
        TypeProfileTuning tuned)
    {
        // Required support is at least min(2, count) and at least the stability share of the
        // type's documents, rounded up: with 7 documents and a share of 0.6, a term must appear in
        // ceil(4.2) = 5 of them; a type with one document needs it only once.
        var requiredSupport = Math.Max(Math.Min(2, typeDocuments.Count),
            (int)Math.Ceiling(typeDocuments.Count * tuned.StabilityShare));
        var stableTerms = typeDocuments
            .SelectMany(terms => terms)
            .GroupBy(term => term, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() >= requiredSupport)
            .Select(group => group.Key)
            .ToList();
        // The comparator scores each class of documents against its complement. A type's complement is
        // its other named types, where those exist; only without them do the unclassified documents
        // serve as the contrast.
        var otherTypeDocuments = allDocuments
            .Where(document => !string.Equals(document.Type, type, StringComparison.OrdinalIgnoreCase))
            .Select(document => document.Terms)
            .ToList();
        var noOtherTypes = otherTypeDocuments.Count == 0;
        var contrast = !noOtherTypes ? otherTypeDocuments : background;
        // With no other type and no unlabelled documents there is nothing to contrast against, so
        // no profile is built.
        if (contrast.Count == 0) return null;
        // A stable term distinguishes the type only while it is not common across the contrast; a word
        // of the type's own name is a property of which type the label says and always survives.
        var terms = stableTerms
            .Where(term => nameTerms.Contains(term) ||
                           contrast.Count(terms => terms.Contains(term)) / (double)contrast.Count <= tuned.DistinguishingShare)
            .ToList();
        // Matched cues in a stable, case-insensitive order.
        var matchedTerms = terms.Where(targetTerms.Contains).OrderBy(term => term, StringComparer.OrdinalIgnoreCase).ToList();
        // Without any other named type, "no contrast" is not evidence for the type either, so this
        // open-set lane demands twice the matching cues.
        var requiredMatches = noOtherTypes
            ? Math.Max(tuned.MatchingCuesNeeded, TypeProfileTuning.InForce.MatchingCuesNeeded) * 2
            : tuned.MatchingCuesNeeded;
        if (matchedTerms.Count < requiredMatches) return null;
        // The same lane also demands a doubled coverage floor, capped at 0.9.
        var coverageFloor = noOtherTypes
            ? Math.Min(0.9, Math.Max(tuned.CoverageFloor, TypeProfileTuning.InForce.CoverageFloor) * 2)
            : tuned.CoverageFloor;
        // Coverage is measured against at most ten distinguishing terms, so a broad type is not
        // penalised for a long vocabulary: 6 matches of 25 terms gives 6 / 10 = 0.6, and
        // Math.Max(1, ...) keeps an empty term list from dividing by zero.
        var coverage = (double)matchedTerms.Count / Math.Max(1, Math.Min(10, terms.Count));
        if (coverage < coverageFloor) return null;
        // Score adds up to 0.2 for match count on top of coverage: 6 matches and coverage 0.6
        // score 0.6 + 0.12 = 0.72, and ten or more matches add the full 0.2.
        return new TypeProfile(type, typeDocuments.Count, coverage + Math.Min(0.2, matchedTerms.Count * 0.02), coverage, matchedTerms, matchedTerms.Any(nameTerms.Contains));
    }

    private static IReadOnlyList<string> ExtractTerms(IEnumerable<string> values)
        => Terms(values).Take(120).ToList();

    private static IEnumerable<string> Terms(IEnumerable<string> values)
        => values
            .SelectMany(value => TermRegex().Matches(value.ToLowerInvariant()).Select(match => match.Value))
            .Where(term => term.Length is >= 3 and <= 32 && !StopWords.Contains(term))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>The same vocabulary an example's snapshot recorded, from a name value itself.</summary>
    internal static IReadOnlyList<string> TermsOfText(string text) => ExtractTerms([text]);

    public static HashSet<string> TermsOf(string featuresJson, JsonSerializerOptions json) =>
        ReadTerms(featuresJson, json);

    /// <summary>Snapshot terms in their stored (most-likely-first) order.</summary>
    internal static IReadOnlyList<string> OrderedTermsOf(string featuresJson, JsonSerializerOptions json)
    {
        try
        {
            // A snapshot that is JSON null, or that has no terms, yields an empty list rather than
            // null.
            return JsonSerializer.Deserialize<TypeFeatureSnapshot>(featuresJson, json)?.Terms ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>The snapshot's cue vocabulary; null for snapshots that predate the type field.</summary>
    internal static IReadOnlyList<string>? CuesOf(string featuresJson, JsonSerializerOptions json)
    {
        try
        {
            return JsonSerializer.Deserialize<TypeFeatureSnapshot>(featuresJson, json)?.Cues;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The same snapshot with its cues replaced — used when backfilling the type field.</summary>
    internal static string WithCues(string featuresJson, IReadOnlyList<string> cues, JsonSerializerOptions json)
    {
        try
        {
            var snapshot = JsonSerializer.Deserialize<TypeFeatureSnapshot>(featuresJson, json);
            // A null snapshot or unreadable JSON returns the input unchanged, so backfilling never
            // destroys stored features.
            return snapshot is null ? featuresJson : JsonSerializer.Serialize(snapshot with { Cues = cues }, json);
        }
        catch (JsonException)
        {
            return featuresJson;
        }
    }

    /// <summary>
    /// Collapses examples that had the same rendered cues and that rendered the same label
    /// (unlabelled renders having none), each to the freshest verification in the run, checked or not.
    /// </summary>
    /// <remarks>
    /// This is the examples' *composition*, and it has no truth to arrive at: the same words under the
    /// same label make the exact corroboration the independence rule exists to reject, whether or not
    /// either example has been checked, and a person can label two copies differently — neither
    /// proposing the correction nor merely not rejecting it is a decision that two rules may be one.
    /// Grouping is by the snapshot the render *produces*, never by either page's linearised text or by
    /// any symbol: layouts that print alike and words that look alike go through the same function, and
    /// nothing in it can tell one kind from the other.
    /// </remarks>
    internal static IReadOnlyList<DocumentTypeExample> IndependentExamples(
        IReadOnlyList<DocumentTypeExample> examples,
        JsonSerializerOptions json)
    {
        // The freshest example under a key wins, not the first or the last one seen.
        return examples
            .GroupBy(example => FeatureKey(example.FeaturesJson, json), StringComparer.Ordinal)
            .SelectMany(group => group.GroupBy(
                    example => example.VerifiedType?.Trim() ?? "",
                    StringComparer.OrdinalIgnoreCase)
                .Select(labels => labels.OrderByDescending(example => example.VerifiedAt).First()))
            .OrderByDescending(example => example.VerifiedAt)
            .ToArray();
    }

    /// <summary>
    /// The snapshot's word vocabulary as one identity, memoised per snapshot.
    /// </summary>
    /// <remarks>
    /// `ReadTerms` returns a case-insensitive set, so sorting it ordinally gives a stable
    /// vocabulary order instead of set enumeration; every feature snapshot in the system omits
    /// character positions, so no other dimension can separate two renderings that read alike. The
    /// snapshot is immutable under its id and the membership is exact here. The
    /// same snapshot is read again across the discount pass.
    /// </remarks>
    private static string FeatureKey(string featuresJson, JsonSerializerOptions json)
        => FeatureKeys.GetValue(
            featuresJson,
            value => new FeatureIdentity(string.Join(
                "\n",
                ReadTerms(value, json).Order(StringComparer.Ordinal))))
        .Key;

    /// <summary>
    /// The cache is keyed on the string instance, so an equal snapshot read into a new string is
    /// parsed again instead of being served from the cache.
    /// </summary>
    private static HashSet<string> ReadTerms(string featuresJson, JsonSerializerOptions json)
        => TermsCache.GetValue(featuresJson, key => ParseTerms(key, json));

    private static HashSet<string> ParseTerms(string featuresJson, JsonSerializerOptions json)
    {
        try
        {
            var snapshot = JsonSerializer.Deserialize<TypeFeatureSnapshot>(featuresJson, json);
            // Malformed or empty snapshots give an empty set, and callers drop examples without
            // terms.
            return (snapshot?.Terms ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return [];
        }
    }

    [GeneratedRegex(@"[\p{L}\p{N}][\p{L}\p{N}._/-]*")]
    private static partial Regex TermRegex();

    private sealed record TypeProfile(
        string Type,
        int Support,
        double Score,
        double Coverage,
        IReadOnlyList<string> MatchingTerms,
        bool NamedByTarget);

    private sealed record VerifiedTypeFeatures(string Type, HashSet<string> Terms);

    private sealed record TypeFeatureSnapshot(
        IReadOnlyList<int> PageNumbers,
        int PageCount,
        double FirstPageOcrConfidence,
        int FirstPageWordCount,
        IReadOnlyList<TypeBarcodeFeature> FirstPageBarcodes,
        IReadOnlyList<string> Terms,
        // Null for snapshots that predate the feature.
        IReadOnlyList<string>? Cues = null);

    private sealed record TypeBarcodeFeature(string Symbology, string Value);
}

/// <summary>
/// A document's structural markers for type evidence: the printed labels ("label:"), the headings ("heading:"),
/// the title ("title:", the topmost line of the first page) and the shapes of the values printed beside labels
/// ("shape:"). The snapshot above stores them; <see cref="TypeEvidenceLearning"/> pairs them.
/// </summary>
internal static class TypePageCues
{
    private const string ShapePrefix = "shape:";

    /// <summary>A printed value's shape says what is printed, not which marker the page carries, so it is never paired.</summary>
    internal static bool IsPrintedShape(string cue) => cue.StartsWith(ShapePrefix, StringComparison.Ordinal);

    internal static IReadOnlyList<string> Of(IReadOnlyList<PageResult> pages)
    {
        var cues = new List<string>();
        foreach (var page in pages)
        {
            var lines = page.Lines.Where(line => line.Text.Any(char.IsLetter))
                .OrderBy(line => line.Polygon is { Count: > 0 } ? line.Polygon.Min(point => point.Y) : int.MaxValue).ToList();
            if (page == pages[0] && lines.Count > 0) cues.Add("title:" + Normalize(lines[0].Text));
            foreach (var line in lines)
            {
                var text = line.Text.Trim();
                var colon = text.IndexOf(':');
                if (colon > 0 && Words(text[..colon]) is > 0 and <= 4)
                {
                    cues.Add("label:" + Normalize(text[..colon]));
                    var value = text[(colon + 1)..].Trim();
                    if (value.Length > 0) cues.Add(ShapePrefix + SetupFieldKinds.ValueShape(value));
                }
                else if (Words(text) is > 0 and <= 4 && text.Where(char.IsLetter).All(char.IsUpper))
                {
                    cues.Add("heading:" + Normalize(text));
                }
            }
        }
        return cues.Distinct(StringComparer.Ordinal).ToArray();
    }

    private static int Words(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    private static string Normalize(string text) =>
        string.Join(' ', new string([.. text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ')])
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
