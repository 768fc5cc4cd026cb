using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal static partial class RuleSearch
{
    internal static IEnumerable<(string Printed, string Answer, bool Digit)> Repairs(string read, string answer, string kind)
    {
        // Both sides are trimmed first, so surrounding spaces never count as a misread and the
        // lengths are compared on the printed characters only.
        read = read.Trim();
        answer = answer.Trim();
        if (read.Length != answer.Length || read.Length == 0)
            yield break;

        // A read that differs from the answer only by case yields no repairs, so a case difference
        // is never treated as a misread.
        if (read.Equals(answer, StringComparison.OrdinalIgnoreCase))
            yield break;

        var differing = Enumerable.Range(0, read.Length)
            .Where(i => char.ToUpperInvariant(read[i]) != char.ToUpperInvariant(answer[i]))
            .ToList();
        // Only one or two differing characters count as a misread. More than that is a different
        // value, not a slip of the reader.
        if (differing.Count is > 2 or 0)
            yield break;

        foreach (var i in differing)
        {
            // A whitespace difference ends the sequence. Pairs already yielded for earlier
            // positions stay with the caller, but no later pair is produced.
            if (char.IsWhiteSpace(read[i]) || char.IsWhiteSpace(answer[i]))
                break;

            // The digit flag needs a digit neighbour in the read text and a digit answer
            // character. For example, "1O5" against "105" flags O→0, but "AO5" against "A05" flags
            // it only because of the 5.
            var digit = i > 0 && char.IsDigit(read[i - 1]) || i + 1 < read.Length && char.IsDigit(read[i + 1]);
            yield return (read[i].ToString(), answer[i].ToString(), digit && char.IsDigit(answer[i]));
        }
    }

    /// <summary>
    /// The first argument is 4 when any keep or shape operation is present, otherwise 3 for replace
    /// or reformat, and 2 when there are none of these.
    /// </summary>
    private static ScalarReadingRecipe Recipe(ScalarRecipeSource source) =>
        new(source.Operations.Any(op => op.Kind is "keep" or "shape") ? 4
            : source.Operations.Any(op => op.Kind is "replace" or "reformat") ? 3 : 2,
            [new ScalarRecipeBranch("main", [source], ["value"], "")]);

    private static string? Selected(ScalarRecipeSource source, PageResult page)
    {
        // The operations are cleared, so this returns the raw selected text without any
        // transformation.
        var result = ScalarRecipeExecutor.Execute(Recipe(source with { Operations = [] }), page);
        return result.Answered ? result.Value : null;
    }

    // Whether a marker occurs in the text exactly once, ignoring case.
    private static bool Once(string text, string marker)
    {
        var first = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        // The second search starts one character after the first match, so overlapping hits count:
        // "aa" in "aaa" is not once.
        return first >= 0 && text.IndexOf(marker, first + 1, StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>
    /// Longer patterns keep 37 characters plus "...", so a brief is never more than 40 characters.
    /// </summary>
    private static string Brief(string pattern) =>
        pattern.Length > 40 ? pattern[..37] + "..." : pattern;

    // A line's bounds as fractions of the page, when it has a polygon.
    private static ScalarRecipeBox? Box(OcrLine line, PageResult page) =>
        line.Polygon.Count >= 3
            ? new ScalarRecipeBox(
                line.Polygon.Min(p => p.X) / (double)page.PixelWidth,
                line.Polygon.Min(p => p.Y) / (double)page.PixelHeight,
                line.Polygon.Max(p => p.X) / (double)page.PixelWidth,
                line.Polygon.Max(p => p.Y) / (double)page.PixelHeight)
            : null;

    /// <summary>
    /// The text must start with a letter and may end with one colon. Digits anywhere make it not a
    /// label here.
    /// </summary>
    private static bool IsLabel(string text) =>
        text.Trim().Length is >= 2 and <= 40
        && Regex.IsMatch(text, @"^\s*[\p{L}][\p{L}\s.#/&'()-]*:?\s*$");

    // The words of a label, also when it carries a number or a
    // percentage after them; an opening parenthesis stays with them.
    private static string? LabelOf(string text)
    {
        if (IsLabel(text))
            return text.Trim().TrimEnd(':').Trim();

        var match = Regex.Match(text, @"^\s*(?<words>[\p{L}][\p{L}\s.#/&'-]*?)\s*\(?\s*[\d.,]+\s*%?\s*\)?\s*:?\s*$");
        var words = match.Success ? match.Groups["words"].Value.Trim() : "";
        if (words.Length is < 2 or > 40)
            return null;

        // When the words are followed by "(", the result keeps " (" so a later match lines up with
        // the printed parenthesis.
        return Regex.IsMatch(text, @"^\s*" + Regex.Escape(words) + @"\s*\(") ? words + " (" : words;
    }

    // A value sits just below its label, or on the same row to its right.
    private static bool Near(ScalarRecipeBox label, ScalarRecipeBox value) =>
        value.Top >= label.Top && value.Top - label.Bottom < 0.06 && label.Left < value.Right + 0.05 && value.Left < label.Right + 0.3
        || Math.Abs((value.Top + value.Bottom) / 2 - (label.Top + label.Bottom) / 2) < 0.012
            && label.Right <= value.Left + 0.01 && value.Left - label.Right < 0.35;

    // Candidate labels from the text before a value: the whole prefix,
    // its label words, its last words, and each of those with the
    // punctuation the line prints after it.
    private static IEnumerable<string> Labels(string prefix, string line)
    {
        // The whole prefix always comes first. The shorter tails follow as fallbacks.
        var labels = new List<string> { prefix };
        if (Regex.IsMatch(prefix, @"\d") && LabelOf(prefix) is { } words && words != prefix)
            labels.Add(words);

        var parts = prefix.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 2)
            labels.Add(string.Join(' ', parts[^2..]));
        if (parts.Length > 1)
            labels.Add(parts[^1]);
        if (parts.Length > 3)
            labels.Add(string.Join(' ', parts[^3..]));

        // The loop walks a snapshot, because adding to the list while enumerating it would throw.
        foreach (var candidate in labels.ToList())
            foreach (var mark in new[] { ":", ".", "#", "-" })
                if (line.Contains(candidate + mark, StringComparison.OrdinalIgnoreCase))
                    labels.Add(candidate + mark);

        // Single characters are dropped, and duplicates are removed ignoring case.
        return labels.Where(item => item.Length >= 2).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    internal static (int Start, int Length)? Locate(string text, string answer, string kind)
    {
        if (answer.Trim() is not { Length: > 0 } target)
            return null;

        // Each strategy is tried in turn from most to least literal: exact text, then a token with
        // the same answer, then a date in another order, then a dropped sign, and last a one- or
        // two-character misread.
        var exact = text.IndexOf(target, StringComparison.OrdinalIgnoreCase);
        if (exact >= 0)
            return (exact, target.Length);

        foreach (Match token in System.Text.RegularExpressions.Regex.Matches(text, @"\$?\(?[\d][\d,./-]*\d\)?|[A-Za-z]{3,9}\.? \d{1,2},? \d{4}|\S+"))
        {
            if (AnswerComparison.SameAnswer(token.Value.Trim('$'), target, kind))
                return (token.Index, token.Length);
        }

        // A date can be written several ways on one page; the printed
        // form that carries the same y-m-d as the answer is the place.
        if (DateReading.Applies(kind))
            foreach (Match token in DateReading.Tokens(text))
                if (DateReading.AnyOrder(token.Value, target))
                    return (token.Index, token.Length);

        // Some statements print an amount in parentheses for what the
        // document names a charge. The dollar value is the same measure,
        // the sign is how that particular document writes it.
        foreach (Match token in System.Text.RegularExpressions.Regex.Matches(text, @"\$?\(?\$?-?[\d][\d,.]*\d\)?"))
            if (DropsPrintedSign(token.Value, target, kind))
                return (token.Index, token.Length);

        // A repair needs equal lengths, so only whitespace-free tokens as long as the trimmed
        // answer are tested.
        foreach (Match token in System.Text.RegularExpressions.Regex.Matches(text, @"\S+"))
            if (token.Length == target.Length && Repairs(token.Value, target, kind).Any())
                return (token.Index, token.Length);

        return null;
    }

    // Whether a printed amount names the answer's money with its sign
    // removed: a statement lists a charge as 6.99 where the document
    // names -6.99, and the difference is the amount-zone's business,
    // not the pattern's. Only a leading minus is removed, and only for
    // amount-like kinds.
    internal static bool DropsPrintedSign(string printed, string answer, string kind)
    {
        // Both sides are read as currency whatever the amount kind, so "$(6.99)" and "6.99" are
        // compared as money.
        if (kind is not ("currency" or "number" or "decimal"))
            return false;

        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var read = FieldValueInterpreter.Interpret("currency", printed.Trim(), culture);
        var want = FieldValueInterpreter.Interpret("currency", answer.Trim(), culture);

        // This is true only when the printed value parses negative and the answer is exactly its
        // opposite. Zero and equal signs give false.
        return read.Status == "valid" && want.Status == "valid"
            && decimal.TryParse(read.CanonicalValue, System.Globalization.NumberStyles.Number, culture, out var shown)
            && decimal.TryParse(want.CanonicalValue, System.Globalization.NumberStyles.Number, culture, out var wanted)
            && shown < 0 && wanted == -shown;
    }

    private static string KindPattern(string kind) => kind switch
    {
        "currency" or "number" or "decimal" => @"(?<value>\$?\(?[\d,]+\.\d{2}\)?)",
        "date" => @"(?<value>\d{1,2}/\d{1,2}/\d{2,4})",
        _ => @"(?<value>[A-Za-z0-9][A-Za-z0-9 .,&'/-]*[A-Za-z0-9.])",
    };

    internal static IEnumerable<string> Patterns(string printed, string kind)
    {
        // The value is escaped first, so its punctuation stays literal before digits and letters
        // become classes.
        var shape = System.Text.RegularExpressions.Regex.Escape(printed);
        shape = System.Text.RegularExpressions.Regex.Replace(shape, @"\d", @"\d");
        // The lookbehinds skip letters that belong to an escape such as \d or to a class already
        // written.
        shape = System.Text.RegularExpressions.Regex.Replace(shape, @"(?<![\\])[A-Z]", "[A-Z]");
        shape = System.Text.RegularExpressions.Regex.Replace(shape, @"(?<![\\\[])[a-z]", "[a-z]");
        // Each \d is two characters, so a run longer than 2 means two or more digits collapsing to
        // \d+. Likewise [A-Z] is five characters, so more than 5 means two or more letters. For
        // example, "AB-12" becomes "[A-Z]+-\d+".
        shape = System.Text.RegularExpressions.Regex.Replace(shape, @"(\\d)+", m => m.Length > 2 ? @"\d+" : m.Value);
        shape = System.Text.RegularExpressions.Regex.Replace(shape, @"(\[A-Z\])+", m => m.Length > 5 ? "[A-Z]+" : m.Value);
        shape = System.Text.RegularExpressions.Regex.Replace(shape, @"(\[a-z\])+", m => m.Length > 5 ? "[a-z]+" : m.Value);

        // The patterns are yielded from most to least specific. The catch-all comes last.
        yield return $"(?<value>{shape})";
        yield return KindPattern(kind);
        yield return @"(?<value>.+)";
    }

    // The layout of an answer with its letters and numbers collapsed,
    // when that layout is one a recipe can pour: a keep operation for a
    // class it names, so two writings of the same structure give the
    // same shape. Separators stay literal — their count and position
    // are part of what identifies the value.
    internal static string? ValueShape(string answer)
    {
        var trimmed = answer.Trim();
        var shape = new System.Text.StringBuilder(trimmed.Length);
        foreach (var c in trimmed)
            shape.Append(char.IsDigit(c) ? '#' : char.IsLetter(c) ? '@' : c);

        var result = shape.ToString();
        // At least four letters or digits are required. A value that already holds '#' or '@' gets
        // no shape, because those characters would read as slots.
        return trimmed.Count(char.IsLetterOrDigit) >= 4
            && ScalarRecipeExecutor.IsShape(result)
            && !trimmed.Any(c => c is '#' or '@')
            ? result
            : null;
    }

    // Shapes that more than one page answers with. A shape that occurs
    // once is one page's own business and a rule built on it is
    // over-fitted by construction.
    internal static IReadOnlySet<string> SharedShapes(IEnumerable<string> answers) =>
        answers.Select(answer => ValueShape(answer)!).OfType<string>()
            .GroupBy(shape => shape, StringComparer.Ordinal)
            .Where(group => group.Count() >= 2)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);

    // Where a shared answer's letters and digits appear in the text with
    // at most three other characters between neighbours and no line
    // break, and not running on into more of the same class at either end.
    internal static (int Start, int Length)? LocateNormalised(string text, string answer, IReadOnlySet<string>? shapes)
    {
        if (!Shared(answer, shapes, out _, out var core))
            return null;

        // The positions map each letter or digit in the stripped content back to its index in the
        // original text.
        var positions = Enumerable.Range(0, text.Length).Where(i => char.IsLetterOrDigit(text[i])).ToArray();
        var content = new string(positions.Select(i => text[i]).ToArray());

        var found = content.IndexOf(core, StringComparison.Ordinal);
        while (found >= 0)
        {
            var start = positions[found];
            var end = positions[found + core.Length - 1] + 1;
            // For example, "AB 12-34" matches the core "AB1234": each gap is at most three
            // characters and none is a line break.
            var close = Enumerable.Range(found, core.Length - 1).All(j =>
                positions[j + 1] - positions[j] - 1 <= 3
                && text.IndexOf('\n', positions[j], positions[j + 1] - positions[j]) < 0);
            // A match is refused when a same-class character sits within three characters outside
            // either end, so "1234" is not found inside "123456".
            var before = found == 0
                || start - positions[found - 1] - 1 > 3
                || !SameClass(text[positions[found - 1]], core[0]);
            var after = found + core.Length == positions.Length
                || positions[found + core.Length] - end > 3
                || !SameClass(text[positions[found + core.Length]], core[^1]);

            if (close && before && after)
                return (start, end - start);

            found = content.IndexOf(core, found + 1, StringComparison.Ordinal);
        }

        return null;
    }

    private static bool Shared(string answer, IReadOnlySet<string>? shapes, out string shape, out string core)
    {
        // A missing shape becomes "", which never counts as shared.
        shape = ValueShape(answer) ?? "";
        core = new string(answer.Trim().Where(char.IsLetterOrDigit).ToArray());
        return shapes is not null && shape.Length > 0 && shapes.Contains(shape);
    }

    /// <summary>
    /// Only digit-ness is compared, so a letter and a symbol count as the same class.
    /// </summary>
    private static bool SameClass(char a, char b) => char.IsDigit(a) == char.IsDigit(b);

    // A value with each run of whitespace collapsed to one space and
    // its ends trimmed.
    private static string Spaced(string value) => System.Text.RegularExpressions.Regex.Replace(value, @"\s+", " ").Trim();

    // Other operations for finding a shared value's location: pour a
    // layout from the printed form's own characters, or drop a table's
    // spaces. Accepted only when the recipe reproduces the answer
    // exactly — a grouping or an edge that were wrong fails that test.
    private static IEnumerable<(ScalarRecipeOperation[] Operations, string Detail)> Tails(string printed, string answer, string shape, string core)
    {
        // The unit depends on the core: "digits" or "letters" only when every core character is
        // that kind.
        var unit = core.All(char.IsDigit) ? "digits" : core.All(char.IsLetter) ? "letters" : "alphanumerics";
        var keep = new ScalarRecipeOperation[] { new("keep", unit, null, 0, 0), new("shape", shape, null, 0, 0) };
        if (Reduces(printed, keep, answer))
            yield return (keep, $"only its {unit}, as {shape}");

        var drop = new ScalarRecipeOperation[] { new("keep", "non-space", null, 0, 0) };
        if (Reduces(printed, drop, answer))
            yield return (drop, "without its spaces");
    }

    private static bool Reduces(string text, IReadOnlyList<ScalarRecipeOperation> operations, string answer)
    {
        var current = text;
        foreach (var operation in operations)
        {
            // Any operation other than keep is treated as a pour into the shape held in its text.
            if (operation.Kind == "keep")
                current = new string(current.Where(c => ScalarRecipeExecutor.Keeps(operation.Text, c)).ToArray());
            else if (Pour(current, operation.Text!) is { } shaped)
                current = shaped;
            else
                return false;
        }

        // An empty result never reproduces an answer, even one that trims to empty.
        return current.Length > 0 && string.Equals(current, answer.Trim(), StringComparison.Ordinal);
    }

    private static string? Pour(string value, string shape)
    {
        var slots = shape.Count(c => c is '#' or '@');
        // The value must fill every slot exactly. A length mismatch gives no result.
        if (value.Length != slots) return null;

        var built = new System.Text.StringBuilder(shape.Length);
        var position = 0;
        foreach (var c in shape)
        {
            if (c is not ('#' or '@'))
            {
                built.Append(c);
                continue;
            }

            var character = value[position++];
            if (c == '#' ? !char.IsDigit(character) : !char.IsLetter(character))
                return null;

            built.Append(character);
        }

        return built.ToString();
    }

    // A pattern for the value's runs of digits and letters, allowing up
    // to three separators (no line break) between any two characters.
    private static string Spread(string core)
    {
        static string Class(char c) => char.IsDigit(c) ? @"\d" : @"\p{L}";
        const string section = @"[^\p{L}\p{N}\n]{0,3}";
        var runs = new List<(string Class, int Count)>();
        foreach (var c in core)
            if (runs.Count > 0 && runs[^1].Class == Class(c))
                runs[^1] = (runs[^1].Class, runs[^1].Count + 1);
            else
                runs.Add((Class(c), 1));

        // For example, the core "AB12" gives two letters and then two digits, each character
        // allowing up to three non-letter, non-digit separators before the next.
        var body = string.Join(section, runs.Select(run => run.Count == 1
            ? run.Class
            : $"{run.Class}(?:{section}{run.Class}){{{run.Count - 1}}}"));
        // The word boundaries stop the match from starting or ending inside a longer word or
        // number.
        return $@"\b(?<value>{body})\b";
    }

    // The delimiters a text offers at one end: its last (or first) one
    // to three characters, and its whole non-space run there when that
    // is longer.
    private static IEnumerable<string> Delimiters(string text, bool fromEnd)
    {
        var forms = new List<string>();
        for (var length = 1; length <= 3 && length <= text.Length; length++)
            forms.Add(fromEnd ? text[^length..] : text[..length]);

        var run = System.Text.RegularExpressions.Regex.Match(text, fromEnd ? @"\S+$" : @"^\S+");
        if (run is { Success: true, Length: > 3 })
            forms.Add(run.Value);

        // Forms that are only whitespace are dropped, and a repeated form appears once.
        return forms.Distinct().Where(item => item.Trim().Length > 0);
    }

    // Whether a search stopped on its own account: it converged,
    // reached a plateau, or had too few answers to go on.
    internal static bool Settled(string stop) => stop is "converged" or "plateau" or "too-few-answers";

    /// <summary>
    /// The value is rounded to four places first, then held within -1 to 1.
    /// </summary>
    private static double Clamp(double value) => Math.Clamp(Math.Round(value, 4), -1, 1);

    // The spread of the verdicts' scores, a wrong counting -4, a right 1
    // and anything else 0: the root of their summed squared deviations
    // from the mean.
    internal static double Noise(IReadOnlyList<Verdict> verdicts)
    {
        if (verdicts.Count == 0) return 0;
        var scores = verdicts.Select(verdict => verdict switch { Verdict.Wrong => -4.0, Verdict.Right => 1, _ => 0 }).ToList();
        var mean = scores.Average();
        // This is the root of the sum, not divided by the count. For example, Wrong and Right
        // score -4 and 1 with a mean of -1.5, giving √12.5 ≈ 3.54.
        return Math.Sqrt(scores.Sum(score => (score - mean) * (score - mean)));
    }

    /// <summary>
    /// Patience is at least 1. For example, a noise of 3.54 gives 4.
    /// </summary>
    internal static int Patience(double noise) => Math.Max(1, (int)Math.Ceiling(noise));

    // A content stamp of the training and validation pairs, each slice
    // in ordinal order of its originals, so the same evidence gives the
    // same stamp.
    internal static string EvidenceStamp(IReadOnlyList<SearchExample> train, IReadOnlyList<SearchExample> validation)
    {
        var text = new System.Text.StringBuilder();
        // The slice marker keeps two runs from sharing a stamp when only an example's slice
        // differs. The unit (\x1F) and record (\x1E) separators keep one field from running into
        // the next.
        foreach (var (marker, slice) in new[] { ("t", train), ("v", validation) })
            foreach (var example in slice.OrderBy(example => example.Original, StringComparer.Ordinal))
                text.Append(marker).Append('\x1F').Append(example.Original).Append('\x1F')
                    .Append(example.Answer.Trim()).Append('\x1E');

        return ShortHash(text.ToString());
    }

    // A value's identity by its content.
    private static string ShortHash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)))[..16];

    /// <summary>
    /// This uses the same original-and-trimmed-answer join as the evidence stamp.
    /// </summary>
    private static string SeedKey(SearchExample example) => example.Original + '\x1F' + example.Answer.Trim();

    // Examples sorted into training, validation and holdout by the
    // slice each one is assigned.
    internal static (List<SearchExample> Train, List<SearchExample> Validation, List<SearchExample> Holdout) Slices(
        IReadOnlyList<SearchExample> examples, Func<SearchExample, LearningSlice> slice)
    {
        var train = new List<SearchExample>();
        var validation = new List<SearchExample>();
        var holdout = new List<SearchExample>();

        foreach (var example in examples)
        {
            // Any slice other than Train or Validation lands in holdout. Input order is kept
            // within each list.
            var list = slice(example) switch
            {
                LearningSlice.Train => train,
                LearningSlice.Validation => validation,
                _ => holdout,
            };
            list.Add(example);
        }

        return (train, validation, holdout);
    }
}
