/*
 * Learn builds a spec from training examples, and Execute applies it to a document's pages. Learn
 * derives a value pattern from the answers and gathers candidate labels from the text around each
 * answer. It keeps only the labels whose own reads score well against those answers. Both Learn
 * and Execute go through Read, which finds the label line and then tries three places in turn: the
 * text after the label, the same-row line to its right, then the line below, using page-fraction
 * boxes. With a page prior the first non-null reading wins; without one, the readings are put to a
 * majority vote. Stamp hashes a spec into a short fingerprint.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

// The field read by its label: a learned label is found on exactly one OCR line, and the value is the single match of the learned shape after the label on that
// line, on the line to its right on the same row, or on the nearest line just below it. A label is kept only where its reads agree with the training answers
// at least four times as often as they disagree.
internal static class LabelRead
{
    // Two boxes share a row when their vertical overlap is at least this share of the shorter box's height.
    internal const double SameRow = 0.5;

    /// <summary>
    /// Each regex match operation may run at most 50 ms; Only turns a timeout into "no reading"
    /// instead of letting it throw.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(50);

    internal static string? Execute(LabelReadSpec spec, IReadOnlyList<PageResult> pages)
    {
        var shape = new Regex(spec.Pattern, RegexOptions.CultureInvariant, Limit);

        // With a page prior, pages are scanned in order and labels in spec order, which is
        // most-confirmed first, and the first reading found is returned.
        if (spec.Kind is { } kind)
        {
            foreach (var page in FieldPageEvidence.PagesOfKind(pages, kind))
            {
                foreach (var label in spec.Labels)
                {
                    var reading = Read(label, shape, page);
                    if (reading is not null)
                        return reading;
                }
            }

            return null;
        }

        // Without a prior, every label is read on every page and the readings are put to a vote,
        // so one stray label cannot decide the value alone.
        return Agreed(spec.Labels.SelectMany(label => pages.Select(page => Read(label, shape, page))));
    }

    // The reading a strict majority of the non-null readings agree on, compared by letters and digits only.
    private static string? Agreed(IEnumerable<string?> readings)
    {
        var present = readings.OfType<string>().ToList();
        if (present.Count == 0)
            return null;

        // A tie between the top groups still fails the check below, since neither holds more than
        // half. For example, 3 readings with 2 agreeing gives 4 > 3 and returns the first of those
        // two as written; 2 against 2 gives 4 <= 4 and returns null.
        var best = present.GroupBy(Key).OrderByDescending(group => group.Count()).First();
        if (best.Count() * 2 <= present.Count)
            return null;

        return best.First();
    }

    /// <summary>
    /// Upper-casing and dropping punctuation and spaces lets "ab-12" and "AB 12" count as the same
    /// reading.
    /// </summary>
    private static string Key(string value) =>
        new(value.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    // The first whole-word, case-insensitive occurrence of the label in the text, or -1.
    internal static int Where(string text, string label)
    {
        // Each miss restarts the search one character further on, so a label embedded in a longer
        // word does not hide a later whole-word hit.
        for (var at = text.IndexOf(label, StringComparison.OrdinalIgnoreCase); at >= 0; at = text.IndexOf(label, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            var end = at + label.Length;
            // The boundary test applies only where the label's own edge character is a letter or
            // digit. For example, "No" is found in "Invoice No: 5" but not inside "Nothing".
            var startsWord = at == 0 || !char.IsLetterOrDigit(label[0]) || !char.IsLetterOrDigit(text[at - 1]);
            var endsWord = end >= text.Length || !char.IsLetterOrDigit(label[label.Length - 1]) || !char.IsLetterOrDigit(text[end]);
            if (startsWord & endsWord)
                return at;
        }

        return -1;
    }

    private static string? Read(string label, Regex shape, PageResult page)
    {
        // Box divides by the page's pixel size, so pages without a positive size are skipped
        // before any geometry is used.
        if (page.PixelWidth <= 0 || page.PixelHeight <= 0)
            return null;

        var found = page.Lines
            .Select((line, index) => (Line: line, Index: index))
            .Where(item => Where(item.Line.Text, label) >= 0)
            .ToList();
        // A label seen on zero lines or on several lines gives no reading, because it would be
        // unclear which occurrence the value belongs to.
        if (found.Count != 1)
            return null;

        var (labelLine, labelIndex) = found[0];
        var at = Where(labelLine.Text, label);

        // Only the text after the label is searched, and it must hold exactly one match. Two
        // candidates there fall through to the neighbouring lines rather than picking one.
        var inline = Only(shape, labelLine.Text.Substring(at + label.Length));
        if (inline is not null)
            return inline;

        if (Box(labelLine, page) is not { } labelBox)
            return null;

        var right = Right(page, labelIndex, labelBox);
        if (right is not null)
        {
            var beside = Only(shape, right.Text);
            if (beside is not null)
                return beside;
        }

        // A line counts as below the label when its top is at or past the label's vertical middle
        // and its top lies less than 6% of the page height under the label's bottom. It must also
        // overlap the label horizontally, with 2% of the page width of slack on each side. The
        // closest such line by top wins.
        var below = page.Lines
            .Select((line, index) => (Line: line, Index: index, Box: Box(line, page)))
            .Where(item => item.Index != labelIndex
                && item.Box is { } box
                && box.Top >= labelBox.Top + (labelBox.Bottom - labelBox.Top) / 2
                && box.Top - labelBox.Bottom < 0.06
                && box.Left < labelBox.Right + 0.02
                && box.Right > labelBox.Left - 0.02)
            .OrderBy(item => item.Box!.Value.Top)
            .FirstOrDefault();

        // When no line qualifies, FirstOrDefault yields a default tuple whose Line is null.
        return below.Line is not null ? Only(shape, below.Line.Text) : null;
    }

    // The nearest line starting right of the box on the same row.
    private static OcrLine? Right(PageResult page, int index, (double Left, double Top, double Right, double Bottom) from) =>
        page.Lines
            .Select((line, at) => (Line: line, At: at, Box: Box(line, page)))
            .Where(item => item.At != index
                && item.Box is { } box
                && box.Left >= from.Right - 0.005
                && OnRow(box, from))
            .OrderBy(item => item.Box!.Value.Left)
            .Select(item => item.Line)
            .FirstOrDefault();

    // The nearest line ending left of the box on the same row.
    private static OcrLine? Left(PageResult page, int index, (double Left, double Top, double Right, double Bottom) from) =>
        page.Lines
            .Select((line, at) => (Line: line, At: at, Box: Box(line, page)))
            .Where(item => item.At != index
                && item.Box is { } box
                && box.Right <= from.Left + 0.005
                && OnRow(box, from))
            .OrderByDescending(item => item.Box!.Value.Right)
            .Select(item => item.Line)
            .FirstOrDefault();

    private static bool OnRow((double Left, double Top, double Right, double Bottom) a, (double Left, double Top, double Right, double Bottom) b)
    {
        // For example, heights of 0.02 and 0.03 with an overlap of 0.012 give 0.012 >= 0.5 × 0.02,
        // so the boxes share a row. The height check rejects zero-height boxes.
        var overlap = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
        var height = Math.Min(a.Bottom - a.Top, b.Bottom - b.Top);
        return height > 0 && overlap >= SameRow * height;
    }

    // The value of the only match of the shape in the text, or null when there is none, more than one, or the match times out.
    private static string? Only(Regex shape, string text)
    {
        try
        {
            var matches = shape.Matches(text);
            // The pattern must define a group named "value". The lookarounds and other text around
            // that group are dropped, and its value is trimmed.
            return matches.Count == 1 ? matches[0].Groups["value"].Value.Trim() : null;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    // The line's bounding box as fractions of the page size.
    private static (double Left, double Top, double Right, double Bottom)? Box(OcrLine line, PageResult page)
    {
        // Fewer than three points cannot describe an area, so such lines get no box and are left
        // out of the geometry checks. For example, X from 100 to 500 on a 1000-pixel-wide page
        // gives Left 0.1 and Right 0.5.
        if (line.Polygon.Count >= 3)
        {
            return (
                (double)line.Polygon.Min(p => p.X) / page.PixelWidth,
                (double)line.Polygon.Min(p => p.Y) / page.PixelHeight,
                (double)line.Polygon.Max(p => p.X) / page.PixelWidth,
                (double)line.Polygon.Max(p => p.Y) / page.PixelHeight);
        }

        return null;
    }

    internal static LabelReadSpec? Learn(IReadOnlyList<SearchExample> train, string kind, FieldPagePrior? pages = null)
    {
        var answers = train
            .Select(example => example.Answer.Trim())
            .Where(answer => answer.Length > 0)
            .ToList();

        // The value pattern comes from the first case that applies: the fixed date forms for the
        // "date" kind, the learned field shape's skeletons, or a generic code shape. If none
        // applies, Learn yields no spec.
        var fieldShape = FieldShape.Learn(answers);
        string value;
        if (kind.Trim().Equals("date", StringComparison.OrdinalIgnoreCase))
        {
            value = @"\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}|\d{4}-\d{2}-\d{2}|[A-Za-z]{3,9}\.? \d{1,2},? \d{4}|\d{1,2}[ -][A-Za-z]{3}[ -]\d{2,4}";
        }
        else if (fieldShape is not null)
        {
            value = string.Join("|", fieldShape.Skeletons.Select(Skeleton));
        }
        else if (answers.Count > 0
            && answers.Count(answer => answer.Any(char.IsDigit) && !answer.Contains(' ')) * 5 >= answers.Count * 4)
        {
            value = @"[A-Za-z0-9][A-Za-z0-9/-]*\d[A-Za-z0-9/-]*";
        }
        else
        {
            return null;
        }

        // The lookarounds stop a match from starting or ending inside a longer run of letters and
        // digits, so a value is never cut out of a bigger token.
        var pattern = "(?<![A-Za-z0-9])(?<value>" + value + ")(?![A-Za-z0-9])";

        IReadOnlyList<PageResult> PagesOf(SearchExample example) =>
            pages is not null ? FieldPageEvidence.PagesOfKind(example.AllPages, pages) : example.AllPages;

        // Keys compare case-insensitively, and the spelling seen first is the one kept. Distinct
        // makes each label count at most once per example.
        var counts = new Dictionary<string, (string Label, int Count)>(StringComparer.OrdinalIgnoreCase);
        foreach (var example in train)
        {
            var answer = example.Answer.Trim();
            if (answer.Length == 0)
                continue;

            foreach (var label in LabelsOf(PagesOf(example), answer, kind).Distinct(StringComparer.OrdinalIgnoreCase))
                counts[label] = counts.TryGetValue(label, out var seen) ? (seen.Label, seen.Count + 1) : (label, 1);
        }

        var regex = new Regex(pattern, RegexOptions.CultureInvariant, Limit);
        var kept = new List<(string Label, int Count)>();
        // A label must have been found near the answer in at least two examples before it is
        // tested.
        foreach (var candidate in counts.Values.Where(item => item.Count >= 2))
        {
            var right = 0;
            var wrong = 0;
            foreach (var example in train)
            {
                // Each candidate is scored the same way Execute would read it: first hit when
                // there is a page prior, majority vote otherwise.
                var reading = pages is null
                    ? Agreed(PagesOf(example).Select(page => Read(candidate.Label, regex, page)))
                    : PagesOf(example).Select(page => Read(candidate.Label, regex, page)).FirstOrDefault(read => read is not null);

                if (reading is null)
                    continue;

                // A reading from an example with a blank answer always counts as wrong.
                if (example.Answer.Trim().Length > 0 && example.Answers(reading, kind))
                    right++;
                else
                    wrong++;
            }

            // For example, 8 right and 2 wrong passes (8 >= 8), while 8 right and 3 wrong fails (8
            // < 12).
            if (right > 0 && right >= 4 * wrong)
                kept.Add((candidate.Label, right));
        }

        if (kept.Count == 0)
            return null;

        return new LabelReadSpec(
            [.. kept.OrderByDescending(item => item.Count).ThenBy(item => item.Label, StringComparer.Ordinal).Select(item => item.Label)],
            pattern)
        {
            Kind = pages
        };
    }

    // Candidate labels around the first line that holds the answer: the last one to three words before it, the line above, and the line to its left.
    private static IEnumerable<string> LabelsOf(IReadOnlyList<PageResult> pages, string answer, string kind)
    {
        foreach (var page in pages)
        {
            for (var index = 0; index < page.Lines.Count; index++)
            {
                var text = page.Lines[index].Text;
                if (RuleSearch.Locate(text, answer, kind) is not { } found)
                    continue;

                // Trailing separator characters are stripped before splitting into words. For
                // example, "Invoice No.: 12345" gives "Invoice No", which yields the labels "No"
                // and "Invoice No". A one- to three-word label is kept only if it is 2 to 30
                // characters long and contains a letter.
                var before = text.Substring(0, found.Item1).Trim().TrimEnd(':', '#', '.', '-').Trim();
                var words = before.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                for (var take = 1; take <= Math.Min(3, words.Length); take++)
                {
                    var label = string.Join(' ', words[^take..]);
                    if (label.Length is >= 2 and <= 30 && Regex.IsMatch(label, @"\p{L}"))
                        yield return label;
                }

                if (index > 0)
                {
                    var above = page.Lines[index - 1].Text.Trim();
                    // The line above and the line to the left are kept only if they contain no
                    // numeric characters, so value lines are not taken for labels.
                    if (above.Length is >= 2 and <= 30 && Regex.IsMatch(above, @"^\P{N}*$"))
                        yield return above;
                }

                // The line to the left is tried only when the answer starts its own line, since
                // otherwise the words before it already serve as the label.
                if (before.Length == 0 && page.PixelWidth > 0 && page.PixelHeight > 0 && Box(page.Lines[index], page) is { } box)
                {
                    var left = Left(page, index, box)?.Text.Trim();
                    if (left is { Length: >= 2 and <= 30 } && Regex.IsMatch(left, @"^\P{N}*$"))
                        yield return left;
                }

                // Enumeration stops at the first line holding the answer, across all pages, so
                // each example contributes labels from one spot only.
                yield break;
            }
        }
    }

    /// <summary>
    /// '9' becomes a digit, 'A' a letter, and a space optional whitespace; any other character is
    /// matched literally. For example, "AA.99" becomes "[A-Za-z][A-Za-z]\.\d\d".
    /// </summary>
    private static string Skeleton(string skeleton) =>
        string.Concat(skeleton.Select(c => c switch
        {
            '9' => @"\d",
            'A' => "[A-Za-z]",
            ' ' => @"\s?",
            _ => Regex.Escape(c.ToString())
        }));

    internal static string Stamp(LabelReadSpec spec)
    {
        var prior = spec.Kind;
        // The pattern, the labels in their order, and the prior's occurrence and words are all
        // part of the hash, so changing any of them changes the stamp.
        var text = spec.Pattern
            + "\u001E"
            + string.Join("\u001F", spec.Labels)
            + (prior is not null ? "\u001E" + prior.Occurrence + "\u001F" + string.Join("\u001F", prior.Words) : "");
        // The result keeps the first 16 hex characters of the SHA-256 digest, which is 64 bits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16);
    }
}
