/*
 * Turns operator-confirmed page boundaries from training streams into at most six alternative
 * replay configurations derived from a champion configuration. Generate first validates every
 * stream and collects header-term observations. It then proposes new or stronger opening profiles
 * from repeated boundary term groups, opening-only variants with optional copy-key labels,
 * relabelled copy keys for existing opening-only profiles, and continuation profiles learned from
 * lessons. One emitted-id set shared by all these passes keeps proposal names unique, and the
 * optional exclude predicate drops candidates the caller rejects.
 */
namespace ZaldaRen.DocumentEngine;

using System.Security.Cryptography;
using System.Text;

/// <summary>Proposes fingerprint-bound reusable openings and every contradicted copied page.</summary>
internal static class BoundaryProfileCandidates {
    /// <summary>
    /// Returns nothing when the champion's separation mode is set to anything other than automatic;
    /// otherwise candidates are ranked by support descending, then id ordinally, and the first six
    /// are kept.
    /// </summary>
    internal static IReadOnlyList<BoundaryReplayConfiguration> Generate(
        BoundaryReplayConfiguration champion, IReadOnlyList<BoundaryExperimentSource> training,
        CancellationToken token = default, Func<BoundaryReplayConfiguration, bool>? exclude = null) {
        token.ThrowIfCancellationRequested();
        if (!string.IsNullOrEmpty(champion.SeparationMode) && !champion.SeparationMode.Equals("automatic", StringComparison.OrdinalIgnoreCase)) return [];
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        // Case-insensitive, so one fingerprint written in different hex casing still counts as a
        // duplicate across every source.
        var originals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Holds confirmed pages that are not source starts; copiedObservations holds confirmed
        // positive source starts, used only when proposing opening-only profiles.
        var observations = new List<(bool boundary, HashSet<string> terms)>();
        var copiedObservations = new List<(bool boundary, HashSet<string> terms)>();
        var observed = new List<BoundaryGapAnswer>();
        var confirmed = new List<(bool boundary, string text)>();
        var streams = new List<BoundaryReplayStream>();
        foreach (var source in training) {
            token.ThrowIfCancellationRequested();
            var stream = source.Stream;
            if (source.KnownMissingContextPages != 0)
                throw new InvalidDataException("Boundary proposals require complete original acquisition context.");
            var numbers = stream.Pages.Select(page => page.Number).ToArray();
            // Each stream needs a unique non-blank id and at least two strictly ascending positive
            // page numbers. It needs one 64-hex fingerprint per page, unique across all sources,
            // confirmed starts only after the first page, and source starts only on its own pages.
            if (string.IsNullOrWhiteSpace(stream.Id) || !seenIds.Add(stream.Id) || numbers.Length < 2
                || numbers.Any(number => number <= 0) || !numbers.SequenceEqual(numbers.Order())
                || numbers.Distinct().Count() != numbers.Length || source.PageFingerprints.Count != numbers.Length
                || source.PageFingerprints.Any(hash => hash.Length != 64 || !hash.All(Uri.IsHexDigit) || !originals.Add(hash))
                || stream.ConfirmedStarts.Keys.Any(number => !numbers.Skip(1).Contains(number))
                || stream.SourceStarts.Any(number => !numbers.Contains(number)))
                throw new InvalidDataException("Boundary proposals require independent ordered original pages and scoped operator truth.");
            streams.Add(stream);
            for (var index = 1; index < stream.Pages.Count; index++) {
                var page = stream.Pages[index];
                // Pages without an operator answer are ignored; confirmed keeps every answer,
                // whatever its term count, for ClosedSetFits.
                if (!stream.ConfirmedStarts.TryGetValue(page.Number, out var boundary)) continue;
                confirmed.Add((boundary, page.Text));
                var terms = DocumentBoundaryDetector.HeaderTermsForLearning(page.Text).ToHashSet(StringComparer.Ordinal);
                // A page that opens a source file is kept apart, and only its positive answers
                // with at least 12 header terms are recorded.
                if (stream.SourceStarts.Contains(page.Number)) {
                    if (boundary && terms.Count >= 12) copiedObservations.Add((true, terms));
                } else if (terms.Count >= 12) {
                    // Only these pages feed continuation lessons, carrying the preceding page's
                    // header signature and whether it shares a labelled identifier with that page.
                    observations.Add((boundary, terms));
                    observed.Add(new(stream.Id, page.Number, boundary, terms,
                        DocumentBoundaryDetector.HeaderSignatureBefore(stream.Pages, index),
                        BoundaryCascade.SharesLabelledIdentifier(page, DocumentBoundaryDetector.PageBefore(stream.Pages, index))));
                }
            }
        }
        var candidates = new List<(string id, int support, BoundaryReplayConfiguration candidate)>();
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, support, candidate) in repeatedGroups(observations))
            candidates.Add((id, support, candidate));
        // Opening-only variants are proposed only while no champion opening already starts only on
        // openings.
        if (!champion.Openings.Any(profile => profile.StartsOnlyOnOpenings)) {
            // Regrouping with copied source starts added can find further groups; ids the first
            // pass emitted are skipped through the shared set.
            BoundaryReplayConfiguration[] copied = copiedObservations.Count != 0
                ? [.. repeatedGroups([.. observations, .. copiedObservations]).Select(item => item.candidate)]
                : [];
            var configurations = candidates.Where(item => item.id.StartsWith("opening-", StringComparison.Ordinal))
                .Select(item => item.candidate).Concat(copied).Prepend(champion).ToArray();
            foreach (var configuration in configurations) {
                token.ThrowIfCancellationRequested();
                // For the champion, its best-supported opening is tried, ties broken by id; for a
                // proposal, it is the first profile the champion lacks, which is the one
                // repeatedGroups appended.
                var opening = configuration == champion
                    ? champion.Openings.OrderByDescending(profile => profile.SupportCount)
                        .ThenBy(profile => profile.Id, StringComparer.Ordinal).FirstOrDefault()
                    : configuration.Openings.FirstOrDefault(profile => !champion.Openings.Contains(profile));
                if (opening is null) continue;
                var candidate = configuration with { Openings = [.. configuration.Openings.Select(
                    profile => profile == opening ? profile with { StartsOnlyOnOpenings = true } : profile)] };
                var copiedAnswers = CopyAnswers(streams, opening, candidate.Tuning);
                var copyLabel = OpeningCopyKey.Learn(copiedAnswers);
                // Counts non-start answers whose copy key is non-null and equals the preceding
                // opening page's key; ClosedSetFits deducts this count from the failures of the
                // copy-key variant.
                var keptAnswers = copyLabel is null ? 0 : copiedAnswers.Count(answer => !answer.Start
                    && OpeningCopyKey.Key(answer.Text, copyLabel) is { } key
                    && key == OpeningCopyKey.Key(answer.PreviousOpeningText, copyLabel));
                foreach (var alternative in new[] { (Name: "only-" + opening.Id, Candidate: (BoundaryReplayConfiguration?)candidate,
                        KeptCopies: 0), (Name: "only-copies-" + opening.Id,
                    Candidate: copyLabel is null ? null : candidate with { Openings = [.. candidate.Openings.Select(
                            profile => profile.Id != opening.Id ? profile : profile with
                            { CopyKeyLabel = copyLabel })] },
                    KeptCopies: keptAnswers) }) {
                    // Each variant must fit the whole set of confirmed answers, and its support is
                    // that set's size.
                    if (alternative.Candidate is null || !ClosedSetFits(confirmed, alternative.Candidate, alternative.KeptCopies)
                        || !emitted.Add(alternative.Name)) continue;
                    BoundaryProfileChange.From(champion, alternative.Candidate);
                    if (exclude?.Invoke(alternative.Candidate) ?? false) continue;
                    candidates.Add((alternative.Name, confirmed.Count, alternative.Candidate));
                }
            }
        }
        foreach (var distribution in champion.Openings.Where(profile => profile.StartsOnlyOnOpenings)) {
            token.ThrowIfCancellationRequested();
            var copiedAnswers = CopyAnswers(streams, distribution, champion.Tuning);
            var label = OpeningCopyKey.Learn(copiedAnswers);
            // An existing opening-only profile is proposed again only when a label is learned and
            // it differs from the current one.
            if (label is null || label == distribution.CopyKeyLabel) continue;
            var candidate = champion with { Openings = [.. champion.Openings.Select(
                profile => profile != distribution ? profile : profile with { CopyKeyLabel = label })] };
            var candidateName = "copies-" + distribution.Id;
            if (!emitted.Add(candidateName)) continue;
            BoundaryProfileChange.From(champion, candidate);
            if (exclude?.Invoke(candidate) ?? false) continue;
            candidates.Add((candidateName, confirmed.Count, candidate));
        }
        foreach (var lesson in BoundaryContinuationLessons.Find(observed, true)) {
            token.ThrowIfCancellationRequested();
            var id = "continuation-" + lesson.Fingerprint();
            // A lesson with a preceding signature is dropped when the champion already has an
            // unpreceded continuation over the same page terms.
            if (!emitted.Add(id) || (lesson.Before is not null && champion.Continuations.Any(
                    profile => profile.Preceding() is null && profile.PageTerms().ToHashSet(StringComparer.Ordinal).SetEquals(lesson.Terms)))) continue;
            var taught = lesson.ToProfile(id);
            var continuation = champion.Continuations.FirstOrDefault(
                profile => profile.ShapeKey() == taught.ShapeKey());
            // A champion continuation of the same shape is replaced only when the lesson has
            // strictly more support, and the replacement keeps that continuation's id.
            if (continuation is not null && continuation.SupportCount >= lesson.Support) continue;
            if (champion.Continuations.Any(profile => profile.Id == id && profile != continuation)) continue;
            var candidate = champion with { Continuations = [.. champion.Continuations
                    .Where(profile => profile != continuation), taught with { Id = continuation?.Id ?? id }] };
            BoundaryProfileChange.From(champion, candidate);
            if (exclude?.Invoke(candidate) ?? false) continue;
            candidates.Add((id, lesson.Support, candidate));
        }
        return [.. candidates.OrderByDescending(item => item.support)
            .ThenBy(item => item.id, StringComparer.Ordinal).Take(6).Select(item => item.candidate)];

        IEnumerable<(string id, int support, BoundaryReplayConfiguration candidate)> repeatedGroups(
            IReadOnlyList<(bool boundary, HashSet<string> terms)> seen) {
            foreach (var seed in seen.Where(item => item.boundary)) {
                token.ThrowIfCancellationRequested();
                // Groups are Jaccard neighbourhoods of each positive seed at overlap 0.5 or more,
                // the seed included; overlapping groups with the same stable terms collapse to one
                // proposal through the hash id.
                var group = seen.Where(item => item.boundary && TermOverlap(seed.terms, item.terms) >= 0.5).ToArray();
                if (group.Length < 3) continue;
                // A term is stable when it appears in at least 60 percent of the group: 3 members
                // need 2, 5 need 3.
                var minimum = (int)Math.Ceiling(group.Length * 0.6);
                var terms = group.SelectMany(item => item.terms).GroupBy(term => term, StringComparer.Ordinal)
                    .Where(grouping => grouping.Count() >= minimum).Select(grouping => grouping.Key)
                    .Order(StringComparer.Ordinal).ToArray();
                if (terms.Length < 12) continue;
                var stable = terms.ToHashSet(StringComparer.Ordinal);
                // Rejects the group when non-boundary pages overlapping the stable terms at 0.42
                // or more reach a quarter of its size. With 5 members, 2 such pages (8 ≥ 5) reject
                // it, while 1 (4 < 5) does not. Negatives always come from the outer observations
                // list.
                if (observations.Count(item => !item.boundary && TermOverlap(stable, item.terms) >= 0.42) * 4 >= group.Length) continue;
                // The id is the first 16 lowercase hex digits of the SHA-256 of the sorted stable
                // terms joined by newlines, so equal term sets give equal ids.
                var id = "opening-" + Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", terms))))[..16].ToLowerInvariant();
                if (!emitted.Add(id)) continue;
                var known = champion.Openings.FirstOrDefault(
                    profile => profile.OpeningTerms.ToHashSet(StringComparer.Ordinal).SetEquals(stable));
                // An existing opening with the same terms is replaced only when the group has more
                // support and the opening is not opening-only; the new profile keeps that
                // opening's id.
                if (known is not null && (known.SupportCount >= group.Length || known.StartsOnlyOnOpenings)) continue;
                if (champion.Openings.Any(profile => profile.Id == id && profile != known)) continue;
                var candidate = champion with { Openings = [.. champion.Openings.Where(profile => profile != known),
                    new BoundaryOpeningProfile(known?.Id ?? id, Array.AsReadOnly(terms), group.Length, false)] };
                BoundaryProfileChange.From(champion, candidate);
                if (exclude?.Invoke(candidate) ?? false) continue;
                yield return (id, group.Length, candidate);
            }
        }
    }

    /// <summary>
    /// Pairs each confirmed page matching the opening with the text of the previous matching page
    /// in the same source segment, giving the answers OpeningCopyKey learns from.
    /// </summary>
    static List<OpeningCopyKey.Answer> CopyAnswers(IReadOnlyList<BoundaryReplayStream> streams,
        BoundaryOpeningProfile opening, BoundaryTuning tuning) {
        var answers = new List<OpeningCopyKey.Answer>();
        foreach (var stream in streams) {
            string? previousOpening = null;
            for (var index = 0; index < stream.Pages.Count; index++) {
                var page = stream.Pages[index];
                // A source start after the first page resets the chain, so pages are never paired
                // across source files.
                if (index > 0 && stream.SourceStarts.Contains(page.Number)) previousOpening = null;
                if (DocumentBoundaryDetector.MatchesOpening(page.Text, [opening], tuning)) {
                    if (previousOpening is not null && stream.ConfirmedStarts.TryGetValue(page.Number, out var start))
                        answers.Add(new(page.Text, previousOpening, start));
                    previousOpening = page.Text;
                }
            }
        }
        return answers;
    }

    /// <summary>Checks the complete observed set after proposing one boundary-only opening body.</summary>
    static bool ClosedSetFits(IReadOnlyList<(bool boundary, string text)> answers, BoundaryReplayConfiguration candidate, int keptCopies = 0) {
        // Requires at least three positive answers and one negative answer. Failures are answers
        // whose boundary flag disagrees with the candidate's opening match, less keptCopies.
        if (answers.Count(answer => answer.boundary) < 3 || !answers.Any(answer => !answer.boundary)) return false;
        var couplingFailures = answers.Count(answer => answer.boundary
            != DocumentBoundaryDetector.MatchesOpening(answer.text, candidate.Openings, candidate.Tuning))
            - keptCopies;
        // Passes when failures are under one fifth of all answers: with 20 answers, 3 failures
        // give 12 < 17 and pass, while 4 give 16 < 16 and fail.
        return couplingFailures * 4 < answers.Count - couplingFailures;
    }

    /// <summary>
    /// Jaccard similarity, shared terms over the union; two empty sets give 0/0, which is NaN and
    /// fails every threshold comparison made here.
    /// </summary>
    internal static double TermOverlap(HashSet<string> left, HashSet<string> right) {
        var shared = left.Count(right.Contains);
        return (double)shared / (left.Count + right.Count - shared);
    }
}
