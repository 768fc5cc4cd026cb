/*
 * Lazily proposes extraction recipes for a value printed at a known offset in a selected text,
 * each a list of ScalarRecipeOperation steps paired with a short label. Candidates come in a fixed
 * order: separator trimming, whole-selection trims when the selection is just the value, pattern
 * captures from Patterns, word and character positions, cuts bounded by nearby anchor text, and
 * finally captures with a replacement taken from Repairs. Because it is an iterator, nothing runs
 * until enumeration, and a consumer that stops early skips the later, costlier groups.
 */
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal static partial class RuleSearch
{
    /// <summary>
    /// Programs that reproduce the value printed at <paramref name="start"/> in the selected text,
    /// each with a short description. The most literal readings come first.
    /// </summary>
    internal static IEnumerable<(IReadOnlyList<ScalarRecipeOperation> Recipe, string Why)> Candidates(
        string selected, int start, string printed, string kind, string answer)
    {
        // Index just past the value, e.g. start 7 with "12.50" gives 12; the 1-based labels below
        // use it as the last character.
        var endInclusive = start + printed.Length;

        // Only these kinds get a reformat step; any other kind leaves shape null and skips the
        // reformat candidates.
        var shape = kind switch
        {
            "date" => "date",
            "currency" or "number" or "decimal" => "money",
            _ => null,
        };

        // Whether the answer is the printed value without its sign.
        var dropsSign = DropsPrintedSign(printed, answer, kind);

        // Yielded unconditionally, ahead of every other candidate.
        yield return ([.. TrimSeparators()], "separators trimmed");

        // When the boundaries were drawn well, the value is already there.
        if (selected.Trim() == printed)
        {
            yield return ([Trim()], "");
            yield return ([Trim(), TrimTrailingPunctuation()], "without closing punctuation");
            // Strips a fixed set of marks rather than only whitespace.
            yield return ([new ScalarRecipeOperation("trim", " .,;:#*|", null, 0, 0)], "trimmed of marks");

            if (shape is not null)
                yield return ([Trim(), new ScalarRecipeOperation("reformat", shape, null, 0, 0)], $"as a {shape}");

            if (dropsSign)
            {
                // Offered only when DropsPrintedSign says the expected answer lacks the printed
                // sign.
                yield return ([Trim(), new ScalarRecipeOperation("reformat", "magnitude", null, 0, 0)],
                    "as the amount without its printed sign");
            }
        }

        // Each pattern yields three to five recipes: three capture variants, plus a reformat one
        // when shape is set and a magnitude one when the sign is dropped.
        foreach (var pattern in Enumerable.Reverse(Patterns(printed, kind)))
        {
            yield return ([new ScalarRecipeOperation("capture", pattern, null, 0, 0), Trim()],
                $"shaped {Brief(pattern)}");
            yield return ([Trim(), new ScalarRecipeOperation("capture", pattern, null, 0, 0), Trim(),
                TrimTrailingPunctuation()], $"shaped {Brief(pattern)}, trimmed");
            yield return ([new ScalarRecipeOperation("capture", pattern, null, 0, 0), .. TrimSeparators()],
                $"shaped {Brief(pattern)}, separators trimmed");

            if (shape is not null)
            {
                yield return ([new ScalarRecipeOperation("capture", pattern, null, 0, 0), Trim(),
                    new ScalarRecipeOperation("reformat", shape, null, 0, 0)],
                    $"shaped {Brief(pattern)}, as a {shape}");
            }

            if (dropsSign)
            {
                yield return ([new ScalarRecipeOperation("capture", pattern, null, 0, 0), Trim(),
                    new ScalarRecipeOperation("reformat", "magnitude", null, 0, 0)],
                    $"shaped {Brief(pattern)}, without its printed sign");
            }
        }

        // The words the value covers, counted through the whole selection.
        var wordsInBox = Regex.Matches(selected, @"\S+").Cast<Match>().ToList();
        // First word starting at or after the value; FindIndex gives -1 when none does.
        var firstInBox = wordsInBox.FindIndex(word => word.Index >= start);
        // First word whose end reaches the value's end. In "Total: 12.50 USD" with start 7, both
        // indexes are 1, so the label reads "words 2-2".
        var lastInBox = wordsInBox.FindIndex(word => word.Index + word.Length >= endInclusive);

        // Both words must exist and be in order, or no token recipes are offered.
        if (firstInBox >= 0 && lastInBox >= firstInBox)
        {
            var held = lastInBox - firstInBox + 1;
            // The operation takes a 0-based first word and a count, while the label is 1-based.
            yield return ([new ScalarRecipeOperation("tokens", null, null, firstInBox, held)],
                $"words {firstInBox + 1}-{firstInBox + held}");

            yield return ([new ScalarRecipeOperation("tokens", null, null, firstInBox, held),
                TrimTrailingPunctuation()], $"words {firstInBox + 1}-{firstInBox + held}, trimmed");

            yield return ([new ScalarRecipeOperation("tokens", null, null, firstInBox, held),
                new ScalarRecipeOperation("trim", " .,;:#*|()$", null, 0, 0)],
                $"words {firstInBox + 1}-{firstInBox + held}, trimmed of marks");
        }
        // Raw offset and length, so this recipe depends on the value never moving within the
        // selection.
        yield return ([new ScalarRecipeOperation("slice", null, null, start, printed.Length)],
            $"characters {start + 1}-{endInclusive}");

        // Anchors: the last few characters or the last long word before the value, and the
        // first few characters or the first long word after it.
        var textBefore = selected[..start].TrimEnd();
        var textAfter = selected[endInclusive..].TrimStart();

        var lefts = new List<string>();
        // The last one to three characters, e.g. ":", "l:", "al:" for "Total:".
        for (var length = 1; length <= 3 && length <= textBefore.Length; length++)
            lefts.Add(textBefore[^length..]);

        var lastWordBefore = Regex.Match(textBefore, @"\S+$");
        // Words of three characters or fewer are skipped because the suffixes above already
        // include them.
        if (lastWordBefore.Success && lastWordBefore.Length > 3)
            lefts.Add(lastWordBefore.Value);

        var rights = new List<string>();
        for (var length = 1; length <= 3 && length <= textAfter.Length; length++)
            rights.Add(textAfter[..length]);

        var firstWordAfter = Regex.Match(textAfter, @"^\S+");
        if (firstWordAfter.Success && firstWordAfter.Length > 3)
            rights.Add(firstWordAfter.Value);

        // Word count of the value, used as the token count after or before an anchor.
        var printedWords = Regex.Matches(printed, @"\S+").Count;

        // Bounded by what comes before the value.
        foreach (var left in lefts.Distinct().Where(candidate =>
        {
            var at = selected.IndexOf(candidate, StringComparison.Ordinal);
            return at >= 0 && at + candidate.Length <= start;
        }))
        {
            yield return ([new ScalarRecipeOperation("after", left, null, 0, 0), Trim()],
                $"after \"{left}\"");

            yield return ([new ScalarRecipeOperation("after", left, null, 0, 0), .. TrimSeparators()],
                $"after \"{left}\", separators trimmed");

            yield return ([new ScalarRecipeOperation("after", left, null, 0, 0),
                new ScalarRecipeOperation("tokens", null, null, 0, printedWords), TrimTrailingPunctuation()],
                $"{printedWords} word(s) after \"{left}\"");

            // The right anchor is searched from the end of the left anchor's first occurrence; a
            // miss returns -1 and so fails the test.
            foreach (var right in rights.Distinct().Where(candidate =>
                selected.IndexOf(candidate, selected.IndexOf(left, StringComparison.Ordinal) + left.Length,
                    StringComparison.Ordinal) >= endInclusive))
            {
                yield return ([new ScalarRecipeOperation("between", left, right, 0, 0), Trim()],
                    $"between \"{left}\" and \"{right}\"");
            }
        }

        // Bounded by what follows instead.
        foreach (var right in rights.Distinct().Where(candidate =>
            selected.IndexOf(candidate, StringComparison.Ordinal) >= endInclusive))
        {
            yield return ([new ScalarRecipeOperation("before", right, null, 0, 0), Trim()],
                $"before \"{right}\"");

            // Skipped when nothing but whitespace precedes the value, since there would be no
            // words to step over.
            if (start != 0 && textBefore.Length != 0)
            {
                // Counted over the raw prefix, e.g. one word for "Total: ", so the tokens step
                // skips that many and then takes the value's words.
                var wordsBefore = Regex.Matches(selected[..start], @"\S+").Count;
                yield return ([new ScalarRecipeOperation("before", right, null, 0, 0),
                    new ScalarRecipeOperation("tokens", null, null, wordsBefore, printedWords),
                    TrimTrailingPunctuation()],
                    $"{printedWords} word(s) before \"{right}\"");
            }
        }

        foreach (var (read, meant, retype) in Repairs(printed, answer, kind))
        {
            // Uses the last pattern from Patterns, the same one tried first above; with no
            // patterns the recipe starts at Trim. The retype flag travels as 1 or 0.
            yield return ([.. Enumerable.Reverse(Patterns(printed, kind)).Take(1)
                    .Select(p => new ScalarRecipeOperation("capture", p, null, 0, 0)),
                Trim(),
                new ScalarRecipeOperation("replace", read, meant, retype ? 1 : 0, 0)],
                $"with \"{read}\" read as \"{meant}\"");
        }
    }
}
