using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A page with its image opened once: the words on it and the ink of the same
/// scan, for the choice readers' use.
/// <para>
/// The marks found under each set of caption lines are kept, so the same lines
/// are searched only once per page.
/// </para>
/// </summary>
internal sealed class ChoicePage
{
    /// <summary>
    /// Marks found so far, keyed by the joined indexes of the caption lines searched, or "*" for
    /// the whole page.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<BoxedCaption>> _found = new( StringComparer.Ordinal);

    private ChoicePage(PageResult page, InkImage image, string imagePath, CancellationToken cancellationToken)
    {
        Page = page;
        Image = image;
        ImagePath = imagePath;
        // Height is taken before Work, since the work bound is sized from it.
        Height = CheckboxDetector.TextHeight(page.Words);
        Work = CheckboxWork.For(image, page.Words, Height, cancellationToken);
    }

    /// <summary>The page the image comes from.</summary>
    public PageResult Page { get; }

    /// <summary>The ink of the page's image.</summary>
    public InkImage Image { get; }

    /// <summary>Where the image was read from.</summary>
    public string ImagePath { get; }

    /// <summary>The words' text height.</summary>
    public int Height { get; }

    /// <summary>Bounds what mark searches may cost.</summary>
    public CheckboxWork Work { get; }

    /// <summary>The page with its image opened, or null when the page has no words
    /// or its image cannot be found or read.</summary>
    public static ChoicePage? Open(PageResult page, Func<string, string?> resolve, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(resolve);
        if (page.Words.Count == 0)
        {
            return null;
        }

        // The preview path is resolved by the caller; an unresolvable path yields no page rather
        // than an error.
        string? path = resolve(page.PreviewPath);
        if (path is null)
        {
            return null;
        }

        try
        {
            // A load that returns null and a read that throws one of these errors both give null,
            // so callers see one "cannot read" case.
            InkImage? image = InkImage.Load(path);
            return image is null ? null : new ChoicePage(page, image, path, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
            or System.IO.InvalidDataException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The marks drawn on the page beside the lines naming any of
    /// <paramref name="texts"/>. When no line names them, the whole page is
    /// searched. Each mark keeps the lines it names.</summary>
    public IReadOnlyList<BoxedCaption> Near(IEnumerable<string> texts)
    {
        ArgumentNullException.ThrowIfNull(texts);
        // Captions are compared by key, and options whose key is empty are dropped so they cannot
        // match every line.
        string[] keys = texts.Select(CaptionMatch.Key)
            .Where(key => key.Length > 0).Distinct().ToArray();
        // Keys are matched as whole words: padding both sides with spaces makes "yes" match "yes
        // please" but not "eyes".
        int[] wanted = Page.Lines.Select(( line, index) =>
            new { Padded = " " + CaptionMatch.Key(line.Text) + " ", index })
            .Where(line => keys.Any(key => line.Padded.Contains(" " + key + " ", StringComparison.Ordinal)))
            .Select(line => line.index)
            .ToArray();
        // The page is searched whole whenever no line names the options.
        string wantedKey = wanted.Length == 0 ? "*" : string.Join(',', wanted);
        // Two option sets naming the same lines share one search, and every set that names no line
        // shares the whole-page search.
        if (_found.TryGetValue(wantedKey, out IReadOnlyList<BoxedCaption>? found))
        {
            return found;
        }

        IReadOnlyList<OcrWord> words = wanted.Length == 0 ? Page.Words : Band(wanted);
        found = CheckboxDetector.Detect(Image, words, Height, Work);
        _found[wantedKey] = found;
        return found;
    }

    /// <summary>The words whose centres lie within three text heights of the
    /// centre of any of the given lines.</summary>
    private IReadOnlyList<OcrWord> Band(IReadOnlyList<int> lines)
    {
        // Lines with an empty polygon add no centre; if none has one, the band holds no words.
        var centres = lines.Select(index => Page.Lines[index].Polygon)
            .Where(polygon => polygon.Count > 0)
            .Select(polygon => (polygon.Min(point => point.Y) + polygon.Max(point => point.Y)) / 2.0)
            .ToArray();
        // The text height is floored at 1, so a page of unknown height still reaches 3 pixels; at
        // height 12 the band reaches 36 pixels either side of a centre.
        double reach = 3.0 * Math.Max(1, Height);
        return Page.Words.Where(word => centres.Any(centre =>
            Math.Abs(word.Box.Y + word.Box.Height / 2.0 - centre) <= reach)).ToArray();
    }
}
