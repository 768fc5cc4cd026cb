namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The pieces a cover search may assemble a value from: each placed piece's text and box, and
/// which of them the search has in use. Passed by ref so marking a piece is seen by every level.
/// </summary>
internal struct PlacedPieces
{
    internal List<(string Text, double Left, double Top, double Right, double Bottom)> placed;
    internal bool[] used;

    internal PlacedPieces(List<(string Text, double Left, double Top, double Right, double Bottom)> placed)
    {
        this.placed = placed;
        used = new bool[placed.Count];
    }
}
