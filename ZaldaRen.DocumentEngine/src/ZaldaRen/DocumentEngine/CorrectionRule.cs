namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One disagreement between what arithmetic adjudged and what the report itself
/// had to say about it. This is the shape that learned corrections take — a rule
/// is data the pipeline gains at run time, not compiled arithmetic.
///
/// <para>
/// It describes the disagreement; it does not apply it.
/// </para>
///
/// <para>
/// Equality covers every field, <see cref="Support"/> included.
/// </para>
/// </summary>
public sealed record CorrectionRule(
    string DocumentType,
    string Field,
    string Family,
    string When = "",
    string Then = "",
    string FromField = "",
    int Support = 0)
{
    /// <summary>
    /// A one-line reading of the rule, chosen by its <see cref="Family"/>.
    /// </summary>
    public string Describe() => Family switch
    {
        "copy"       => $"\"{When}\" means {FromField}",
        "sign"       => "a bracketed amount is the amount",
        "accents"    => "drop accents the page does not print",
        "restore"    => "the value set aside here was right",
        "default"    => $"blank means \"{Then}\"",
        "table-code" => $"a leading item code is not the description ({Then}; {When})",
        _            => $"\"{When}\" means \"{Then}\"",
    };
}
