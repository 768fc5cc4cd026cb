namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Decides whether ink at a mark's place is a check box: its ink lies on a square outline the grid never sees, because OCR printed no form rule there. An outlined square carries ink along all four edges with bare surroundings.
/// </summary>
internal static class CheckboxDetector
{
    /// <summary>An edge is drawn when at least this share of its length is ink.</summary>
    internal const double EdgeInk = 0.78;

    /// <summary>Ink in the bands around a square at most this share keeps it standing alone.</summary>
    internal const double OutsideInk = 0.45;

    /// <summary>A round outline is read as a box when at least this share of its circle carries ink.</summary>
    internal const double RingInk = 0.85;

    /// <summary>
    /// Finds the form marks on a page that OCR saw no rule for: squares or rings of text size laid in the band of a word end, right after a word or just before one, that no word's characters are inside. Each hit comes back with the caption its reader finds for it.
    /// </summary>
    /// <param name="height">The page's text height from the caller; measured from the words when it is not given.</param>
    /// <remarks>
    /// Every spent unit of <paramref name="work"/> is budget, so several passes over one page share it by passing one in; when none is given, the search runs on a budget of its own.
    /// </remarks>
    public static IReadOnlyList<BoxedCaption> Detect(InkImage image, IReadOnlyList<OcrWord> words, int height = 0, CheckboxWork? work = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(words);

        // A caller's nonpositive height falls back to the words' median; a page with no lettered
        // word yields no boxes.
        height = height > 0 ? height : TextHeight(words);

        if (height <= 0)
        {
            return [];
        }

        // Without a shared budget the page gets one of its own.
        work ??= CheckboxWork.For(image, words, height);

        if (work.Stopped)
        {
            return [];
        }

        var boxes = FindBoxes(image, words, height, work);

        var captions = new List<BoxedCaption>();

        foreach (var box in boxes)
        {
            var caption = CaptionReader.Read(box, words, boxes, height);

            if (caption is not null)
            {
                captions.Add(caption);
            }
        }

        // Typed marks that overlap no drawn box and hold no word are read as well,
        // each from the side its caption lies on.
        var typed = TypedMarks.FindBoxes(image, words, height, work)
            .Where(box => boxes.All(drawn => drawn.Overlap(box) < 0.25) && !HasTextInside(box, words))
            .ToArray();

        foreach (var box in typed)
        {
            var caption = CaptionReader.Read(box, words, typed, height,
                CaptionReader.TypedSide(box, words, typed, height));
            if (caption is not null)
            {
                captions.Add(caption);
            }
        }

        // A budget spent during caption reading or the typed pass discards everything found so
        // far, so a page is never half read.
        return work.Stopped ? [] : captions;
    }

    /// <summary>True when most words of four or more letters stand at least half again as tall as wide, as the words of a page turned on its side do.</summary>
    internal static bool LieSideways(IReadOnlyList<OcrWord> words)
    {
        var letters = 0;
        var computing = 0;

        foreach (var word in words)
        {
            if (word.Box.Width <= 0 || word.Box.Height <= 0 || word.Text.Count(char.IsLetter) < 4)
            {
                continue;
            }

            letters++;

            // With a width of 20, a height of 30 or more counts as sideways.
            if (word.Box.Height >= 1.5 * word.Box.Width)
            {
                computing++;
            }
        }

        // Strictly more than half: 3 tall of 6 lettered words is not sideways, and no lettered
        // words is not either.
        return computing * 2 > letters;
    }

    /// <summary>The image's text height: the median height of the words that hold a letter.</summary>
    internal static int TextHeight(IReadOnlyList<OcrWord> words)
    {
        // A word with no letter in it is left out.
        var heights = words.Where(word => word.Text.Any(char.IsLetter) && word.Box.Height > 0)
                           .Select(word => word.Box.Height)
                           .Order()
                           .ToArray();

        // The upper median: heights 10, 12, 14, 20 give 14.
        return heights.Length is 0 ? 0 : heights[heights.Length / 2];
    }

    /// <summary>Yields the image's square and round marks found beside the ends of the text lines, the best-measured claiming its area over those it overlaps.</summary>
    internal static IReadOnlyList<MarkBox> FindBoxes(InkImage image, IReadOnlyList<OcrWord> words, int height, CheckboxWork? work = null)
    {
        work ??= CheckboxWork.For(image, words, height);
        var hits = new List<(MarkBox Box, double Score)>();

        // A search that runs out of budget ends the walk over all the remaining word ends.
        foreach (var (word, side) in CaptionEnds(words, height))
        {
            if (!SearchStrip(image, word.Box, side, height, work, hits))
            {
                break;
            }
        }

        if (work.Stopped)
        {
            return [];
        }

        var boxes = new List<MarkBox>();

        // Scores are rounded to one place so near-equal fits fall through to size, square before
        // round, then the strip score.
        foreach (var hit in hits.OrderByDescending(hit => Math.Round(ExactScore(image, hit.Box), 1))
                                .ThenByDescending(hit => hit.Box.Size)
                                .ThenBy(hit => hit.Box.Round)
                                .ThenByDescending(hit => hit.Score))
        {
            // The best-measured mark claims its area; another box measured over it is dropped.
            if (boxes.All(box => box.Overlap(hit.Box) < 0.25) && !HasTextInside(hit.Box, words))
            {
                boxes.Add(hit.Box);
            }
        }

        return boxes;
    }

    /// <summary>Yields each text line's word ends with the side a mark would lie on: -1 before a word whose left gap is wide, 1 after a word whose right gap is wide, a line's first and last words always counting.</summary>
    internal static IEnumerable<(OcrWord Word, int Side)> CaptionEnds(IReadOnlyList<OcrWord> words, int height)
    {
        var lines = words.Where(word => word.Text.Any(char.IsLetter)).GroupBy(word => word.LineIndex);

        foreach (var line in lines)
        {
            // The gap is a word's distance from its nearest neighbour, either way along the line.
            var ordered = line.OrderBy(word => word.Box.X).ToArray();

            for (var index = 0; index < ordered.Length; index++)
            {
                var word = ordered[index];

                // At text height 20, a gap of 12 pixels or more counts as wide.
                if (index is 0 || word.Box.X - (ordered[index - 1].Box.X + ordered[index - 1].Box.Width) >= 0.6 * height)
                {
                    yield return (word, -1);
                }

                if (index == ordered.Length - 1 || ordered[index + 1].Box.X - (word.Box.X + word.Box.Width) >= 0.6 * height)
                {
                    yield return (word, 1);
                }
            }
        }
    }

    /// <summary>Collects <paramref name="hits"/> along the strip at <paramref name="side"/> each word end; false when the page's budget ran out mid-strip.</summary>
    private static bool SearchStrip(InkImage image, OcrBox word, int side, int height, CheckboxWork work,
        List<(MarkBox Box, double Score)> hits)
    {
        // The marks' sizes span just over half a text height to above one.
        var minimum = Math.Max(6, (int)(0.55 * height));
        var maximum = (int)Math.Ceiling(1.3 * height);
        // How far the strip reaches away from the word, and how far it runs back over it.
        var far = (int)Math.Ceiling(1.2 * height);
        var depth = (int)Math.Ceiling(0.5 * height);
        var middle = word.Y + word.Height / 2.0;
        // The band can start a step short: a mark's top may sit a little above or below the word's middle.
        var slack = Math.Max(2, (int)(0.35 * height));

        for (var size = minimum; size <= maximum; size++)
        {
            int left, right;

            if (side >= 0)
            {
                // The band reaches back depth pixels over the word's end so a mark touching the
                // word is still tried.
                left = word.X + word.Width - depth - size;
                right = word.X + word.Width + far;
            }
            else
            {
                left = word.X - far - size;
                right = word.X + depth;
            }

            var top = (int)Math.Round(middle - size / 2.0);

            for (var y = top - slack; y <= top + slack; y++)
            {
                // The metered work is the band's width, in this loop's cells.
                if (!work.Spend(Math.Max(0L, (long)right - left + 1L)))
                {
                    return false;
                }

                for (var x = left; x <= right; x++)
                {
                    // Only a point with ink at it, or at the middle of a top edge starting there, is measured as a box's corner.
                    if (image.AreaInk(x, y, x + 1, y + 1) == 0 && image.AreaInk(x + size / 2, y, x + size / 2, y + 1) == 0)
                    {
                        continue;
                    }

                    if (!work.Spend(CheckboxWork.MeasureCost))
                    {
                        return false;
                    }

                    var hit = Measure(image, new MarkBox(x, y, size, false, false));
                    if (hit is not null)
                    {
                        if (!work.Spend(CheckboxWork.HitCost))
                        {
                            return false;
                        }
                        hits.Add(hit.Value);
                    }
                }
            }
        }

        return true;
    }

    /// <summary>Measures a box as a square, its four edges drawn and its surroundings bare, or failing that as a ring.</summary>
    private static (MarkBox Box, double Score)? Measure(InkImage image, MarkBox box)
    {
        var edges = EdgeScore(image, box);

        if (edges >= EdgeInk && OutsideScore(image, box) <= OutsideInk)
        {
            return (box, edges);
        }

        var ring = RingScore(image, box);
        // Written negated so a NaN score is rejected as well.
        if (!(ring >= RingInk))
        {
            return null;
        }

        // A ring is kept as a round box.
        return (box with { Round = true }, ring);
    }

    /// <summary>The least ink any of the box's four edges carries, each edge read on its outer line or the one inside it; reading stops once an edge falls below <see cref="EdgeInk"/>. A box at the image's border reads none.</summary>
    internal static double EdgeScore(InkImage image, MarkBox box)
    {
        // The inner line of each edge is read too, so a box must leave one pixel of room inside
        // the image.
        if (box.X < 1 || box.Y < 1 || box.Right >= image.Width - 1 || box.Bottom >= image.Height - 1)
        {
            return 0.0;
        }

        var edges = Math.Max(image.RowInk(box.Y, box.X, box.Right), image.RowInk(box.Y + 1, box.X, box.Right));

        // Each edge is read only while the least so far still clears the threshold, which saves
        // reads on failing boxes.
        if (edges >= EdgeInk) edges = Math.Min(edges, Math.Max(image.ColumnInk(box.X, box.Y, box.Bottom), image.ColumnInk(box.X + 1, box.Y, box.Bottom)));
        if (edges >= EdgeInk) edges = Math.Min(edges, Math.Max(image.RowInk(box.Bottom, box.X, box.Right), image.RowInk(box.Bottom - 1, box.X, box.Right)));
        if (edges >= EdgeInk) edges = Math.Min(edges, Math.Max(image.ColumnInk(box.Right, box.Y, box.Bottom), image.ColumnInk(box.Right - 1, box.Y, box.Bottom)));

        return edges;
    }

    /// <summary>The least ink of a square's four outer edges, or a round box's ring score.</summary>
    private static double ExactScore(InkImage image, MarkBox box)
    {
        if (!box.Round)
        {
            return Math.Min(Math.Min(image.RowInk(box.Y, box.X, box.Right), image.RowInk(box.Bottom, box.X, box.Right)),
                            Math.Min(image.ColumnInk(box.X, box.Y, box.Bottom), image.ColumnInk(box.Right, box.Y, box.Bottom)));
        }

        return RingScore(image, box);
    }

    /// <summary>How well a box reads as a ring: ink at the middles of its four sides, none at its corners, little on a circle a few pixels outside, scored by the share of its own circle that carries ink.</summary>
    internal static double RingScore(InkImage image, MarkBox box)
    {
        if (box.X < 4 || box.Y < 4 || box.Right >= image.Width - 4 || box.Bottom >= image.Height - 4)
        {
            // A box this close to the image's border is not read as a ring.
            return 0;
        }
        // Size 11 gives a radius of 5, the circle passing through the middles of the outer pixels.
        var radius = (box.Size - 1) / 2.0;
        var cx = (int)Math.Round(box.CenterX);
        var cy = (int)Math.Round(box.CenterY);

        // Ink at the four side middles and none at the corners tells a ring from a square before
        // the circle is sampled.
        if (image.AreaInk(cx, box.Y, cx, box.Y + 1) == 0
            || image.AreaInk(cx, box.Bottom - 1, cx, box.Bottom) == 0
            || image.AreaInk(box.X, cy, box.X + 1, cy) == 0
            || image.AreaInk(box.Right - 1, cy, box.Right, cy) == 0
            || new[] { (box.X, box.Y), (box.Right - 1, box.Y), (box.X, box.Bottom - 1), (box.Right - 1, box.Bottom - 1) }
                .Any(corner => image.AreaInk(corner.Item1, corner.Item2, corner.Item1 + 1, corner.Item2 + 1) > 0)
            || Circle(image, box, radius + 3, 0) > 0.15)
        {
            return 0;
        }

        return Circle(image, box, radius, 1);
    }

    /// <summary>The share of 32 points round the box's centre, at <paramref name="radius"/> give or take <paramref name="reach"/> pixels, that carry ink.</summary>
    private static double Circle(InkImage image, MarkBox box, double radius, int reach)
    {
        var inked = 0;

        for (var step = 0; step < 32; step++)
        {
            var angle = 2 * Math.PI * step / 32;

            for (var offset = -reach; offset <= reach; offset++)
            {
                var x = (int)Math.Round(box.CenterX + (radius + offset) * Math.Cos(angle));
                var y = (int)Math.Round(box.CenterY + (radius + offset) * Math.Sin(angle));

                if (image.AreaInk(x, y, x, y) > 0)
                {
                    inked++;
                    // A point counts once even when several offsets carry ink.
                    break;
                }
            }
        }

        return inked / 32.0;
    }

    /// <summary>How much ink lies around the box: of the four one-pixel bands three pixels outside it, the third least inked.</summary>
    internal static double OutsideScore(InkImage image, MarkBox box)
    {
        var left = box.X - 3;
        var top = box.Y - 3;
        var right = box.Right + 3;
        var bottom = box.Bottom + 3;

        return new[] { image.AreaInk(left, top, right, top + 1), image.AreaInk(left, bottom - 1, right, bottom),
                       image.AreaInk(left, top, left + 1, bottom), image.AreaInk(right - 1, top, right, bottom) }
            .Order().ElementAt(2);
    }

    /// <summary>True when a word of three or more characters, no wider than half again the box, is centred inside the box; a typed box ignores the tokens typed marks are made of.</summary>
    private static bool HasTextInside(MarkBox box, IReadOnlyList<OcrWord> words)
        => words.Any(word => word.Text.Trim().Length >= 3 && word.Box.Width <= 1.5 * box.Size
            && (!box.Typed || !TypedMarks.IsToken(word.Text))
            && word.Box.X + word.Box.Width / 2.0 is double wordH && wordH > box.X && wordH < box.Right
            && word.Box.Y + word.Box.Height / 2.0 is double wordV && wordV > box.Y && wordV < box.Bottom);
}

/// <summary>The work budget one page's box search spends; the search stops once it is spent, and checks for cancellation as it goes.</summary>
internal sealed class CheckboxWork
{
    /// <summary>The units one page's search may spend across all its passes.</summary>
    internal const long PageBudget = 1_000_000_000;

    /// <summary>The units each box measure costs.</summary>
    internal const int MeasureCost = 8;

    /// <summary>The units each box found costs.</summary>
    internal const int HitCost = 64;

    /// <summary>A page whose text height exceeds this share of its longer side is not searched.</summary>
    internal const double TallestTextShare = 0.1;

    public bool Stopped { get; private set; }

    /// <summary>What the search has spent so far.</summary>
    public long Spent => _spent;

    /// <summary>A work for <paramref name="image"/>, stopped up front when the page's words lie sideways or its text is too tall for the page.</summary>
    public static CheckboxWork For(InkImage image, IReadOnlyList<OcrWord> words, int height, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(words);

        var work = new CheckboxWork(PageBudget, height, cancellationToken);
        var extent = Math.Max(image.Width, image.Height);
        var lying = CheckboxDetector.LieSideways(words);

        // A work stopped here still is returned, so callers see it as spent before any search.
        if (lying || height > TallestTextShare * extent)
        {
            work.Stopped = true;
            EngineLog.Write($"Checkbox search skipped on a page whose words are no text lines ({EngineLogTerm.Word(lying ? "sideways" : "oversized")}, word height {height} px on a {extent} px page); its choice fields keep the reader's answer for a person.");
        }

        return work;
    }

    /// <summary>Charges <paramref name="units"/> to the budget; false once the page's whole budget is spent — the walk stops for good, charging nothing further for an already-lost page.</summary>
    public bool Spend(long units)
    {
        if (Stopped)
        {
            return false;
        }

        var before = _spent;
        _spent += units;

        // Cancellation is checked once every 64 K units.
        if (before >> 16 != _spent >> 16)
        {
            _cancellationToken.ThrowIfCancellationRequested();
        }

        if (_spent <= _budget)
        {
            return true;
        }

        // Stopped stays set, so every later charge fails at once and logs no more.
        Stopped = true;
        EngineLog.Write($"Checkbox search stopped on a page at its work budget ({_budget} units, word height {_height} px); the page is read as having no boxes and its choice fields keep the reader's answer for a person.");
        return false;
    }

    private readonly long _budget;
    private readonly int _height;
    private readonly CancellationToken _cancellationToken;
    private long _spent;

    /// <summary>A work of <paramref name="budget"/> units; the height is reported when the budget runs out.</summary>
    internal CheckboxWork(long budget, int height = 0, CancellationToken cancellationToken = default)
    {
        _budget = budget;
        _height = height;
        _cancellationToken = cancellationToken;
    }
}
