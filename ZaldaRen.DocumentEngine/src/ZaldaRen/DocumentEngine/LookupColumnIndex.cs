namespace ZaldaRen.DocumentEngine;

internal readonly record struct LookupCandidate(int RowNumber, string RawValue, string NormalizedValue);

internal interface ILookupColumnIndex
{
    IReadOnlyList<LookupCandidate> MatchExact(string exactKey);
    IReadOnlyList<LookupCandidate> MatchConfusion(string confusionKey);
    IEnumerable<LookupCandidate> Stream();
    string ValueKind { get; }
    IReadOnlyList<LookupReturn> Returns { get; }
    IReadOnlyList<string> ReturnValues(int rowNumber);

    /// <summary>
    /// Identifies the projection this view was built from. A fixed source never advances.
    /// </summary>
    long Generation => 0;

    /// <summary>
    /// By default each call builds a new scan from this index.
    /// </summary>
    LookupFuzzyScan FuzzyScan()
    {
        return LookupFuzzyScan.Build(this);
    }
}
