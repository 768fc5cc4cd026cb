namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One field's list-on-page lesson: the list it is held to, the page and band cells its answer
/// was learned in, how many bands around them it reaches, whether near-miss names bind, the
/// listed names printed there on every document (furniture, never the answer), how sure it is,
/// the job's picture and the pairs the field's own answers keep.
/// </summary>
internal sealed record ListOnPageField(
    ListNames Names,
    IReadOnlySet<(int Page, int Band)> Place,
    int Reach,
    bool Fuzzy,
    IReadOnlySet<string> Furniture,
    double Confidence,
    JobPicture Picture,
    IReadOnlySet<string> Kept)
{
    /// <summary>Bands a page is cut into, top to bottom.</summary>
    internal const int Bands = 10;

    /// <summary>The band a line stands in.</summary>
    internal static int BandOf(CaseLine line) => Math.Clamp((int)(line.Y * Bands), 0, Bands - 1);

    /// <summary>Whether the read value asks for the list: blank, or not a name the list holds.</summary>
    internal bool Asks(string? value) => string.IsNullOrWhiteSpace(value) || !Names.Lists(value);

    /// <summary>
    /// The one listed entry printed within reach of the learned place, leaving out furniture and
    /// the job's own name; null when none or more than one entry is there.
    /// </summary>
    internal ListHit? Answer(IReadOnlyList<CaseLine> lines, string? value)
    {
        var hits = Names.Find(lines, Fuzzy)
            .Where(hit => Place.Any(cell => cell.Page == 1 && Math.Abs(cell.Band - BandOf(hit.Line)) <= Reach)
                && !Furniture.Contains(hit.Entry)
                && !Picture.IsOurName(CaseSignals.Words(hit.Line.Text), Kept))
            .ToList();
        return hits.Select(hit => hit.Entry).Distinct(StringComparer.Ordinal).Count() == 1 ? hits[0] : null;
    }
}
