/*
 * Records that report setup design progress: overall question counts, timing and failure details,
 * with one entry per document type giving its state, counts, current question, fields and table
 * column count.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record SetupDesignSnapshot
{
    public IReadOnlyList<SetupTypeDesign> Types { get; init; } = [];

    public int QuestionsAnswered { get; init; }

    public int QuestionsAsking { get; init; }

    public int QuestionsPlanned { get; init; }

    public long AnsweredMilliseconds { get; init; }
    public int Width { get; init; }
    /// <summary>
    /// Elapsed time, time since the last answer, failure count and the last failure text are plain
    /// values; LastFailure stays empty until something sets it.
    /// </summary>
    public long ElapsedMilliseconds { get; init; }
    public long SinceLastAnswerMilliseconds { get; init; }
    public int Failures { get; init; }
    public string LastFailure { get; init; } = "";
}

public sealed record SetupTypeDesign
{
    public string Name { get; init; } = "";
    /// <summary>
    /// A type starts in the waiting state with no question, no fields and zero counts.
    /// </summary>
    public string State { get; init; } = "waiting";
    public int Answered { get; init; }
    public int Asking { get; init; }
    public int Planned { get; init; }
    public string Question { get; init; } = "";
    public IReadOnlyList<string> Fields { get; init; } = [];
    public int TableColumns { get; init; }
}
