namespace ZaldaRen.DocumentEngine;

/// <summary>
/// When the AI reviewer last answered, against when each document's question that ran past its
/// deadline was asked: a late question is released only once the reviewer has answered since it
/// was asked. Times are ticks of one counter, so they order the asks and answers exactly.
/// </summary>
internal sealed class ReviewerSilence
{
    private readonly object _gate = new();
    private readonly Dictionary<string, long> _unanswered = new(StringComparer.Ordinal);
    private long _clock;
    private long _answered = -1;

    /// <summary>The next tick, taken when a question is asked.</summary>
    internal long Now() => Interlocked.Increment(ref _clock);

    /// <summary>The reviewer answered a question now.</summary>
    internal void Answered()
    {
        var now = Now();
        lock (_gate) _answered = Math.Max(_answered, now);
    }

    /// <summary>The document's question, asked at <paramref name="asked"/>, went unanswered.</summary>
    internal void Unanswered(string documentId, long asked)
    {
        lock (_gate) _unanswered[documentId] = asked;
    }

    /// <summary>Whether the reviewer answered after the document's unanswered question was asked;
    /// true for a document with no unanswered question.</summary>
    internal bool AnsweredSince(string documentId)
    {
        lock (_gate) return !_unanswered.TryGetValue(documentId, out var asked) || _answered > asked;
    }

    /// <summary>Drops what was kept for the document once its outcome is saved.</summary>
    internal void Forget(string documentId)
    {
        lock (_gate) _unanswered.Remove(documentId);
    }
}
