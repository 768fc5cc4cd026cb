using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a person reads off the page. OCR says where text is, never which way round the page is held - a
/// photographed or faxed form can come out turned or upside down, and every later reader works top to bottom.<para/>
/// What is returned is a copy - the line polygons and word boxes of the copy are turned with it, so box-first
/// questions answer in the shown space too. Also sets <see cref="PageTurn"/>, what the level step did.
/// </summary>
internal static partial class PageReadingOrder
{
    private const int LinesNeeded = 4;
    private const double ReversedMargin = 0.2;
    private const double Elongation = 2d;
    private const double SidewaysShare = 0.85;
    private const int DirectedLinesNeeded = 16;
    private const double DirectionMargin = 0.25;

    /// <summary>Words that open a document - a title, the parties, the reference numbers.</summary>
    [GeneratedRegex(@"(?i)\b(?:invoice|credit\s*memo|purchase\s*order|packing\s*slip|bill\s*of\s*lading|remittance\s*advice|quotation|estimate|work\s*order|delivery\s*note|sales\s*order|agreement|timesheet|time\s*sheet|rate\s*sheet|offer\s*letter|worksheet|enrollment|withholding|eligibility|resume|bill\s*to|sold\s*to|ship\s*to|invoice\s*no|invoice\s*number|invoice\s*date|order\s*no|account\s*no|case\s*no|effective|ref)\b")]
    private static partial Regex OpeningVocabulary();

    /// <summary>Words that close a document - totals, sign-offs, signatures.</summary>
    [GeneratedRegex(@"(?i)\b(?:subtotal|total\s*due|balance\s*due|amount\s*due|grand\s*total|total\s*amount|sales\s*tax|tax\s*rate|freight|sincerely|regards|yours\s*truly|thank\s*you|questions|please\s*remit|remit\s*to|make\s*checks?|payable\s*to|terms\s*and\s*conditions|authorized\s*signature|signature|date\s*signed|education|skills|references)\b")]
    private static partial Regex ClosingVocabulary();

    [GeneratedRegex(@"\S+")]
    private static partial Regex WordRun();

    /// <summary>
    /// The quarter turn a page was given, and whether the page's own text confirmed its direction.
    /// </summary>
    internal readonly record struct PageTurn(int Degrees, bool DirectionConfirmed)
    {
        public static PageTurn None => new(0, true);
    }

    /// <summary>
    /// The caches are keyed by page instance and hold an entry only while that page is alive. A
    /// changed copy of a page is a new key and is worked out afresh.
    /// </summary>
    private static readonly ConditionalWeakTable<PageResult, PageResult> Cache = new();
    private static readonly ConditionalWeakTable<PageResult, PageResult> LevelCache = new();
    private static readonly ConditionalWeakTable<PageResult, StrongBox<PageTurn>> TurnCache = new();

    /// <summary>
    /// Straightened without turning it over. Lines are put back in the order they now lie, since everything
    /// downstream reads that. Cached like <see cref="Upright"/>.
    /// </summary>
    public static PageResult Levelled(PageResult page)
    {
        return LevelCache.GetValue(page, static source =>
        {
            var turn = TurnOf(source);
            // With no turn the same instance is returned, so Upright can cache and return the
            // caller's own page.
            return turn.Degrees == 0 ? source : Turn(source, turn.Degrees);
        });
    }

    /// <summary>
    /// For each line of the <see cref="Levelled"/> page, in its order, the index of the line it came from in
    /// the measured page. Every index in order when the page was not turned; empty when the turned lines do
    /// not match the page's lines.
    /// </summary>
    internal static IReadOnlyList<int> LevelledLineSourceIndexes(PageResult page)
    {
        var turn = TurnOf(page);
        if (turn.Degrees == 0)
        {
            // When the page is not turned, the levelled page is the page itself, so line i comes
            // from line i.
            return Enumerable.Range(0, page.Lines.Count).ToArray();
        }
        var turned = TurnLines(page, turn.Degrees);
        // TurnLines returns an empty list when no line has points, so the counts disagree and
        // callers get no mapping rather than a partial one.
        return turned.Count != page.Lines.Count
            ? Array.Empty<int>()
            : turned.Select(line => line.SourceIndex).ToArray();
    }

    /// <summary>
    /// The page as a person reads it: levelled by the turn <see cref="TurnOf"/> names, then mirrored when it
    /// reads upside down. Cached.
    /// </summary>
    public static PageResult Upright(PageResult page)
    {
        return Cache.GetValue(page, static source =>
        {
            var levelled = Levelled(source);
            return IsUpsideDown(levelled) ? Mirror(levelled) : levelled;
        });
    }

    /// <summary>The text a person reads, for a page that may have been fed upside down.</summary>
    public static string UprightText(PageResult page) => Upright(page).Text;

    /// <summary>
    /// Whether the page reads upside down: the opening words sit clearly lower than the closing words.
    /// </summary>
    public static bool IsUpsideDown(PageResult page)
    {
        var depths = Depths(page);
        if (depths == null)
        {
            return false;
        }
        double opening = 0, closing = 0;
        var openers = 0;
        var closers = 0;
        foreach (var (text, depth) in depths)
        {
            if (OpeningVocabulary().IsMatch(text))
            {
                opening += depth;
                openers++;
            }
            if (ClosingVocabulary().IsMatch(text))
            {
                closing += depth;
                closers++;
            }
        }
        if (openers == 0 || closers == 0)
        {
            return false;
        }
        // The test uses the mean depth of each group. Openers at 0.8 and closers at 0.3 differ by
        // 0.5, at least the 0.2 margin, so the page is upside down. With no openers or no closers
        // it is never called upside down.
        return opening / openers - closing / closers >= ReversedMargin;
    }

    /// <summary>
    /// Each readable line with how far down the page its middle lies, from 0 at the top to 1 at the bottom.
    /// Null when there are too few lines or the page has no height.
    /// </summary>
    private static IReadOnlyList<(string Text, double Depth)>? Depths(PageResult page)
    {
        var rows = page.Lines
            .Where(line => !string.IsNullOrWhiteSpace(line.Text) && line.Polygon.Count > 0)
            .Select(line => (Text: line.Text,
                Middle: (line.Polygon.Min(point => point.Y) + line.Polygon.Max(point => point.Y)) / 2.0))
            .ToArray();
        // Fewer than four readable lines give no depths, and the page then reads as not upside
        // down.
        if (rows.Length < LinesNeeded)
        {
            return null;
        }
        // Top and bottom come from every measured line, blank ones included, so depths are
        // relative to all the ink and not only to readable text.
        var measured = page.Lines.Where(line => line.Polygon.Count > 0).ToArray();
        var top = measured.Min(line => line.Polygon.Min(point => point.Y));
        var bottom = measured.Max(line => line.Polygon.Max(point => point.Y));
        double span = bottom - top;
        if (span <= 0)
        {
            return null;
        }
        return rows.Select(row => (row.Text, (row.Middle - top) / span)).ToList();
    }

    /// <summary>
    /// The page turned over: every line and word box flipped about the page's centre, lines put back in the
    /// order they now lie, and each word pointed at its line's new place.
    /// </summary>
    private static PageResult Mirror(PageResult page)
    {
        var xs = page.Lines.SelectMany(line => line.Polygon).Select(point => point.X)
            .Concat(page.Words.SelectMany(word => new[] { word.Box.X, word.Box.X + word.Box.Width }))
            .ToArray();
        var ys = page.Lines.SelectMany(line => line.Polygon).Select(point => point.Y)
            .Concat(page.Words.SelectMany(word => new[] { word.Box.Y, word.Box.Y + word.Box.Height }))
            .ToArray();
        if (xs.Length == 0 || ys.Length == 0)
        {
            return page;
        }
        var xSum = xs.Min() + xs.Max();
        var ySum = ys.Min() + ys.Max();
        // The flip is about the middle of everything measured. With x from 0 to 100, a point at 30
        // lands on 70.
        OcrPoint Flip(OcrPoint point) => new OcrPoint(xSum - point.X, ySum - point.Y);
        OcrBox FlipBox(OcrBox box) =>
            new OcrBox(xSum - (box.X + box.Width), ySum - (box.Y + box.Height), box.Width, box.Height);
        var mirrored = page.Lines
            .Select((line, index) => (Index: index,
                Line: new OcrLine(line.Text, line.Confidence, line.Polygon.Reverse().Select(Flip).ToList()),
                Centre: line.Polygon.Count == 0
                    ? 0
                    : (ySum - line.Polygon.Max(point => point.Y) + (ySum - line.Polygon.Min(point => point.Y))) / 2.0,
                Left: line.Polygon.Count == 0 ? 0 : xSum - line.Polygon.Max(point => point.X)))
            .OrderBy(entry => entry.Centre).ThenBy(entry => entry.Left)
            .ToArray();
        var movedTo = new Dictionary<int, int>(mirrored.Length);
        for (var position = 0; position < mirrored.Length; position++)
        {
            movedTo[mirrored[position].Index] = position;
        }
        var words = page.Words
            .Select(word => new OcrWord(
                word.Text,
                word.Confidence,
                movedTo.TryGetValue(word.LineIndex, out var moved) ? moved : word.LineIndex,
                FlipBox(word.Box),
                word.MeasuredBox is null ? null : FlipBox(word.MeasuredBox)))
            .OrderBy(word => word.LineIndex).ThenBy(word => word.Box.X)
            .ToArray();
        // The copy gets its own line and word lists, so the source page keeps its originals.
        return page with
        {
            Text = string.Join("\n", mirrored.Select(entry => entry.Line.Text)),
            Lines = mirrored.Select(entry => entry.Line).ToList(),
            Words = words
        };
    }

    /// <summary>
    /// The quarter turn the page's lines call for, if any, decided once per page and cached.
    /// </summary>
    public static PageTurn TurnOf(PageResult page)
    {
        // The turn is boxed because the table holds only reference types. Levelled, Upright and
        // the source-index mapping all read this one decision, so they stay consistent with each
        // other.
        return TurnCache.GetValue(page, static source => new StrongBox<PageTurn>(Detect(source))).Value;
    }

    /// <summary>Whether the page had to be turned to be read - the turn is not 0.</summary>
    public static bool WasTurned(PageResult page) => TurnOf(page).Degrees != 0;

    /// <summary>
    /// A turn the page's text did not confirm - it rests on a taught turn, edge agreement or the type's lean.
    /// </summary>
    public static bool TurnedOnAGuess(PageResult page)
    {
        var turn = TurnOf(page);
        return turn.Degrees != 0 && !turn.DirectionConfirmed;
    }

    /// <summary>
    /// One reading, over everything <see cref="TurnOf"/> is shown.
    /// </summary>
    /// <remarks>A page the operator turned is left exactly as turned.</remarks>
    private static PageTurn Detect(PageResult page)
    {
        // A page the operator turned is never turned again, even when its lines lie sideways.
        if (page.TurnedByOperator)
        {
            return PageTurn.None;
        }
        var rows = page.Lines
            .Where(line => !string.IsNullOrWhiteSpace(line.Text) && line.Polygon.Count > 0)
            .Select(line => (Text: line.Text,
                Left: line.Polygon.Min(point => point.X), Right: line.Polygon.Max(point => point.X),
                Top: line.Polygon.Min(point => point.Y), Bottom: line.Polygon.Max(point => point.Y)))
            .ToArray();
        var directed = rows
            .Where(line =>
            {
                double width = Math.Max(1, line.Right - line.Left);
                double height = Math.Max(1, line.Bottom - line.Top);
                // A line counts as directed when one side is at least twice the other, so a 40 by
                // 10 box qualifies and a 15 by 10 box does not. Both sides are floored at 1, so a
                // flat or zero-width polygon cannot divide into nothing.
                return Math.Max(width, height) >= Elongation * Math.Min(width, height);
            })
            .ToArray();
        // The page is turned only when at least 16 lines have a clear long axis and at least 85%
        // of those stand taller than wide. A mostly level page, or one with few lines, is left
        // alone.
        if (directed.Length < DirectedLinesNeeded
            || directed.Count(line => line.Bottom - line.Top > line.Right - line.Left) / (double)directed.Length
               < SidewaysShare)
        {
            return PageTurn.None;
        }
        var left = rows.Min(line => line.Left);
        var right = rows.Max(line => line.Right);
        var direction = DirectionEvidence(rows
            .Select(line => (line.Text, Along: right > left ? ((line.Left + line.Right) / 2.0 - left) / (right - left) : 0.5))
            .ToArray());
        PageTurn Decided(int degrees, bool confirmed) => new(degrees, confirmed);
        // Reading direction wins first: opening words averaging 0.1 along and closing words 0.9
        // give ((0.5 - 0.1) + (0.9 - 0.5)) / 2 = 0.4, past the 0.25 margin, so 90 degrees,
        // confirmed.
        if (direction is >= DirectionMargin) return Decided(90, true);       // opens at the top, closes at the bottom
        if (direction is <= -DirectionMargin) return Decided(270, true);
        if (page.TaughtTurnDegrees is 90 or 270) return Decided(page.TaughtTurnDegrees, false);
        var agreedEdge = StartEdgeAgreement(directed);
        var largest = LargestTypeLeads(directed);
        // Guesses come in a fixed order. Edge agreement is used only when it is not a tie and the
        // largest type points the same way. After that, any nonzero reading direction below the
        // margin decides. Otherwise the largest type decides on its own.
        return agreedEdge != 0 && agreedEdge == largest ? Decided(agreedEdge, false)
            : direction is { } readDirection && readDirection != 0 ? Decided(readDirection > 0 ? 90 : 270, false)
            : Decided(largest, false);
    }

    private static double? DirectionEvidence(IReadOnlyList<(string Text, double Along)> rows)
    {
        double opening = 0, closing = 0;
        var openers = 0;
        var closers = 0;
        foreach (var (text, along) in rows)
        {
            if (OpeningVocabulary().IsMatch(text))
            {
                opening += along;
                openers++;
            }
            if (ClosingVocabulary().IsMatch(text))
            {
                closing += along;
                closers++;
            }
        }
        double evidence = 0;
        var sides = 0;
        if (openers > 0)
        {
            // Opening words near the start of the across axis push the evidence positive, and
            // closing words near the far end push it positive too. Each side present adds one
            // share, so a page with only openers is judged on them alone.
            evidence += 0.5 - opening / openers;
            sides++;
        }
        if (closers > 0)
        {
            evidence += closing / closers - 0.5;
            sides++;
        }
        // Null means neither vocabulary matched, which is different from evidence that cancels out
        // to 0; the fallback in Detect treats the two differently.
        return sides == 0 ? null : evidence / sides;
    }

    /// <summary>
    /// Which edge the lines line up on: 90 when more bottoms agree than tops, 270 when more tops agree, 0 when
    /// they tie. The tolerance is two per cent of the page's height, and never less than four.
    /// </summary>
    private static int StartEdgeAgreement(IReadOnlyList<(string Text, int Left, int Right, int Top, int Bottom)> lines)
    {
        // Over a 1000-unit span the tolerance is 20; over 100 units it is held at the floor of 4.
        var tolerance = Math.Max(4.0,
            (lines.Max(line => line.Bottom) - lines.Min(line => line.Top)) * 0.02);
        var topAgreement = Agreement(lines.Select(line => (double)line.Top).ToList(), tolerance);
        var bottomAgreement = Agreement(lines.Select(line => (double)line.Bottom).ToList(), tolerance);
        return bottomAgreement > topAgreement ? 90
            : bottomAgreement < topAgreement ? 270
            : 0;
    }

    private static double Agreement(IReadOnlyList<double> edges, double tolerance)
    {
        var most = 0;
        foreach (var edge in edges)
        {
            // The score is the share of edges lying within tolerance of the best-supported edge.
            // The cost grows with the square of the line count. Callers pass only directed lines,
            // which number at least 16, so the count is never zero.
            most = Math.Max(most, edges.Count(other => Math.Abs(other - edge) <= tolerance));
        }
        return most / (double)edges.Count;
    }

    /// <summary>90 when the largest type lies in the left half of the picture, 270 when it lies in the right.</summary>
    private static int LargestTypeLeads(
        IReadOnlyList<(string Text, int Left, int Right, int Top, int Bottom)> lines)
    {
        // The widest line stands in for the largest type. A tie goes to the right half, giving
        // 270.
        var biggest = lines.MaxBy(line => line.Right - line.Left);
        var midpoint = (lines.Min(line => line.Left) + lines.Max(line => line.Right)) / 2.0;
        return (biggest.Left + biggest.Right) / 2.0 < midpoint ? 90 : 270;
    }

    /// <summary>
    /// Every readable line, aimed where a person's eye lands - elongation does not say which end leads.
    /// </summary>
    private static IReadOnlyList<TurnedLine> TurnLines(PageResult page, int degrees)
    {
        var points = page.Lines.SelectMany(line => line.Polygon).ToArray();
        if (points.Length == 0)
        {
            return Array.Empty<TurnedLine>();
        }
        var left = points.Min(point => point.X);
        var right = points.Max(point => point.X);
        var top = points.Min(point => point.Y);
        var bottom = points.Max(point => point.Y);
        // At 90 degrees, with left 0, top 0 and bottom 100, the point (10, 20) goes to (80, 10).
        // The turned picture keeps the same top-left corner, and its width becomes the old height.
        OcrPoint Map(OcrPoint point) => degrees == 90
            ? new OcrPoint(left + (bottom - point.Y), top + (point.X - left))
            : new OcrPoint(left + (point.Y - top), top + (right - point.X));
        return page.Lines
            .Select((line, sourceIndex) => new TurnedLine(sourceIndex,
                new OcrLine(line.Text, line.Confidence, line.Polygon.Select(Map).ToList()), 0, 0))
            .Select(entry => entry with
            {
                Centre = entry.Line.Polygon.Count == 0
                    ? 0
                    : entry.Line.Polygon.Average(point => (double)point.Y),
                Left = entry.Line.Polygon.Count == 0 ? 0 : entry.Line.Polygon.Min(point => point.X)
            })
            .OrderBy(entry => entry.Centre).ThenBy(entry => entry.Left)
            .ToArray();
    }

    /// <summary>
    /// The words of one line, each placed across the line's printed extent in proportion to where it sits in
    /// the line's text.
    /// </summary>
    private static IEnumerable<OcrWord> WordsAcross(OcrLine line, int index)
    {
        if (line.Polygon.Count == 0 || string.IsNullOrEmpty(line.Text))
        {
            yield break;
        }
        var left = line.Polygon.Min(point => point.X);
        var right = line.Polygon.Max(point => point.X);
        var top = line.Polygon.Min(point => point.Y);
        var height = Math.Max(1, line.Polygon.Max(point => point.Y) - top);
        var width = Math.Max(1.0, right - left);
        foreach (Match word in WordRun().Matches(line.Text))
        {
            // Word places follow character positions. For the text "ab cd" over width 100 starting
            // at 0, "cd" begins at index 3 and gets 60 to 100. Each box is at least 1 wide, and
            // every word takes the whole line height.
            var start = left + width * word.Index / line.Text.Length;
            var end = left + width * (word.Index + word.Length) / line.Text.Length;
            yield return new OcrWord(
                word.Value,
                line.Confidence,
                index,
                new OcrBox((int)Math.Round(start), top, Math.Max(1, (int)Math.Round(end - start)), height),
                null);
        }
    }

    /// <summary>
    /// Lines in reading order, every word placed across its own line's printed extent.
    /// </summary>
    private static PageResult Turn(PageResult page, int degrees)
    {
        var turned = TurnLines(page, degrees);
        if (turned.Count == 0)
        {
            // A page without any line points comes back as the very same instance.
            return page;
        }
        var lines = turned.Select(entry => entry.Line).ToArray();
        PageResult result = page with
        {
            Text = string.Join("\n", lines.Select(line => line.Text)),
            Lines = lines,
            // Word boxes are rebuilt from the turned lines rather than rotated. Only word text
            // survives, and measured boxes are dropped.
            Words = lines.SelectMany(WordsAcross).ToArray()
        };
        return result;
    }

    /// <summary>One line the turn sent where a person's eye lands - offered in <see cref="TurnLines"/> order, and
    /// its <see cref="SourceIndex"/> names the line as it was measured.</summary>
    private sealed record TurnedLine(int SourceIndex, OcrLine Line, double Centre, int Left);
}
