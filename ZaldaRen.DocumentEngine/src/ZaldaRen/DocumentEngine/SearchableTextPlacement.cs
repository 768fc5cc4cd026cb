using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Where one line of text belongs in a recognised page's text layer.
///
/// <para>
/// The text is not typed on: it is the reading that already existed, drawn behind the
/// picture in the colour that hides it, sized and stretched so that its letters stand
/// where the recogniser found them.
/// </para>
/// </summary>
public static class SearchableTextPlacement
{
    /// <summary>
    /// A line that runs down the page once it is this many times taller than it is wide.
    /// </summary>
    internal const float SidewaysBoxRatio = 1.5f;

    /// <summary>The size the writer's font is measured at before the real size is worked out.</summary>
    private const float ReferenceFontSize = 100f;
    private const float MinimumFontSize = 0.01f;
    private const float MinimumExtent = 0.05f;
    private const float EndInset = 0.01f;

    /// <summary>
    /// Where one line is drawn, and how its letters are held to the box the reading gave them.
    ///
    /// <para>
    /// They are the line's direction, its size, how far its advance is stretched to fit
    /// its box, where its pen point is, and the box the stretch worked out from, which
    /// was pulled onto the page first.
    /// </para>
    /// </summary>
    internal readonly record struct Placement(
        bool Sideways,
        float FontSize,
        float Stretch,
        float OriginX,
        float OriginY,
        SKRect Box);

    /// <summary>
    /// Where one line of text belongs in a page's text layer.
    ///
    /// <para>
    /// The box the recogniser gave the line is counted from the top-left corner of the
    /// page. <paramref name="pageWidth"/> and <paramref name="pageHeight"/> are the size
    /// the page is drawn at; they are rounded down to whole pixels before the box is
    /// pulled onto the page.
    /// </para>
    /// </summary>
    internal static Placement Fit(
        SKFont font,
        SKPaint paint,
        string text,
        SKRect box,
        float pageWidth,
        float pageHeight)
    {
        // The page size is floored before the box is pulled in, so on a 612.7 wide page no box
        // reaches past 612.
        box = InsidePage(box, MathF.Floor(pageWidth), MathF.Floor(pageHeight));

        // Metrics and width are read at size 100 and divided by it, which gives em fractions that
        // scale to any size.
        font.Size = ReferenceFontSize;
        SKFontMetrics metrics = font.Metrics;
        float ascent = -metrics.Ascent / ReferenceFontSize;
        float descent = metrics.Descent / ReferenceFontSize;
        // The check is written with negation so that a NaN ascent or descent also falls back to
        // 0.8 and 0.2.
        if (!(ascent > 0 && descent > 0 && float.IsFinite(ascent + descent)))
        {
            ascent = 0.8f;
            descent = 0.2f;
        }

        float lineExtent = ascent + descent;
        // The width of the text in ems at size 1. The sideways test and the fallback width further
        // down both rely on it.
        float inkWidth = font.MeasureText(text, paint) / ReferenceFontSize;

        // A line that is far taller than it is wide is measured against its height,
        // but only where the words are longer than they are tall: otherwise turning
        // it would only make a line too narrow for them into one too short for them.
        bool sideways = box.Height >= SidewaysBoxRatio * box.Width
            && inkWidth > lineExtent;

        // Along is the length the text must span and across is the height of its letters. On a
        // sideways line the two swap.
        float along = sideways ? box.Height : box.Width;
        float across = sideways ? box.Width : box.Height;

        // Held to the letters' height, which is what the box's width and height stand
        // for either way up the page.
        float fontSize = MathF.Max(MinimumFontSize, across / lineExtent);
        font.Size = fontSize;

        float lineWidth = font.MeasureText(text, paint);
        // Width measured at the real size. If it is zero, NaN or infinite, it comes from the unit
        // width instead, so the stretch division stays finite.
        if (!(lineWidth > 0) || !float.IsFinite(lineWidth))
        {
            lineWidth = MathF.Max(MinimumFontSize, inkWidth * fontSize);
        }

        // Across the whole box, a little narrowed, so the words do not run on into
        // the neighbouring line.
        float stretch = MathF.Max(0.0001f, along * 0.98f / lineWidth);

        // The pen point, up from the bottom edge by the part of each letter that
        // hangs below the line, but never by more than half the line.
        float lift = MathF.Min(descent * fontSize, across / 2);

        // A sideways line is turned to read bottom-up, so its pen starts near the bottom and its
        // baseline sits lift in from the right edge.
        return sideways
            ? new Placement(true, fontSize, stretch, box.Right - lift, box.Bottom - along * EndInset, box)
            : new Placement(false, fontSize, stretch, box.Left + along * EndInset, box.Bottom - lift, box);
    }

    /// <summary>
    /// Draws one fitted line at its pen point. The same translate, rotate and stretch
    /// write every line that is ever drawn.
    /// </summary>
    internal static void Draw(
        SKCanvas canvas,
        SKFont font,
        SKPaint paint,
        string text,
        SKRect box,
        float pageWidth,
        float pageHeight)
    {
        Placement place = Fit(font, paint, text, box, pageWidth, pageHeight);

        // Save and Restore keep this line's translate, rotate and scale from reaching the next
        // line drawn on the canvas.
        canvas.Save();
        canvas.Translate(place.OriginX, place.OriginY);
        if (place.Sideways)
        {
            canvas.RotateDegrees(-90);
        }

        // The scale comes after the rotation, so it stretches along the baseline whichever way the
        // line runs.
        canvas.Scale(place.Stretch, 1);
        canvas.DrawText(text, 0, 0, SKTextAlign.Left, font, paint);
        canvas.Restore();
    }

    private static SKRect InsidePage(SKRect box, float pageWidth, float pageHeight)
    {
        // A box the recogniser put outside the page, or at its edge, is pulled onto
        // the page so that the letters do not leave it.
        (float left, float right) = InsideSpan(box.Left, box.Right, pageWidth);
        (float top, float bottom) = InsideSpan(box.Top, box.Bottom, pageHeight);
        return new SKRect(left, top, right, bottom);
    }

    private static (float Start, float End) InsideSpan(float start, float end, float limit)
    {
        limit = MathF.Max(limit, MinimumExtent);
        // End is held within MinimumExtent to the limit, and start stays at least MinimumExtent
        // before end, so every box has a width and height of at least 0.05.
        end = Math.Clamp(end, MinimumExtent, limit);
        start = Math.Clamp(start, 0, end - MinimumExtent);
        return (start, end);
    }
}
