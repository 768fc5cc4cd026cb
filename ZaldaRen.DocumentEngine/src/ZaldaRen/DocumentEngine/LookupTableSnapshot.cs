namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One already-read reference table, frozen — REQ-LOOKUP-TABLE-CACHE-COMPATIBLE.
/// </summary>
/// <remarks>
/// <para>
/// A column only gets this index once a declared <c>LookupValueKind</c> exists for it: a
/// loosely-authored column (<c>LookupValueKind</c> still Unknown) is scanned per reading by
/// <c>ScanTableSnapshot</c>. Once there is a real declared kind, this is the per-reading
/// path — hash probes plus the opt-in fuzzy rung (REQ-LOOKUP-BOUND-FUZZY-COST, wood:
/// decision/lookup-fuzzy-cache) — and the two agree under REQ-LOOKUP-TABLE-CACHE-COMPATIBLE's
/// compatibility rule.
/// </para>
/// <para>
/// Two ordinal dictionaries rather than one case-folding one: the exact dictionary is keyed by
/// the exact key and the confusion dictionary by the character-confusion key — the two keys the
/// rungs spell out — so each dictionary is built once, under its own name and with its own
/// contract. Every hit carries its row's exact key, which the character-confusion rung uses to
/// tell a reading that exactly matches a unique row's Find apart from ties.
/// </para>
/// <para>
/// Fuzzy scores read <see cref="ILookupColumnIndex.Stream"/> instead, and only then.
/// </para>
/// </remarks>
internal sealed class LookupTableSnapshot : ILookupColumnIndex
{
    /// <summary>Find rows in document order — the fuzzy rung's stream, so it never rescans the table.</summary>
    private readonly IReadOnlyList<LookupCandidate> _findRows;

    /// <summary>Every exact-match key (<see cref="LookupKeys.ExactKey"/>) mapped to the rows holding it.</summary>
    private readonly Dictionary<string, List<LookupCandidate>> _byExactKey;

    /// <summary>Every character-confusion key mapped to the rows holding it.</summary>
    private readonly Dictionary<string, List<LookupCandidate>> _byConfusionKey;

    /// <summary>Every declared Return's value on each row, keyed by source row number.</summary>
    private readonly IReadOnlyDictionary<int, IReadOnlyList<string>> _returnValues;

    /// <summary>
    /// The fuzzy rung's frequency classes, built the first time a reading that no indexed key
    /// placed asks for them — null for a column that never scores anything.
    /// </summary>
    private LookupFuzzyScan _fuzzyScan;

    /// <param name="findRows">
    /// The column's Find rows in document order as (source row number, raw value, exact key,
    /// character-confusion key) — already reduced to whatever the staged rows allowed
    /// (REQ-LOOKUP-ARRAY-ENTRIES).
    /// </param>
    /// <param name="returnValues">Every Return column's value on every row, keyed by source row number.</param>
    /// <param name="returns">This table's declared Returns, in position order.</param>
    /// <param name="valueKind">
    /// Declared <c>LookupValueKind</c> — always a real, non-Unknown one, since
    /// <c>ScanTableSnapshot</c> handles Unknown columns (REQ-LOOKUP-TABLE-CACHE-COMPATIBLE).
    /// </param>
    public LookupTableSnapshot(
        IReadOnlyList<(int RowNumber, string RawValue, string ExactKey, string ConfusionKey)> findRows,
        IReadOnlyDictionary<int, IReadOnlyList<string>> returnValues,
        IReadOnlyList<LookupReturn> returns,
        string valueKind)
    {
        Returns = returns;
        ValueKind = valueKind;
        // The fuzzy stream keeps every Find row, including rows whose keys are empty and so are
        // left out of both dictionaries.
        _findRows = findRows
            .Select(row => new LookupCandidate(row.RowNumber, row.RawValue, row.ExactKey))
            .ToList();

        // Group indexes under its fourth field, so the exact dictionary passes the exact key in
        // that place, and both dictionaries record the exact key on each hit.
        _byExactKey = Group(findRows.Select(row => (row.RowNumber, row.RawValue, row.ExactKey, row.ExactKey)));
        _byConfusionKey = Group(findRows.Select(row => (row.RowNumber, row.RawValue, row.ExactKey, row.ConfusionKey)));

        _returnValues = returnValues;
    }

    /// <inheritdoc/>
    public IReadOnlyList<LookupCandidate> MatchExact(string exactKey) => Lookup(_byExactKey, exactKey);

    /// <inheritdoc/>
    public IReadOnlyList<LookupCandidate> MatchConfusion(string confusionKey) => Lookup(_byConfusionKey, confusionKey);

    /// <inheritdoc/>
    public IEnumerable<LookupCandidate> Stream() => _findRows;

    /// <inheritdoc/>
    public string ValueKind { get; }

    /// <inheritdoc/>
    public IReadOnlyList<LookupReturn> Returns { get; }

    /// <inheritdoc/>
    public IReadOnlyList<string> ReturnValues(int rowNumber) =>
        _returnValues.TryGetValue(rowNumber, out var values) ? values : Array.Empty<string>();

    /// <inheritdoc/>
    public LookupFuzzyScan FuzzyScan() => _fuzzyScan ??= LookupFuzzyScan.Build(this);

    private static IReadOnlyList<LookupCandidate> Lookup(Dictionary<string, List<LookupCandidate>> keys, string key)
    {
        // An empty key always gives no hits, which matches Group leaving out rows whose key is
        // empty.
        return key.Length > 0 && keys.TryGetValue(key, out var rows) ? rows : [];
    }

    private static Dictionary<string, List<LookupCandidate>> Group(
        IEnumerable<(int RowNumber, string RawValue, string ExactKey, string ConfusionKey)> rows)
    {
        var keys = new Dictionary<string, List<LookupCandidate>>(StringComparer.Ordinal);

        // Find rows arrive in document order already, but order here rather than rely on it, so the
        // rungs' "earliest row wins" rule is the indexed path's invariant and not a caller's. The
        // caller has already decided which key a row indexes under; the exact key travels on the
        // hit as provenance.
        foreach (var row in rows.OrderBy(row => row.RowNumber))
        {
            // A row whose key normalised to nothing is left out of the index, so it can be reached
            // only through the fuzzy stream.
            if (row.ConfusionKey.Length == 0)
            {
                continue;
            }

            if (!keys.TryGetValue(row.ConfusionKey, out var group))
            {
                // Rows are added in row-number order, so each list starts with its earliest row.
                keys[row.ConfusionKey] = group = [];
            }

            group.Add(new LookupCandidate(row.RowNumber, row.RawValue, row.ExactKey));
        }

        return keys;
    }
}
