namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A sender's line-item columns for one document type and table layout, as
/// <see cref="SenderRules.Learn(string, string, IReadOnlyList{TableGrid})"/> found them: the column
/// indexes of quantity, unit price, amount and description, how many documents
/// and checked rows stand behind the map and how many of those rows agreed, and
/// the columns left unmapped.
/// </summary>
public sealed record SenderColumnMap(
    string Sender,
    string DocumentType,
    string Layout,
    int Quantity,
    int UnitPrice,
    int Amount,
    int Description,
    int Documents,
    int Hits,
    int Checks,
    IReadOnlyList<string> Unmapped);
