using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One labelled document for the champion-vs-candidate experiment.
/// </summary>
internal sealed record BoundaryEvidenceDocument(
    string Id,
    IReadOnlyList<int> Pages,
    IReadOnlyList<int> Gaps);

internal sealed record BoundaryDocumentPlan(
    IReadOnlyList<BoundaryEvidenceDocument> Training,
    IReadOnlyList<BoundaryEvidenceDocument> Search,
    IReadOnlyList<BoundaryEvidenceDocument> Final,
    int IncompleteDocuments);

/// <summary>
/// The closed loop between candidate proposal and <see cref="BoundaryConfigurationReplay"/>.
/// Search documents choose; final documents are reserved and replayed once. It cannot promote an unreplayed policy.
/// </summary>
internal static class BoundaryDocumentExperiment
{
    internal const int LessonAnswersNeeded = 4;
    internal const int WrongCostsRight = 4;

    internal static IReadOnlyList<BoundaryReplayConfiguration> Proposals(
        BoundaryReplayConfiguration champion,
        BoundaryExperimentSource source,
        CancellationToken token,
        BoundaryRefusals refusals = null)
        => ProposalsCore(champion, source, token, refusals).Candidates;

    /// <summary>Also reports whether an operator refusal dropped a candidate, so a refused proposal is not mistaken for having no candidates.</summary>
    private static (IReadOnlyList<BoundaryReplayConfiguration> Candidates, bool Refused) ProposalsCore(
        BoundaryReplayConfiguration champion,
        BoundaryExperimentSource source,
        CancellationToken token,
        BoundaryRefusals refusals)
    {
        // Without a plan there are no confirmed documents to split into search and final sets, so
        // no proposals are made at all.
        if (BoundaryDocumentPlanner.Create(source) is null)
        {
            return ([], false);
        }

        var planning = BoundaryDocumentPlanner.ProposalSource(source);
        var refused = false;
        var profiles = BoundaryProfileCandidates.Generate(
            champion,
            [planning],
            token,
            candidate => refusals?.Refuses(champion, candidate) == true && (refused = true));
        var barcodes = BoundaryBarcodeCandidates.Generate(champion, planning, token,
            candidate => refusals?.Refuses(champion, candidate) == true && (refused = true));

        // Profile and barcode candidates are interleaved one of each per index, so neither family
        // crowds out the other, and at most six are measured; a shorter list simply stops
        // contributing once exhausted.
        return (Enumerable.Range(0, Math.Max(profiles.Count, barcodes.Count))
            .SelectMany(index => profiles.Skip(index).Take(1).Concat(barcodes.Skip(index).Take(1)))
            .Take(6).ToArray(), refused);
    }

    internal static async Task<BoundaryDocumentExperimentResult> RunAsync(
        BoundaryReplayConfiguration champion,
        BoundaryExperimentSource source,
        Func<BoundaryReplayConfiguration, IReadOnlyList<BoundaryEvidenceDocument>, CancellationToken, Task<bool>> reserve,
        CancellationToken token = default,
        bool useCascade = true,
        BoundaryRefusals refusals = null)
    {
        token.ThrowIfCancellationRequested();
        // Snapshot every page the proposer and the scorer will read — a live, still-filling stream mutates under them.
        // The champion is rebuilt too: a candidate preserves the champion's every field by `with`, so an un-frozen
        // champion would carry a live list into every candidate.
        source = source with
        {
            PageFingerprints = Array.AsReadOnly(source.PageFingerprints.ToArray()),
            Stream = source.Stream with
            {
                Pages = Array.AsReadOnly(source.Stream.Pages.ToArray()),
                ImageEvidence = source.Stream.ImageEvidence?.Freeze(),
                SourceStarts = source.Stream.SourceStarts.ToHashSet(),
                ConfirmedStarts = source.Stream.ConfirmedStarts.ToDictionary(pair => pair.Key, pair => pair.Value)
            }
        };
        // A live session's profile is a `List`, mutable: the experiment must own its own frozen copy or every
        // candidate shares the one mutable list with it.
        champion = champion with
        {
            Openings = Array.AsReadOnly(champion.Openings
                .Select(profile => profile with { OpeningTerms = Array.AsReadOnly(profile.OpeningTerms.ToArray()) })
                .ToArray()),
            Continuations = Array.AsReadOnly(champion.Continuations
                .Select(profile => profile with
                {
                    ContinuationTerms = Array.AsReadOnly(profile.ContinuationTerms.ToArray()),
                    Pair = profile.Pair is null ? null :
                        new BoundaryContinuationPair(
                            Array.AsReadOnly(profile.Pair.PageTerms.ToArray()),
                            Array.AsReadOnly(profile.Pair.PrecededByTerms.ToArray())),
                    SharedIdentifier = profile.SharedIdentifier is null ? null :
                        new BoundaryContinuationPair(
                            Array.AsReadOnly(profile.SharedIdentifier.PageTerms.ToArray()),
                            Array.AsReadOnly(profile.SharedIdentifier.PrecededByTerms.ToArray()))
                })
                .ToArray())
        };
        // The plan is built from the frozen source, so proposals and scoring see the same
        // documents.
        var plan = BoundaryDocumentPlanner.Create(source);
        if (plan is null)
        {
            return new("insufficient-confirmed-documents", null, [],
                null, null, null);
        }

        var (candidates, refused) = ProposalsCore(champion, source, token, refusals);
        if (candidates.Count == 0)
        {
            return new(refused ? "operator-refused" : "no-candidates", null, [], null, null, plan);
        }

        // The stacked view is built once, and only for candidates that measure against it.
        var stacked = new Lazy<BoundaryReplayStream>(() => BoundaryStackView.Of(source.Stream));
        BoundaryReplayStream StreamOf(BoundaryReplayConfiguration candidate)
            => BoundaryStackView.Measures(candidate) ? stacked.Value : source.Stream;
        // Scope to the documents' gaps: only the confirmed starts on those gaps are kept, and the champion is the
        // baseline the candidate is compared with.
        BoundaryConfigurationMeasurement Measure(BoundaryReplayConfiguration candidate, IReadOnlyList<BoundaryEvidenceDocument> documents)
        {
            var gaps = documents.SelectMany(document => document.Gaps).ToHashSet();
            // Candidates that measure the stacked view are scored on it, the rest on the
            // snapshotted stream, so each is compared against the champion on the same stream it
            // would run on.
            var stream = StreamOf(candidate);
            var scoped = stream with
            {
                ConfirmedStarts = stream.ConfirmedStarts.Where(pair => gaps.Contains(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value)
            };
            return BoundaryConfigurationReplay.MeasureScoped(champion, candidate, [scoped],
                new Dictionary<string, IReadOnlySet<int>> { [scoped.Id] = gaps }, token, useCascade);
        }
        var search = new List<BoundaryCandidateMeasurement>();
        BoundaryCandidateMeasurement winner = null;
        // Search chooses over training and search documents together; the final documents stay out
        // until validation.
        var documents = plan.Training.Concat(plan.Search).ToArray();
        // A tie on right answers goes to the candidate that changes the fewest starts; on equal reach the earlier
        // candidate stays. Reach is computed once per candidate.
        var reach = new Dictionary<BoundaryReplayConfiguration, int>(ReferenceEqualityComparer.Instance);
        // Reach is computed lazily and cached by reference, since it replays the whole stream and
        // is only needed when right answers tie.
        int Reach(BoundaryReplayConfiguration candidate)
            => reach.TryGetValue(candidate, out var known) ? known : reach[candidate] =
                ReachOf(champion, candidate, StreamOf(candidate), useCascade, token);

        foreach (var candidate in candidates)
        {
            token.ThrowIfCancellationRequested();
            var result = Measure(candidate, documents);
            search.Add(new(candidate, result));
            // A candidate must pass before it can win; among passing ones more right answers wins,
            // and a tie goes to the smaller reach, so the earlier candidate keeps the lead when
            // reach is equal.
            if (Passes(result, documents) && (winner is null
                || result.AfterRight > winner.Measurement.AfterRight
                || result.AfterRight == winner.Measurement.AfterRight
                    && Reach(candidate) < Reach(winner.Candidate)))
            {
                winner = search[^1];
            }
        }

        if (winner is null)
        {
            return new("search-held", null, search.AsReadOnly(), null, null, plan);
        }

        // The final documents are replayed only if the reservation succeeds; a refused reservation
        // ends the run without measuring them, so they are never looked at twice for one winner.
        if (!await reserve(winner.Candidate, plan.Final, token))
        {
            return new("validation-already-reserved", winner.Candidate, search.AsReadOnly(), null, null, plan);
        }

        token.ThrowIfCancellationRequested();
        // Validation uses only the final documents, which took no part in choosing the winner.
        var validation = Measure(winner.Candidate, plan.Final);
        if (!Passes(validation, plan.Final))
        {
            return new("validation-held", winner.Candidate, search.AsReadOnly(), validation, null, plan);
        }
        // A winner that holds on the final documents is still replayed on the whole stream, so
        // damage outside the confirmed documents can hold it back as "collateral-held".
        var whole = useCascade
            ? BoundaryConfigurationReplay.MeasureCascade(champion, winner.Candidate, [StreamOf(winner.Candidate)], token)
            : BoundaryConfigurationReplay.Measure(champion, winner.Candidate, [StreamOf(winner.Candidate)], token);
        return new(SafeOnEveryAnswer(whole) ? "validated" : "collateral-held",
            winner.Candidate, search.AsReadOnly(), validation, whole, plan);
    }

    /// <summary>
    /// A candidate must raise right answers overall, and the gaps it newly fixes must be at least
    /// WrongCostsRight times its regressions: with 4, three regressions need twelve fixed gaps;
    /// zero regressions need only one more right answer.
    /// </summary>
    internal static bool PaysForEveryWrongAnswer(BoundaryConfigurationMeasurement result)
        => result.AfterRight > result.BeforeRight
            && result.Answers.Count(answer => answer.BeforeStart != answer.ExpectedStart && answer.AfterStart == answer.ExpectedStart)
                >= WrongCostsRight * result.Regressions;

    /// <summary>Safe on the whole stream: no context-only gap, no unmeasured semantic answer, a tradeoff that pays, and enough changed answers.</summary>
    internal static bool SafeOnEveryAnswer(BoundaryConfigurationMeasurement whole)
        => whole.ContextOnlyGaps == 0 && whole.UnmeasuredSemanticAnswers == 0
            && PaysForEveryWrongAnswer(whole) && whole.ChangedAnswers >= LessonAnswersNeeded;

    /// <summary>Number of gaps where the candidate's start differs from the champion's.</summary>
    private static int ReachOf(
        BoundaryReplayConfiguration champion,
        BoundaryReplayConfiguration candidate,
        BoundaryReplayStream stream,
        bool useCascade,
        CancellationToken token)
        => BoundaryConfigurationReplay.CompareStarts(champion, candidate, stream, useCascade, token)
            .Count(gap => gap.BeforeStart != gap.AfterStart);

    /// <summary>
    /// Applied both to the search documents and to the reserved final documents; an empty document
    /// list never passes.
    /// </summary>
    private static bool Passes(
        BoundaryConfigurationMeasurement result,
        IReadOnlyList<BoundaryEvidenceDocument> documents)
    {
        // Every gap of every document must appear exactly once among the answers, and both a true
        // start and a non-start must be present, so a candidate cannot pass on a set that only
        // tests one direction.
        var gaps = documents.SelectMany(document => document.Gaps).ToHashSet();
        return documents.Count >= 1 && result.UnconfirmedGaps == 0 && result.UnmeasuredSemanticAnswers == 0
            && result.Answers.Count == gaps.Count && gaps.SetEquals(result.Answers.Select(answer => answer.PageNumber))
            && result.Answers.Any(answer => answer.ExpectedStart)
            && result.Answers.Any(answer => !answer.ExpectedStart)
            && PaysForEveryWrongAnswer(result);
    }
}
