using System.Globalization;
using System.Text;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Which letters the writer can draw, and which it draws in their place.
///
/// <para>
/// The recogniser reads full-width characters, the forms used by Japanese and
/// Chinese text; these are written as the ASCII they stand for. A character the
/// font cannot draw is left out rather than replaced by a face found elsewhere.
/// </para>
/// </summary>
internal sealed class SearchableTextCoverage
{
    /// <summary>
    /// Used for every run of recognised text.
    /// </summary>
    internal static SKTypeface Typeface => SKTypeface.Default;

    /// <summary>
    /// The letters and digits, which is the value of a recovered page. A writer without
    /// them cannot write text.
    /// </summary>
    private const string TextFontSample =
        " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    /// <summary>
    /// The full-width ASCII block, U+FF01 through U+FF5E.
    /// </summary>
    private const int FullWidthFirst = '！';
    private const int FullWidthLast = '～';

    /// <summary>
    /// Moves a scalar in U+FF01..FF5E down onto its ASCII equal: every one of them is
    /// the matching ASCII code with this added.
    /// </summary>
    private const int FullWidthOffset = 0xFEE0;

    /// <summary>
    /// Maps each scalar to the glyph the face draws it with. Scalars that map to glyph 0 are never
    /// stored.
    /// </summary>
    private readonly Dictionary<int, ushort> _glyphs;
    /// <summary>
    /// Indexed by glyph id and giving the first scalar that maps to it. Zero means no scalar was
    /// found.
    /// </summary>
    private readonly int[] _readsBackAs;

    private SearchableTextCoverage(Dictionary<int, ushort> glyphs, int[] readsBackAs)
    {
        _glyphs = glyphs;
        _readsBackAs = readsBackAs;
        // Each sample character must have a glyph of its own, one that reads back as that same
        // character, or text is refused.
        CanWriteText = TextFontSample.All(character =>
            _glyphs.TryGetValue(character, out ushort glyph) && _readsBackAs[glyph] == character);
    }

    /// <summary>The glyph a scalar is drawn as, or zero if the face does not hold it.</summary>
    internal ushort GlyphOf(int scalar) => _glyphs.TryGetValue(scalar, out ushort glyph) ? glyph : ushort.MinValue;

    /// <summary>Whether this writer can put a letter and a digit into a file at all.</summary>
    internal bool CanWriteText { get; }

    /// <summary>
    /// Reads everything the given writer could say.
    ///
    /// <para>Run only inside the PDF builder's native lane.</para>
    /// </summary>
    internal static SearchableTextCoverage Read(SKTypeface typeface)
    {
        // The whole face is probed, about 1.1 million scalars in blocks of 65536, and only the PDF
        // lane may do this.
        if (!ExportArtifactBuilder.HoldsPdfLane)
        {
            throw new InvalidOperationException("A text font is read only inside the PDF builder's native lane.");
        }

        var glyphs = new Dictionary<int, ushort>();
        var readsBackAs = new int[ushort.MaxValue + 1];
        var scalars = new int[ushort.MaxValue + 1];
        for (int start = 1; start <= 0x10FFFF; start += scalars.Length)
        {
            var filled = 0;
            for (int scalar = start; scalar < start + scalars.Length && scalar <= 0x10FFFF; scalar++)
            {
                // Surrogate code points are skipped because they are not scalar values and cannot
                // be looked up.
                if (scalar is < 0xD800 or > 0xDFFF)
                {
                    scalars[filled++] = scalar;
                }
            }

            ushort[] found = typeface.GetGlyphs(scalars.AsSpan(0, filled));
            // A result whose length differs from the request could leave glyphs paired with the
            // wrong scalars, so the read fails instead.
            if (found.Length != filled)
            {
                throw new InvalidDataException("The searchable text font could not be read.");
            }

            for (var i = 0; i < filled; i++)
            {
                ushort glyph = found[i];
                if (glyph == ushort.MinValue)
                {
                    continue;
                }

                glyphs[scalars[i]] = glyph;
                // Scalars are visited in rising order, so a glyph that several share reads back as
                // the lowest of them.
                if (readsBackAs[glyph] == ushort.MinValue)
                {
                    readsBackAs[glyph] = scalars[i];
                }
            }
        }

        return new(glyphs, readsBackAs);
    }

    /// <summary>
    /// Fails where the writer can say nothing, but only when there was something to
    /// say. A page recognised as empty has nothing to carry; one recognised with text
    /// is refused rather than written without it.
    /// </summary>
    internal void RequireTextFont(int runsToWrite)
    {
        if (runsToWrite > 0 && !CanWriteText)
        {
            throw new NotSupportedException(
                "The searchable PDF needs a text font that can write letters and digits, "
                + "and this computer's default font cannot.");
        }
    }

    /// <summary>
    /// The reading exactly as it is written into the letter layer, with how many
    /// characters were left out, how many undrawable spaces were written as plain
    /// spaces, and how many characters were written as another character.
    /// </summary>
    internal readonly record struct Result(
        string Text,
        int LeftOut,
        int AsSpace,
        int AsOther);

    /// <summary>
    /// What a writer's font can draw of a reading and what it draws in its place.
    ///
    /// <para>
    /// A character is kept only where the font holds a glyph for it, so a word rests on
    /// its own letters rather than on whichever face a reader substitutes. Full-width
    /// ASCII is drawn as the ASCII its code names.
    /// </para>
    /// </summary>
    internal Result Drawable(string text)
    {
        var written = new StringBuilder(text.Length);
        var element = new StringBuilder(capacity: 8);
        var leftOut = 0;
        var asSpace = 0;
        var asOther = 0;
        var writtenElements = 0;
        var gap = false;
        char[] one = new char[2];

        // Appends one element. A visible character that could not be drawn leaves a
        // gap, which becomes a single space before the next element that is written.
        bool Write(string value, bool isSpace)
        {
            if (gap)
            {
                gap = false;
                var nothingPlaced = written.Length == 0 || char.IsWhiteSpace(written[^1]);
                if (isSpace && nothingPlaced)
                {
                    return false;
                }

                if (!isSpace && !nothingPlaced)
                {
                    written.Append(' ');
                }
            }

            written.Append(value);
            writtenElements++;
            return true;
        }

        ReadOnlySpan<char> remaining = text.AsSpan();
        while (!remaining.IsEmpty)
        {
            // The work goes one grapheme cluster at a time, so a base letter and its marks are
            // kept or dropped together.
            ReadOnlySpan<char> cluster = remaining[..StringInfo.GetNextTextElementLength(remaining)];
            remaining = remaining[cluster.Length..];
            element.Clear();

            var drawRight = true;
            var visible = false;
            var firstRune = true;
            var space = false;
            var ignored = 0;
            var widthChanged = 0;

            foreach (Rune sourceRune in cluster.EnumerateRunes())
            {
                // Full-width forms are shifted down by 0xFEE0, so U+FF21 becomes 'A', and each
                // shift counts as written as another character.
                Rune rune = sourceRune.Value is >= FullWidthFirst and <= FullWidthLast
                    ? new(sourceRune.Value - FullWidthOffset)
                    : sourceRune;
                if (rune != sourceRune)
                {
                    widthChanged++;
                }

                if (firstRune)
                {
                    // Only the first rune decides whether the whole cluster counts as a space.
                    space = Rune.IsWhiteSpace(rune);
                }

                firstRune = false;

                if (IsIgnorable(rune))
                {
                    ignored++;
                    continue;
                }

                // A control character makes the cluster undrawable but does not count as visible,
                // so it leaves no gap.
                if (Rune.GetUnicodeCategory(rune) == UnicodeCategory.Control)
                {
                    drawRight = false;
                    continue;
                }

                visible = true;
                if (!_glyphs.TryGetValue(rune.Value, out ushort glyph))
                {
                    drawRight = false;
                    continue;
                }

                int read = _readsBackAs[glyph];
                if (read != rune.Value)
                {
                    // A glyph shared with another character is written as the character
                    // it reads back as, but only where that one is a visible character.
                    if (!Rune.IsValid(read) || IsIgnorable(new(read))
                        || Rune.GetUnicodeCategory(new(read)) == UnicodeCategory.Control)
                    {
                        drawRight = false;
                        continue;
                    }

                    widthChanged++;
                    rune = new(read);
                }

                int length = rune.EncodeToUtf16(one);
                element.Append(one, 0, length);
            }

            // A cluster made only of ignorable runes writes nothing, but those runes are still
            // counted as left out.
            if (drawRight && element.Length > 0)
            {
                leftOut += ignored;
                if (Write(element.ToString(), space))
                {
                    asOther += widthChanged;
                }
                else
                {
                    leftOut++;
                }
            }
            else if (drawRight)
            {
                leftOut += ignored;
            }
            else if (space)
            {
                // An undrawable whitespace cluster becomes one plain space, so the words on either
                // side stay apart.
                if (Write(" ", true))
                {
                    asSpace++;
                }
                else
                {
                    leftOut++;
                }
            }
            else
            {
                leftOut++;
                if (visible)
                {
                    gap = true;
                }
            }
        }

        // Output that is only whitespace is returned empty, and everything written into it is
        // counted as left out as well.
        return written.Length > 0 && string.IsNullOrWhiteSpace(written.ToString())
            ? new(string.Empty, leftOut + writtenElements, 0, 0)
            : new(written.ToString(), leftOut, asSpace, asOther);
    }

    /// <summary>
    /// Characters that draw nothing: format marks, fillers, joiners, direction marks
    /// and variation selectors. They are dropped without leaving a gap.
    /// </summary>
    private static bool IsIgnorable(Rune rune)
    {
        int code = rune.Value;

        // The numbered ranges list further invisible fillers and selectors by code point. Some of
        // these may also fall in the Format category.
        return Rune.GetUnicodeCategory(rune) == UnicodeCategory.Format
            || code is 847 or 1564 or 4447 or 4448 or 6068 or 6069 or 12644 or 65279 or 65440
            || code is >= 6155 and <= 6159
            || code is >= 8203 and <= 8207
            || code is >= 8234 and <= 8238
            || code is >= 8288 and <= 8303
            || code is >= 65024 and <= 65039
            || code is >= 65520 and <= 65528
            || code is >= 113824 and <= 113827
            || code is >= 119155 and <= 119162
            || code is >= 917504 and <= 921599;
    }
}
