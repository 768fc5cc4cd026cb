namespace ZaldaRen.DocumentEngine;

/// <summary>A learner held after repeated identical failures, with its label, the failure kind and the count.</summary>
public sealed record HeldLearner(string Learner, string Target, string Reason, int Failures);

/// <summary>
/// Counts learner failures by learner, target and kind. A learner and target are held once the
/// same kind of failure reaches <see cref="Limit"/>.
/// </summary>
internal sealed class LearnerFailureLedger
{
    internal const int Limit = 2;
    private readonly object _gate = new();
    private readonly Dictionary<string, int> _counts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HeldLearner> _held = new(StringComparer.Ordinal);
    private int _failures;

    /// <summary>
    /// The unit-separator control character keeps learner and target apart, so "ab"+"c" and
    /// "a"+"bc" are separate scopes.
    /// </summary>
    private static string Scope(string learner, string target) => learner + "\u001F" + target;

    internal bool IsHeld(string learner, string target)
    {
        lock (_gate) return _held.ContainsKey(Scope(learner, target));
    }

    internal bool Record(string learner, string target, string label, string kind)
    {
        lock (_gate)
        {
            // The total saturates at int.MaxValue instead of wrapping negative.
            _failures = _failures == int.MaxValue ? int.MaxValue : _failures + 1;
            // Counts are per learner, target and kind, so two different kinds of failure each
            // start at one and do not add up toward the limit.
            var count = _counts[Scope(learner, target) + "\u001F" + kind] = _counts.GetValueOrDefault(Scope(learner, target) + "\u001F" + kind) + 1;
            // With a limit of 2, the second identical failure holds the scope. True is returned
            // only that first time, so a caller reports each hold once.
            if (count < Limit || _held.ContainsKey(Scope(learner, target))) return false;
            // The record's Target holds the label passed in, not the raw target. The first kind to
            // reach the limit is the one kept.
            _held[Scope(learner, target)] = new HeldLearner(learner, label, kind, count);
            return true;
        }
    }

    internal int Failures { get { lock (_gate) return _failures; } }
    internal IReadOnlyList<HeldLearner> Held { get { lock (_gate) return [.. _held.Values]; } }
    /// <summary>
    /// The kind is only the exception's type name, so two failures of the same type with different
    /// messages count as identical.
    /// </summary>
    internal static string Kind(Exception error) => error.GetType().Name;
    internal static string HeldSummary(string label, string kind) =>
        $"{label}: stopped after two identical failures ({kind}); learning will not retry it this session. The current reading is unchanged.";
}
