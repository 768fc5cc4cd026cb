using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What one question's answer reads as on a scan: which option is chosen, how
/// sure that is, and each option's place.
/// </summary>
/// <param name="Option">The chosen option; null when no option is read as marked.</param>
/// <param name="Marks">The marks as read, with their confidence.</param>
/// <param name="Boxes">Each option's box as read, aligned with
/// <paramref name="Options"/>.</param>
/// <param name="Options">The options read, in place.</param>
/// <param name="Lines">The page lines each option's caption names - aligned with
/// <paramref name="Options"/>.</param>
/// <param name="ByPosition">True when read from the layout's boxes; otherwise
/// from the lines that name the options.</param>
internal sealed record ChoiceReading(
    string? Option,
    MarkReading Marks,
    IReadOnlyList<MarkBox>Boxes,
    IReadOnlyList<string>Options,
    IReadOnlyList<IReadOnlyList<int>>Lines,
    bool ByPosition)
{
    /// <summary>True when an option is chosen with a confidence of at least 0.85.</summary>
    public bool Sure => Option is not null && Marks.Confidence >= 0.85;
}
