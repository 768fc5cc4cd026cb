/*
 * Turns a case's lines into string atoms for the recognizer, in three forms: per-line signals from
 * Of, a candidate atom set from Candidates, and a fixed vector of numeric facts from Facts. Lines
 * for which picture.IsOurs returns true are handled apart: Of and Candidates skip their words, and
 * Facts counts them. Every path works from the same pieces. Words and whitespace tokens come from
 * each line, AmountShape and Value read amounts, Identifier matches pick up reference numbers, and
 * Place buckets each line by its centre. The structural atoms in AddStructure compare amounts and
 * identifiers across all pages at once.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Turns a case (the lines of a document, each with where it sits and how tall it is)
/// into the atoms the recognizer classifies.
///
/// Everything it produces is a string, so the model can treat all of them alike.
/// Some atoms describe the relation between lines rather than what any one line
/// says: an amount that cancels another one is such a signal.
/// </summary>
public static partial class CaseSignals
{
    /// <summary>
    /// Character limit for a "short" line: it gates the word-pair phrases in Of and the
    /// shortLineShare fact.
    /// </summary>
    private const int ShortLine = 40;

    /// <summary>The lowercased words of two or more letters in a text.</summary>
    public static List<string> Words(string text)
    {
        List<string> words = [];
        // Only runs of two or more ASCII letters count, so "Inv No: A1" gives ["inv", "no"] and
        // the lone A of A1 is dropped.
        foreach (Match match in WordPattern().Matches(text))
        {
            words.Add(match.Value.ToLowerInvariant());
        }
        return words;
    }

    /// <summary>POS, NEG or ZERO for a token that reads as an amount, otherwise null.</summary>
    public static string? AmountShape(string token)
    {
        string trimmed = token.Trim();
        // The pattern needs exactly two decimals, so "12.5" and "1200" are not amounts, while
        // "1234.50", "(1,234.50)" and "$5.00-" are.
        if (!AmountPattern().IsMatch(trimmed))
        {
            return null;
        }
        // && binds tighter than ||, so a token is negative if it holds any minus or is wrapped in
        // both parentheses.
        bool negative = trimmed.Contains('-') || trimmed.StartsWith('(') && trimmed.EndsWith(')');
        // Every character but digits and dots is stripped before parsing, so "(1,234.50)" parses
        // as 1234.5 and the sign comes only from the flag above.
        if (!double.TryParse(NonNumber().Replace(trimmed, ""), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double value))
        {
            return null;
        }
        // A zero amount is ZERO whatever its sign marks, so "(0.00)" is not NEG.
        if (value == 0)
        {
            return "ZERO";
        }
        return negative ? "NEG" : "POS";
    }

    /// <summary>
    /// The letter prefix or suffix of a number-like token, such as PRV87466-2,
    /// or null when the token has none.
    /// </summary>
    public static string? NumberShape(string token)
    {
        // Tokens under five characters, without digits, or made only of digits and the punctuation
        // ",.-/$():" carry no letters to report.
        if (token.Length < 5 || !token.Any(char.IsDigit) || PlainNumber().IsMatch(token))
        {
            return null;
        }
        // A prefix wins over a suffix: "PRV87466-2" gives "pre:PRV", and "87466AB" falls through
        // to "suf:AB"; a letter run longer than six before the digits matches neither.
        Match start = NumberStart().Match(token);
        if (start.Success)
        {
            return "pre:" + start.Groups[1].Value.ToUpperInvariant();
        }
        Match end = NumberEnd().Match(token);
        return end.Success ? "suf:" + end.Groups[1].Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// One case: its words, where they sit, their shapes and how its pages relate.
    /// </summary>
    public static List<string> Of(
        CaseDocument document,
        JobPicture picture,
        CaseSignalOptions? options = null)
    {
        // With no options every signal family is produced.
        options ??= CaseSignalOptions.All;
        List<string> signals = new(512);
        HashSet<string> first = new(StringComparer.Ordinal);

        // Pages without lines are dropped before the cap, so page letters and the page count refer
        // only to the kept, non-empty pages.
        List<CasePage> pages = document.Pages
            .Where(static page => page.Lines.Count > 0)
            .Take(options.MaxPages)
            .ToList();

        for (var index = 0; index < pages.Count; index++)
        {
            IReadOnlyList<CaseLine> lines = pages[index].Lines;
            // Baseline for the BIG signal; it is computed per page.
            double top = MedianHeight(lines);
            // A single page is F, since index 0 is tested first; two pages are F then E.
            char page = index == 0 ? 'F' : index == pages.Count - 1 ? 'E' : 'M';
            HashSet<string> numbers = new(StringComparer.Ordinal);

            for (var i = 0; i < lines.Count; i++)
            {
                CaseLine line = lines[i];
                List<string> words = Words(line.Text);
                (char vertical, char horizontal) = Place(line);
                string where = $"{page}{vertical}{horizontal}";

                // For a line that passes IsOurs, only the US markers are emitted, and its words,
                // phrases, shapes and identifiers are left out of the signals.
                if (picture.IsOurs(words))
                {
                    signals.Add("US");
                    // Without Place, such a line yields the bare "US" only.
                    if (!options.Place)
                    {
                        continue;
                    }
                    signals.Add(where + "|US");
                    if (i > 0)
                    {
                        // The last two words of the line above, which often label the block
                        // holding our own name.
                        foreach (string word in Words(lines[i - 1].Text).TakeLast(2))
                        {
                            signals.Add("USafter|" + word);
                        }
                    }
                    continue;
                }

                // Each word is emitted bare and, with Place, again prefixed by its
                // page/vertical/horizontal code such as "FTL|invoice".
                foreach (string word in words)
                {
                    signals.Add(word);
                    if (options.Place)
                    {
                        signals.Add(where + "|" + word);
                    }
                }

                // Two words on a short line are usually a label and its value.
                if (line.Text.Length <= ShortLine && words.Count >= 2)
                {
                    for (var k = 0; k + 1 < words.Count; k++)
                    {
                        string phrase = words[k] + "_" + words[k + 1];
                        signals.Add(phrase);
                        if (options.Place)
                        {
                            // The placed phrase keeps page and vertical band but drops the
                            // left/right letter.
                            signals.Add($"{page}{vertical}|{phrase}");
                        }
                    }
                }

                // Example: with a page median of 10 and a line height of 15, 15 > 14 so every word
                // of the line also yields BIG|word.
                if (options.Place && top > 0 && line.Height > 1.4 * top)
                {
                    foreach (string word in words)
                    {
                        signals.Add("BIG|" + word);
                    }
                }

                if (options.Shapes)
                {
                    AddShapes(signals, line.Text, words, i > 0 ? lines[i - 1].Text : null);
                }

                // Identifiers are matched on the uppercased text and gathered per page to compare
                // with the first page.
                foreach (Match match in Identifier().Matches(line.Text.ToUpperInvariant()))
                {
                    numbers.Add(match.Value);
                }
            }

            // The first page's set is kept even when PageRelations is off; each later page gets
            // one atom telling whether it repeats any first-page identifier.
            if (index == 0)
            {
                first = numbers;
            }
            else if (options.PageRelations)
            {
                signals.Add(numbers.Overlaps(first)
                    ? "later:sameNumber"
                    : "later:newNumbers");
            }
        }

        if (options.PageRelations)
        {
            // The count is of the kept pages, so it is bounded by MaxPages.
            signals.Add(pages.Count switch { <= 1 => "pages:1", 2 => "pages:2", _ => "pages:3+" });
        }

        return signals;
    }

    /// <summary>
    /// Candidate atoms from the lines that are not our own: amounts and what
    /// precedes them, number shapes, capitalised headings, sign marks, the words
    /// that open and close a page, short labels and the structural relations.
    /// </summary>
    public static HashSet<string> Candidates(CaseDocument document, JobPicture picture)
    {
        HashSet<string> found = new(StringComparer.Ordinal);
        // Unlike Of, pages here are not capped by MaxPages.
        List<CasePage> pages = document.Pages.Where(static page => page.Lines.Count > 0).ToList();
        for (var index = 0; index < pages.Count; index++)
        {
            IReadOnlyList<CaseLine> lines = pages[index].Lines;
            for (var i = 0; i < lines.Count; i++)
            {
                CaseLine line = lines[i];
                List<string> words = Words(line.Text);
                // Skipped lines still advance i, so the opens/closes positions below count own
                // lines too.
                if (picture.IsOurs(words))
                {
                    continue;
                }

                (char vertical, char horizontal) = Place(line);
                // The last words of this line and of the line above: where a label
                // for an amount usually sits.
                List<string> context = [.. words.TakeLast(2)];
                if (i > 0)
                {
                    // The line above contributes its last two words even if it is one of our own
                    // lines.
                    context.AddRange(Words(lines[i - 1].Text).TakeLast(2));
                }

                // Tokens come from whitespace splitting, so "$ 5.00" is read as "$" and "5.00".
                foreach (string token in SpaceSplit().Split(line.Text))
                {
                    string? shape = AmountShape(token);
                    if (shape is not null)
                    {
                        found.Add("c:amount:" + shape);
                        found.Add($"c:amount:{shape}@{vertical}{horizontal}");
                        // Example: "Balance Due" above "Amount 50.00" gives c:amount>POS,
                        // c:balance>POS and c:due>POS.
                        foreach (string word in context)
                        {
                            found.Add("c:" + word + ">" + shape);
                        }
                    }

                    string? numberShape = NumberShape(token);
                    if (numberShape is not null)
                    {
                        found.Add("c:" + numberShape);
                    }

                    // A heading written in capitals.
                    if (token.Length >= 4 && token.All(char.IsLetter) && token.ToUpperInvariant() == token)
                    {
                        // char.IsLetter accepts non-ASCII letters, so capitalised headings in any
                        // script qualify.
                        found.Add("c:caps:" + token.ToLowerInvariant());
                    }

                    // A figure marked by a trailing minus or an opening parenthesis.
                    if (token.Length > 2 && (token.EndsWith("-", StringComparison.Ordinal) || token.StartsWith('(')) &&
                        token.Any(char.IsDigit))
                    {
                        // Only a leading parenthesis is required here, unlike AmountShape, which
                        // needs both.
                        found.Add("c:signmark");
                    }
                }

                // The head and the end of the page are where a banner and a footer sit.
                if (i < 3)
                {
                    // The first three lines of each page; on a page of three lines or fewer, each
                    // line is both an opener and a closer.
                    foreach (string word in words)
                    {
                        found.Add("c:opens:" + word);
                    }
                }
                // The last three lines of each page, counted the same way.
                if (i >= lines.Count - 3)
                {
                    foreach (string word in words)
                    {
                        found.Add("c:closes:" + word);
                    }
                }
                // Example: a line reading "Invoice Date" gives c:label:invoice_date.
                if (words.Count is >= 1 and <= 3)
                {
                    found.Add("c:label:" + string.Join('_', words));
                }
            }
        }

        // The structural atoms share this set and are added after the per-line ones.
        AddStructure(found, document, picture);
        return found;
    }

    /// <summary>
    /// The relation atoms: amounts that cancel, sum to zero or repeat, and
    /// identifiers that share a shape or extend one another.
    /// </summary>
    private static void AddStructure(
        HashSet<string> found,
        CaseDocument document,
        JobPicture picture)
    {
        // Every line of every page, own lines included, feeds the relation atoms.
        List<CaseLine> all = document.Pages.SelectMany(static page => page.Lines).ToList();
        List<double> amounts = [];
        foreach (CaseLine line in all)
        {
            foreach (string cue in SpaceSplit().Split(line.Text))
            {
                double? value = Value(cue);
                if (value is { } amount)
                {
                    amounts.Add(amount);
                }
            }
        }

        List<double> nonZero = amounts.Where(static value => value != 0).ToList();
        // Matching uses exact double equality, e.g. -125.00 pairs with 125.00.
        if (nonZero.Any(value => value < 0 && nonZero.Contains(-value)))
        {
            found.Add("c:s:cancels");
        }
        // Rounding to cents absorbs floating-point noise; a case whose amounts are all zero also
        // gets this atom.
        if (amounts.Count > 0 && Math.Round(amounts.Sum(), 2) == 0)
        {
            found.Add("c:s:sumsToZero");
        }
        // A zero printed alongside at least one nonzero amount.
        if (nonZero.Count > 0 && amounts.Any(static value => value == 0))
        {
            found.Add("c:s:zeroBesideAmounts");
        }
        // Amounts were found, but every one is zero.
        if (nonZero.Count == 0 && amounts.Count > 0)
        {
            found.Add("c:s:onlyZeros");
        }

        // One amount printed several times: a total restated, or a running figure.
        Dictionary<double, int> repeats = nonZero.GroupBy(static value => Math.Round(Math.Abs(value), 2))
            .ToDictionary(static group => group.Key, static group => group.Count());
        // Groups are by rounded magnitude, so 50.00, -50.00 and 50.00 form one group of three and
        // give both oneAmount and amountRepeats.
        if (repeats.Count == 1)
        {
            found.Add("c:s:oneAmount");
        }
        // Three or more printings of one magnitude count as a repeat.
        if (repeats.Count > 0 && repeats.Values.Max() >= 3)
        {
            found.Add("c:s:amountRepeats");
        }

        // Money in against money out.
        if (nonZero.Count >= 2)
        {
            // Inflow sums the positives and outflow the negated negatives, so both are
            // non-negative.
            double inflow = nonZero.Where(static value => value > 0).Sum();
            double outflow = -nonZero.Where(static value => value < 0).Sum();
            // Balances when they differ by under 1% of the larger: in 100.00 and out 99.50 differ
            // by 0.50 < 1.00.
            if (outflow > 0 && Math.Abs(inflow - outflow) < 0.01 * Math.Max(inflow, outflow))
            {
                found.Add("c:s:balances");
            }
            if (outflow > inflow)
            {
                found.Add("c:s:moreOutThanIn");
            }
        }

        // The identifiers of the case, grouped by their shape.
        List<string> numbers = all
            .SelectMany(static line => Identifier().Matches(line.Text.ToUpperInvariant())
                .Select(static match => match.Value))
            .ToList();
        // Identifiers are deduplicated first, so a number printed twice does not make a pair by
        // itself.
        List<IGrouping<string, string>> byShape = numbers.Distinct(StringComparer.Ordinal)
            .GroupBy(IdentifierShape)
            .ToList();
        foreach (IGrouping<string, string> group in byShape)
        {
            found.Add("c:idshape:" + group.Key);
            // Two distinct identifiers such as "PRV87466" and "PRV91234" share the shape
            // "AAA99999".
            if (group.Count() >= 2)
            {
                found.Add("c:s:twoOfShape:" + group.Key);
            }
        }

        // Several numbers of one shape, and a number that extends another.
        if (byShape.Any(static group => group.Count() >= 2))
        {
            found.Add("c:s:twoNumbersOneShape");
        }
        List<string> distinct = numbers.Distinct(StringComparer.Ordinal).ToList();
        // Example: "87466" and "87466-2" both present gives numberExtended; the check compares
        // every pair of distinct identifiers.
        if (distinct.Any(number => distinct.Any(other =>
            other != number && number.StartsWith(other, StringComparison.Ordinal))))
        {
            found.Add("c:s:numberExtended");
        }

        // The word that follows a number.
        foreach (CaseLine line in all)
        {
            // Only the first match per line counts, and the text is not uppercased, so the letter
            // prefix must already be in capitals: "PO12345 - Freight" gives afterNumber:freight.
            Match? after = AfterNumber().Match(line.Text);
            if (after is { Success: true })
            {
                found.Add("c:s:afterNumber:" + after.Groups[1].Value.ToLowerInvariant());
            }
        }

        // A number shape this firm usually sends, missing from this case.
        foreach (string shape in picture.UsualNumberShapes)
        {
            // Each usual shape that no identifier here produces yields one missingUsual atom.
            if (byShape.All(group => group.Key != shape))
            {
                found.Add("c:s:missingUsual:" + shape);
            }
        }

        // Set when IsOurs holds for no line of the case.
        if (!all.Any(line => picture.IsOurs(Words(line.Text))))
        {
            found.Add("c:s:notAddressedToUs");
        }
        // Counts lines holding at least one amount token; with no amounts at all the count is
        // zero, so this atom is also added then.
        if (all.Count(line => amounts.Count > 0 && SpaceSplit().Split(line.Text)
            .Any(static token => AmountShape(token) is not null)) <= 2)
        {
            found.Add("c:s:fewAmountLines");
        }
    }

    /// <summary>The shapes of every identifier in the document.</summary>
    public static HashSet<string> NumberShapes(CaseDocument document)
    {
        // Same identifier matching as AddStructure, reduced to shapes over all pages.
        return document.Pages.SelectMany(static page => page.Lines)
            .SelectMany(static line => Identifier().Matches(line.Text.ToUpperInvariant())
                .Select(static match => IdentifierShape(match.Value)))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// The same number with every digit replaced by a nine and every letter by an A,
    /// so that two numbers of one kind read the same.
    /// </summary>
    public static string IdentifierShape(string number)
    {
        StringBuilder builder = new();
        foreach (char ch in number)
        {
            // Example: "PRV87466-2" becomes "AAA99999-9"; separators such as '-' are kept.
            builder.Append(char.IsDigit(ch) ? '9' : char.IsLetter(ch) ? 'A' : ch);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Names for the vector Facts returns; the two must stay in step, entry for entry, when a fact
    /// is added or reordered.
    /// </summary>
    public static readonly IReadOnlyList<string> FactNames =
    [
        "pages", "lines", "characters", "amounts", "negativeAmounts", "negativeShare",
        "largestAmount", "hasTotal", "totalNegative", "totalZero", "lastTotal",
        "largestTotal", "trailingMinus", "bracketedAmounts", "shortLineShare",
        "topHeight", "ourLines", "laterPagesSharedNumbers"
    ];

    /// <summary>The numeric facts of a case, in the order of <see cref="FactNames"/>.</summary>
    public static double[] Facts(CaseDocument document, JobPicture picture)
    {
        // Every line of every page, including own lines and all pages, with no MaxPages cap.
        List<CaseLine> lines = document.Pages.SelectMany(static page => page.Lines).ToList();
        List<double> amounts = [];
        List<double> totals = [];
        var trailingMinus = 0;
        var bracketed = 0;
        var shortLines = 0;
        var ours = 0;
        double topHeight = 0;

        for (var i = 0; i < lines.Count; i++)
        {
            string text = lines[i].Text;
            if (text.Length <= ShortLine)
            {
                shortLines++;
            }
            // Here the line's top edge Y is tested, not its centre as in Place; the tallest such
            // line gives topHeight.
            if (lines[i].Y < 0.3)
            {
                topHeight = Math.Max(topHeight, lines[i].Height);
            }
            if (picture.IsOurs(Words(text)))
            {
                ours++;
            }
            // Counts lines, not tokens, that hold a figure ending in ".dd-".
            if (TrailingMinus().IsMatch(text))
            {
                trailingMinus++;
            }
            if (Bracketed().IsMatch(text))
            {
                bracketed++;
            }
            foreach (string cue in SpaceSplit().Split(text))
            {
                double? value = Value(cue);
                if (value is { } amount)
                {
                    amounts.Add(amount);
                }
            }
            // A total label disqualified by a line-item word such as "Subtotal" or "Total paid" is
            // ignored.
            if (TotalLabel().IsMatch(text) && !NotATotal().IsMatch(text))
            {
                // Amounts on the label line and up to two lines below count as totals; labels
                // within three lines of each other add the same lines' amounts more than once.
                for (var j = i; j < Math.Min(i + 3, lines.Count); j++)
                {
                    foreach (string cue in SpaceSplit().Split(lines[j].Text))
                    {
                        double? value = Value(cue);
                        if (value is { } amount)
                        {
                            totals.Add(amount);
                        }
                    }
                }
            }
        }

        // The first page is used even when it is empty, and own lines are included, unlike in Of.
        HashSet<string> numbersOnFirst = document.Pages.Count > 0 ? Numbers(document.Pages[0]) : [];
        int shared = document.Pages.Skip(1).Count(page => Numbers(page).Overlaps(numbersOnFirst));
        // Guards the short-line share against division by zero when there are no lines.
        int count = Math.Max(1, lines.Count);

        // largestAmount is an absolute value, while largestTotal keeps the sign of the total with
        // the largest magnitude, and lastTotal is the last total collected in line order.
        return
        [
            document.Pages.Count,
            lines.Count,
            lines.Sum(static line => line.Text.Length),
            amounts.Count,
            amounts.Count(static value => value < 0),
            amounts.Count == 0 ? 0 : (double)amounts.Count(static value => value < 0) / amounts.Count,
            amounts.Count == 0 ? 0 : amounts.Max(Math.Abs),
            totals.Count > 0 ? 1 : 0,
            totals.Any(static value => value < 0) ? 1 : 0,
            totals.Count > 0 && totals.All(static value => value == 0) ? 1 : 0,
            totals.Count == 0 ? 0 : totals[^1],
            totals.Count == 0 ? 0 : totals.MaxBy(Math.Abs),
            trailingMinus,
            bracketed,
            (double)shortLines / count,
            topHeight,
            ours,
            shared
        ];
    }

    private static double? Value(string token)
    {
        string? shape = AmountShape(token);
        if (shape is null)
        {
            return null;
        }
        // The parse mirrors AmountShape, which has already accepted the token, and the sign is
        // then applied from its NEG shape.
        _ = double.TryParse(NonNumber().Replace(token, ""), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double value);
        return shape == "NEG" ? -value : value;
    }

    private static HashSet<string> Numbers(CasePage page)
    {
        // Identifiers from all lines of the page, own lines included.
        HashSet<string> numbers = new(StringComparer.Ordinal);
        foreach (CaseLine line in page.Lines)
        {
            foreach (Match match in Identifier().Matches(line.Text.ToUpperInvariant()))
            {
                numbers.Add(match.Value);
            }
        }
        return numbers;
    }

    private static void AddShapes(
        List<string> signals,
        string text,
        IReadOnlyList<string> words,
        string? previous)
    {
        // Each whitespace token can yield both an amount atom and a number shape.
        foreach (string cue in SpaceSplit().Split(text))
        {
            string? shape = AmountShape(cue);
            if (shape is not null)
            {
                signals.Add("AMT:" + shape);
                // The label is the last word of the whole line, not the word just before the
                // token; only a line with no words falls back to the previous line's last word.
                string? before = words.Count > 0
                    ? words[^1]
                    : previous is null ? null : Words(previous).LastOrDefault();
                if (before is not null)
                {
                    signals.Add(before + ">" + shape);
                }
            }
            string? number = NumberShape(cue);
            if (number is not null)
            {
                signals.Add(number);
            }
        }
    }

    private static (char Vertical, char Horizontal) Place(CaseLine line)
    {
        // Buckets are chosen by the centre of the line's box, not its corner.
        double y = line.Y + line.Height / 2;
        double x = line.X + line.Width / 2;
        // Example: Y 0.25 and Height 0.04 put the centre at 0.27, so the line is T; a centre of
        // exactly 0.7 is C.
        char vertical = y < 0.3 ? 'T' : y > 0.7 ? 'B' : 'C';
        char horizontal = x < 0.5 ? 'L' : 'R';
        return (vertical, horizontal);
    }

    private static double MedianHeight(IReadOnlyList<CaseLine> lines)
    {
        // For an even count this takes the upper middle value: of four sorted heights, index 2.
        List<double> heights = lines.Select(static line => line.Height).Order().ToList();
        return heights.Count == 0 ? 0 : heights[heights.Count / 2];
    }

    [GeneratedRegex(@"[A-Za-z]{2,}")]
    private static partial Regex WordPattern();

    /// <summary>
    /// Optional leading parentheses, minus, dollar and spaces; up to three digits then optional
    /// comma-separated groups of three; a dot with two digits; an optional closing parenthesis and
    /// trailing minus.
    /// </summary>
    [GeneratedRegex(@"^[\(\-\$\s]*\$?\s?-?\d{0,3}(?:,?\d{3})*\.\d{2}\)?-?$")]
    private static partial Regex AmountPattern();

    [GeneratedRegex(@"[^\d.]")]
    private static partial Regex NonNumber();

    /// <summary>
    /// Tokens of digits and punctuation only, such as dates or "1,200", which NumberShape refuses.
    /// </summary>
    [GeneratedRegex(@"^[\d,.\-/$():]+$")]
    private static partial Regex PlainNumber();

    /// <summary>
    /// One to six letters, an optional -, _ or space, then a digit at the start of the token.
    /// </summary>
    [GeneratedRegex(@"^([A-Za-z]{1,6})[\-_ ]?\d")]
    private static partial Regex NumberStart();

    [GeneratedRegex(@"\d[\-_ ]?([A-Za-z]{1,6})$")]
    private static partial Regex NumberEnd();

    /// <summary>
    /// Needs a run of at least four digits, with uppercase letters, digits or hyphens around it;
    /// callers uppercase the text first.
    /// </summary>
    [GeneratedRegex(@"[A-Z0-9][A-Z0-9\-]*\d{4,}[A-Z0-9\-]*")]
    private static partial Regex Identifier();

    /// <summary>A short letter-prefixed number followed by a separator and a word.</summary>
    [GeneratedRegex(@"[A-Z]{1,3}\d{4,}\s*[-/ ]\s*([A-Za-z]{1,12})\b")]
    private static partial Regex AfterNumber();

    [GeneratedRegex(@"\s+")]
    private static partial Regex SpaceSplit();

    /// <summary>
    /// The minus must be followed by whitespace or the end of the line.
    /// </summary>
    [GeneratedRegex(@"\d\.\d{2}-(\s|$)")]
    private static partial Regex TrailingMinus();

    [GeneratedRegex(@"\(\$?\d[\d,]*\.\d{2}\)")]
    private static partial Regex Bracketed();

    /// <summary>
    /// TotalLabel is word-bounded, while NotATotal matches anywhere in the line, so "sub" inside
    /// any word vetoes it.
    /// </summary>
    [GeneratedRegex(@"\b(total|amount due|balance|amt due|please pay|invoice amount|net amount|pay this)\b", RegexOptions.IgnoreCase)]
    private static partial Regex TotalLabel();

    // Line-item labels such as "Subtotal" or "Credit Limit": a figure next to one
    // of these is not the total.
    [GeneratedRegex(@"sub|tax|payment|paid|previous|prior|freight|discount|credit limit|weight|units|qty|pieces", RegexOptions.IgnoreCase)]
    private static partial Regex NotATotal();
}
