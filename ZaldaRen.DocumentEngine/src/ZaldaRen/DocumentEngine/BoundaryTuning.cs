namespace ZaldaRen.DocumentEngine;

/// <summary>The in-force tuning of the deterministic lexical boundary analyzer: the
/// similarity thresholds and margins it decides with, carried as a value.
/// <see cref="InForce"/> is the immutable fallback for tests and standalone callers.</summary>
public sealed record BoundaryTuning(
    double RecurringStartSimilarity,
    double RecurringStartMargin,
    double RecurringContinuationSimilarity,
    double RecurringContinuationMargin,
    double LearnedProfileSimilarity)
{
    /// <summary>The built-in tuning values, used by callers that are not given their own.</summary>
    public static readonly BoundaryTuning InForce = new(
        RecurringStartSimilarity: 0.27,
        RecurringStartMargin: 0.12,
        RecurringContinuationSimilarity: 0.45,
        RecurringContinuationMargin: 0.15,
        LearnedProfileSimilarity: 0.5);

    /// <summary>The accepted runtime improvement carried with this tuning.</summary>
    internal BoundaryImprovementReceipt RuntimeImprovement { get; init; }

    /// <summary>The accepted case-route modifier carried with this tuning.</summary>
    internal CaseRoute CaseRoute { get; init; }

    /// <summary>The runtime lessons in effect, carried like every other input.</summary>
    internal IReadOnlyList<BoundaryRuntimeLesson> RuntimeLessons { get; init; }

    /// <summary>Source-scoped separation policies: source identity → resolved delimiter
    /// kind.</summary>
    internal IReadOnlyDictionary<string, string> SourceSeparationPolicies { get; init; }

    /// <summary>A one-line form for logs: the thresholds and margins in force.</summary>
    public string Describe() =>
        $"recurring start >= {RecurringStartSimilarity:0.00} with {RecurringStartMargin:0.00} margin; " +
        $"recurring continuation >= {RecurringContinuationSimilarity:0.00} with {RecurringContinuationMargin:0.00} margin; " +
        $"corrected profile >= {LearnedProfileSimilarity:0.00}";
}
