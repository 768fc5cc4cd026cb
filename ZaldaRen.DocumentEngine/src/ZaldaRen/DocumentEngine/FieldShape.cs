using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a field's answer has always <b>looked</b> like, learned from the answer key itself:
/// the character skeletons of the values the person keyed into it and, when they all share
/// one, a leading prefix without digits.
/// </summary>
/// <remarks>
/// A skeleton is 9 for a digit, A for a letter, a space for white space and the character
/// itself for anything else.
/// </remarks>
internal sealed record FieldShape(IReadOnlyList<string> Skeletons, string? Prefix)
{
    private static readonly Dictionary<char, char> ToDigit = new()
    {
        ['O'] = '0', ['o'] = '0', ['D'] = '0', ['Q'] = '0', ['l'] = '1', ['I'] = '1', ['i'] = '1', ['|'] = '1',
        ['S'] = '5', ['s'] = '5', ['B'] = '8', ['Z'] = '2', ['z'] = '2', ['G'] = '6', ['b'] = '6', ['g'] = '9', ['q'] = '9', ['T'] = '7'
    };

    private static readonly Dictionary<char, char> ToLetter = new()
    {
        ['0'] = 'O', ['1'] = 'I', ['5'] = 'S', ['8'] = 'B', ['2'] = 'Z', ['6'] = 'G'
    };

    internal static string Skeleton(string value) => new(value.Trim().Select(c =>
        char.IsDigit(c) ? '9' : char.IsLetter(c) ? 'A' : char.IsWhiteSpace(c) ? ' ' : c).ToArray());

    internal bool Fits(string value) =>
        Skeletons.Contains(Skeleton(value), StringComparer.Ordinal) &&
        (Prefix is null || value.Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>Null when the key is too thin or too scattered to have a shape at all.</summary>
    internal static FieldShape? Learn(IEnumerable<string> answers)
    {
        var list = answers.Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
        if (list.Count < 4) return null;
        // Shapes are ranked by how many answers share them; only the four largest are kept as the
        // field's skeletons.
        var groups = list.GroupBy(Skeleton).OrderByDescending(group => group.Count()).Take(4).ToList();
        // The four most common shapes together cover at least four-fifths of the key, and each holds a digit.
        if (groups.Sum(group => group.Count()) * 5 < list.Count * 4 || !groups.All(group => group.Key.Contains('9')))
            return null;
        // The longest run shared case-insensitively by every answer, keeping the first answer's
        // casing; "INV-204" and "inv-981" give "INV-".
        var prefix = list.Aggregate((a, b) => new string(a.Zip(b).TakeWhile(pair => char.ToUpperInvariant(pair.First) == char.ToUpperInvariant(pair.Second)).Select(pair => pair.First).ToArray()));
        var skeletons = new List<string>();
        skeletons.AddRange(groups.Select(group => group.Key));
        // A prefix shorter than two characters or holding a digit is dropped, so Fits checks
        // skeletons alone.
        return new FieldShape(skeletons, prefix.Length >= 2 && !prefix.Any(char.IsDigit) ? prefix : null);
    }

    /// <summary>
    /// Pours a reading's letters and digits into the one skeleton they fit, digit for digit
    /// and letter for letter; a reading that fits none, or more than one, stays as read.
    /// </summary>
    internal string Pour(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0 || Fits(trimmed)) return trimmed;
        var characters = trimmed.Where(char.IsLetterOrDigit).ToArray();
        var poured = new HashSet<string>(StringComparer.Ordinal);
        foreach (var skeleton in Skeletons)
        {
            // Only skeletons with exactly as many letter and digit slots as the reading has
            // letters and digits can take it.
            if (skeleton.Count(slot => slot is '9' or 'A') != characters.Length) continue;
            var built = new StringBuilder(skeleton.Length);
            var index = 0;
            var fits = true;
            foreach (var slot in skeleton)
            {
                // Punctuation and spaces come from the skeleton, so whatever separators the
                // reading had are discarded.
                if (slot is not ('9' or 'A')) { built.Append(slot); continue; }
                var ch = characters[index++];
                // A digit cannot fill a letter slot nor a letter a digit slot; Repair handles
                // those swaps instead.
                if (slot == '9' ? !char.IsDigit(ch) : !char.IsLetter(ch)) { fits = false; break; }
                built.Append(ch);
            }
            if (fits && Fits(built.ToString())) poured.Add(built.ToString());
        }
        // Two skeletons pouring to different strings make the reading ambiguous, so it stays as
        // read.
        return poured.Count == 1 ? poured.First() : trimmed;
    }

    /// <summary>
    /// Swaps an ISO date for the page's own spelling of it: the one token on the pages that
    /// fits a learned shape and parses, in the job's numeric date order, to the same date.
    /// Left as it is when there are no pages, the job's calendar puts the year first or names
    /// no order, or no single token matches.
    /// </summary>
    internal string PourDate(string value, IReadOnlyList<PageResult>? pages)
    {
        var trimmed = value.Trim();
        // Readings that already fit, and year-first calendars, are never rewritten.
        if (pages is null || Fits(trimmed) || JobDateOrder.StatesYearFirst(JobDateOrder.Effective)) return trimmed;
        if (DateEvidenceReconciler.DateOrderForCulture(JobDateOrder.Effective) is not { } reads
            || !DateOnly.TryParseExact(trimmed, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
            return trimmed;
        var tokens = pages.SelectMany(page => page.Lines)
            .SelectMany(line => DateReading.Tokens(line.Text)).Select(token => token.Value)
            .Where(token => Fits(token) && DateReading.Parse(token, reads == NumericDateOrder.MonthDay ? "MDY" : "DMY") == date)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // None or several distinct spellings on the pages leave the ISO value unchanged.
        return tokens.Count == 1 ? tokens[0] : trimmed;
    }

    /// <summary>
    /// Per-slot repair: a character that already agrees with its slot stays; one that
    /// disagrees is swapped by the usual OCR confusions of digits and letters. The reading
    /// changes only when exactly one skeleton of its length yields a value that fits.
    /// </summary>
    internal string Repair(string value)
    {
        var trimmed = value.Trim();
        if (Fits(trimmed)) return trimmed;
        var repaired = new HashSet<string>(StringComparer.Ordinal);
        // Repair only swaps characters one for one, so only skeletons of the reading's exact
        // length are tried.
        foreach (var skeleton in Skeletons.Where(item => item.Length == trimmed.Length))
        {
            var characters = trimmed.ToCharArray();
            var ok = true;
            for (var i = 0; i < characters.Length && ok; i++)
            {
                var slot = skeleton[i];
                var read = Skeleton(characters[i].ToString());
                // A character whose own skeleton already matches the slot, including separators,
                // is kept.
                if ((read.Length == 1 && read[0] == slot) || (slot == ' ' && char.IsWhiteSpace(characters[i]))) continue;
                // Any slot that disagrees and has no listed confusion rules this skeleton out;
                // "2O24" with skeleton 9999 becomes "2024".
                if (slot == '9' && ToDigit.TryGetValue(characters[i], out var digit)) characters[i] = digit;
                else if (slot == 'A' && ToLetter.TryGetValue(characters[i], out var letter)) characters[i] = letter;
                else ok = false;
            }
            var result = new string(characters);
            if (ok && Fits(result)) repaired.Add(result);
        }
        return repaired.Count == 1 ? repaired.First() : trimmed;
    }
}
