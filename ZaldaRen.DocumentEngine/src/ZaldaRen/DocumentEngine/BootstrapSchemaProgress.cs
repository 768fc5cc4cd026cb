namespace ZaldaRen.DocumentEngine;

// One value combines the started document-schema count with finished design counts for the progress phrase.
internal sealed class BootstrapSchemaProgress {
    private readonly object _gate = new();
    // _started is how many schemas have been put under way, and _designed is how many have been designed.
    private int _started, _designed;
    /// <summary>
    /// The single-type overloads pass this key, so they all share one answer count.
    /// </summary>
    private const string OneAtATime = "";
    // Answer counts for document types still being designed.
    private readonly Dictionary<string, int> _answersByType;
    private int _answersOfDesignedTypes;
    private int _answers, _ready;
    private long _answerMilliseconds;
    /// <summary>
    /// A negative total is treated as zero.
    /// </summary>
    public BootstrapSchemaProgress(int total) { Total = Math.Max(0, total); _answersByType = new(StringComparer.OrdinalIgnoreCase); }
    public int Total { get; }
    /// <summary>
    /// Ready and designed are counted separately, so the larger of the two is reported.
    /// </summary>
    public int DesignedCount { get { lock (_gate) return Math.Max(_designed, _ready); } }
    // One document type remains singular and zero remains plural.
    private string Noun => Total == 1 ? "document type" : "document types";
    public string Started() => Started(OneAtATime);
    /// <summary>
    /// Restarting a type resets its answer count to zero; the started count never goes above Total.
    /// </summary>
    public string Started(string type) { lock (_gate) { _started = Math.Min(Total, _started + 1); _answersByType[type] = 0; return _designed == 0 ? $"Document type {_started} of {Total}" : $"Document type {_started} of {Total} · {_designed} designed"; } }
    // Counts provider answers and the wait time averaged over every answer so far.
    public (int Count, int Expected, long AverageMilliseconds) Answered(long milliseconds) => Answered(OneAtATime, milliseconds);
    public (int Count, int Expected, long AverageMilliseconds) Answered(string type, long milliseconds) {
        lock (_gate) {
            // The average is over all answers of all types, and negative durations count as zero;
            // answers of 100 and 300 ms average 200.
            _answersByType[type] = _answersByType.GetValueOrDefault(type) + 1; var count = _answersByType[type]; _answers++; _answerMilliseconds += Math.Max(0, milliseconds); return (count, ExpectedAnswers, _answerMilliseconds / _answers);
        }
    }
    public (int Count, int Expected, long AverageMilliseconds) Answers => AnswersFor(OneAtATime);
    public (int Count, int Expected, long AverageMilliseconds) AnswersFor(string type) {
        // The average is zero until there is an answer, so it never divides by zero.
        lock (_gate) { return (_answersByType.GetValueOrDefault(type), ExpectedAnswers, _answers == 0 ? 0 : _answerMilliseconds / _answers); }
    }
    // Average answer count of the document types already designed.
    private int ExpectedAnswers => _designed == 0 ? 0 : (int)Math.Round((double)_answersOfDesignedTypes / _designed, MidpointRounding.AwayFromZero);
    public string Designed() => Designed(OneAtATime);
    public string Designed(string type) {
        lock (_gate) {
            // This type's answers move into the designed total and are removed from the per-type
            // counts.
            _answersOfDesignedTypes += _answersByType.GetValueOrDefault(type);
            _answersByType.Remove(type);
            _designed = Math.Min(Total, _designed + 1);
            return $"{_designed} of {Total} {Noun} designed";
        }
    }
    public string Ready() {
        lock (_gate) {
            _ready = Math.Min(Total, _ready + 1);
            return $"{_ready} of {Total} {Noun} ready";
        }
    }
}
