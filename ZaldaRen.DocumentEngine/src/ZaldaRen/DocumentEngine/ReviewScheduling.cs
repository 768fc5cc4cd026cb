namespace ZaldaRen.DocumentEngine;

/// <summary>
/// How the AI reviewer takes its turns on the machine that hosts it. On a workstation it runs its
/// own background loop, one pass at a time across jobs, one document at a time on a local reader,
/// and each document simply runs; a host that shares the reviewer with other work sets its own.
/// </summary>
internal sealed record ReviewScheduling
{
    internal static ReviewScheduling Workstation { get; } = new();

    /// <summary>Whether the coordinator runs its own loop, woken by nudges.</summary>
    internal bool BackgroundLoop { get; init; } = true;

    /// <summary>Whether each job has its own pass gate rather than one gate for every pass.</summary>
    internal bool OnePassPerJob { get; init; }

    /// <summary>Whether a pass reads just its job each turn rather than the whole job list.</summary>
    internal bool PassReadsItsJobAlone { get; init; }

    /// <summary>Whether a document held late is released only once its question was answered since.</summary>
    internal bool LateReleaseNeedsAnAnswerSince { get; init; }

    /// <summary>Whether reading a job's own names waits its turn behind the pass's writes.</summary>
    internal bool TeachingReadTakesTurnsWithWrites { get; init; }

    /// <summary>How many documents a pass reviews at once when the reasoner answers over a connection.</summary>
    internal Func<int> LocalWidth { get; init; } = () => 1;

    /// <summary>Runs one document's review turn.</summary>
    internal Func<ReviewTurn, Func<Task>, CancellationToken, Task> AroundDocument { get; init; } =
        (_, work, _) => work();
}

/// <summary>One document's turn with the reviewer.</summary>
internal sealed record ReviewTurn(string JobId, string BatchId, string DocumentId);
