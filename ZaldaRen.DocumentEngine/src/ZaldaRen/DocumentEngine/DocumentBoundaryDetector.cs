/*
 * Records, for each page of a boundary replay, whether it was expected to start a document and
 * whether it started one before and after a configuration was applied, then counts agreements,
 * changes, regressions, false splits and missed starts from those flags. When any opening profile
 * of a candidate starts only on openings, BoundaryStackView rewrites a replay stream as a stack of
 * synthetic sources, renumbering pages and dropping source starts that are already confirmed.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record BoundaryConfigurationAnswer(
    string StreamId,
    int PageNumber,
    bool ExpectedStart,
    bool BeforeStart,
    bool AfterStart,
    int StreamPageIndex);

internal sealed record BoundaryConfigurationMeasurement(
    IReadOnlyList<BoundaryConfigurationAnswer> Answers,
    int UnconfirmedGaps,
    int ContextOnlyGaps = 0,
    int UnmeasuredSemanticGaps = 0,
    string Route = "deterministic-grouping")
{
    public int RemovedBlankContextPages { get; init; }
    public int UnmeasuredSemanticAnswers { get; init; }
    public int ChangedAnswers => Answers.Count(answer => answer.BeforeStart != answer.AfterStart);
    public int BeforeRight => Answers.Count(answer => answer.BeforeStart == answer.ExpectedStart);
    public int AfterRight => Answers.Count(answer => answer.AfterStart == answer.ExpectedStart);
    /// <summary>
    /// Counts pages that were right before and wrong after: expected true, before true, after false
    /// counts as one.
    /// </summary>
    public int Regressions => Answers.Count(answer =>
        answer.BeforeStart == answer.ExpectedStart && answer.AfterStart != answer.ExpectedStart);
    public int FalseSplits => Answers.Count(answer => !answer.ExpectedStart && answer.AfterStart);
    public int MissedStarts => Answers.Count(answer => answer.ExpectedStart && !answer.AfterStart);
}

internal static class BoundaryStackView
{
    internal static bool Measures(BoundaryReplayConfiguration candidate) =>
        candidate.Openings.Any(profile => profile.StartsOnlyOnOpenings);

    internal static BoundaryReplayStream For(
        BoundaryReplayConfiguration candidate,
        BoundaryReplayStream stream)
    {
        return Measures(candidate) ? Of(stream) : stream;
    }

    internal static BoundaryReplayStream Of(BoundaryReplayStream stream)
    {
        // Source starts that are also confirmed starts are removed: they open no new stack and
        // leave SourceStarts.
        var removedStarts = stream.SourceStarts
            .Where(stream.ConfirmedStarts.ContainsKey)
            .ToHashSet();
        var pages = new PageResult[stream.Pages.Count];
        var sources = 0;
        var page = 0;
        for (var index = 0; index < pages.Length; index++)
        {
            var item = stream.Pages[index];
            var removed = removedStarts.Contains(item.Number);
            // The first page never opens a stack, so sources stays 0 and it lands in "stack-0".
            // Later pages open one on a kept source start or when StartsSourceFile sees a file
            // change from the previous page.
            if (index > 0 && !removed && (
                stream.SourceStarts.Contains(item.Number) ||
                DocumentBoundaryDetector.StartsSourceFile(stream.Pages[index - 1], item)))
            {
                sources++;
                page = 0;
            }
            // The pre-increment restarts numbering at 1 per stack: with a start at index 2, pages
            // become stack-0/1, stack-0/2, stack-1/1.
            pages[index] = item with
            {
                SourcePath = $"stack-{sources}",
                SourcePageNumber = ++page,
                SourceOccurrenceId = null,
                SourceSeparation = null,
                BoundaryReasons = removed
                    ? [.. (item.BoundaryReasons ?? [])
                        .Where(reason => reason != "New acquisition")]
                    : item.BoundaryReasons
            };
        }
        return stream with
        {
            Pages = Array.AsReadOnly(pages),
            SourceStarts = stream.SourceStarts.Except(removedStarts).ToHashSet()
        };
    }
}
