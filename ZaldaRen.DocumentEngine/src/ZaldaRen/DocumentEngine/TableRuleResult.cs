using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>The outcome of reading one document's line-item table under a given rule.</summary>
internal sealed record TableRuleResult(IReadOnlyList<LineItemRow> Rows, string? Declined,
                                       IReadOnlyList<string> ChecksFailed, int ChecksPassed)
{
    /// <summary>True only when the rule answered: rows read and no check declined.</summary>
    public bool Answered => Rows is { Count: > 0 } && Declined is null;

    /// <summary>True only when the rule answered and every check the rule has agreed.</summary>
    public bool Usable => Answered && ChecksFailed.Count == 0;
}
