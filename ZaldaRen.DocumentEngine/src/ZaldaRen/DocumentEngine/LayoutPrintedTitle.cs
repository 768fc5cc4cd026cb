namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A title's confidence in one printed layout, evidence from the biller's own text.
/// </summary>
/// <param name="Seen">Layouts among the complete candidates whose printed content mentions the title.</param>
/// <param name="Right">Of those, the ones the title also names in its own text.</param>
/// <remarks>
/// Distinct from <see cref="LayoutPrintedTitles"/>, the decisiveness evidence: that
/// one measures whether the text decides a document's shape at all, so its test is inverted --
/// silence decides, a share above the cut steps aside. Here <see cref="Seen"/> is how much of the
/// corpus the title has training experience of, and <see cref="Right"/> its accuracy there. Zero
/// seen is no confidence, and nothing licenses anything on none -- a title the corpus has never
/// seen is a name, which is all a title is.
/// </remarks>
public sealed record LayoutPrintedTitle(int Seen, int Right)
{
    /// <summary>Whether the title predicts over this much text: none seen decides on none, else accurate foremost enough to license</summary>
    public bool Decides => this.Seen == 0 || this.Right >= TypeEvidenceLearning.DecisiveShare * this.Seen;
}
