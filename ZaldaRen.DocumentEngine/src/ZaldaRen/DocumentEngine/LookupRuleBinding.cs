namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One lookup rule with its index open. The binding keeps the fuzzy scan over
/// the index across every read that shares it, and reopens that scan when the
/// index's generation moves.
/// </summary>
internal sealed class LookupRuleBinding
{
    private LookupFuzzyScan? _fuzzyScan;

    public LookupRuleBinding(LookupRuleDefinition rule, string dataTableName, ILookupColumnIndex index)
    {
        Rule = rule;
        DataTableName = dataTableName;
        Index = index;
    }

    /// <summary>The fuzzy scan over the index, rebuilt when the index's generation has moved.</summary>
    public LookupFuzzyScan FuzzyScan()
    {
        // The scan is cached per binding and replaced only when its generation no longer matches
        // the index's, so reads between index changes share one scan.
        if (_fuzzyScan is null || _fuzzyScan.Generation != Index.Generation)
            _fuzzyScan = Index.FuzzyScan();
        return _fuzzyScan;
    }

    public LookupRuleDefinition Rule { get; }

    public string DataTableName { get; }

    public ILookupColumnIndex Index { get; }
}
