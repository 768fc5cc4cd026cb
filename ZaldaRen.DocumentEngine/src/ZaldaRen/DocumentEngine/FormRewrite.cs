using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A rewrite learned from a form's answers: a few stateless text steps run in order over what was read. Each
/// step is a kind alone ("number") or a kind and its value after the first ":" ("before: (", "year:MD:MM/dd/yyyy").
/// When <see cref="Senders"/> is set, the rewrite applies only to documents from those senders.
/// </summary>
internal sealed partial record FormRewrite(
    IReadOnlyList<string> Steps,
    int Support,
    int Against)
{
    // A rewrite must put right at least Fewest answers and Price times as many as it contradicts. Only the first
    // MostProposing disagreeing answers propose steps; replaying relearns after every answer up to
    // LearnEveryAnswerUpTo, then after every further quarter.
    internal const int Fewest = 3;
    private const int Price = 4;
    private const int MostProposing = 60;
    private const int LearnEveryAnswerUpTo = 64;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Senders { get; init; }

    internal bool Speaks(IReadOnlyList<PageResult>? pages) =>
        Senders is null or { Count: 0 } || SenderIdentity.Of(pages).Any(Senders.Contains);

    internal string Apply(string value, IReadOnlyList<PageResult>? pages) =>
        Speaks(pages) ? Run(Steps, value, pages) : value;

    /// <summary>Runs the steps in order over the trimmed value; the value itself comes back when they leave the text unchanged or clear it.</summary>
    private static string Run(IReadOnlyList<string> steps, string value, IReadOnlyList<PageResult>? pages)
    {
        var trimmed = value.Trim();
        // A blank value is never rewritten, so no step sees an empty text.
        if (trimmed.Length == 0)
        {
            return value;
        }

        var text = trimmed;
        foreach (var step in steps)
        {
            text = Step(step, text, pages);
        }

        // An empty result or an unchanged text hands back the caller's untrimmed value, so Judge
        // can test "no effect" by plain equality with the read.
        return text.Length > 0 && text != trimmed ? text : value;
    }

    // A month-day spelling: "3/15", "11-21". No year here; the document's year is found elsewhere.
    [GeneratedRegex(@"^(\d{1,2})[/.-](\d{1,2})$")]
    private static partial Regex MonthDay();

    // A date with its year somewhere in the document's own text (either word order).
    [GeneratedRegex(@"(?<![\d/.-])\d{1,2}[/.-]\d{1,2}[/.-](\d{4}|\d{2})(?![\d/.-])|(?<!\d)((?:19|20)\d{2})-\d{1,2}-\d{1,2}(?!\d)")]
    private static partial Regex FullDate();

    /// <summary>
    /// The year the document's own dates use most, the later one on a tie: the year for "year" steps, i.e. a
    /// date printed without its year.
    /// </summary>
    internal static int? DocumentYear(IReadOnlyList<PageResult>? pages)
    {
        if (pages is null)
        {
            return null;
        }

        var votes = pages.SelectMany(page => FullDate().Matches(page.Text ?? ""))
            .Select(match =>
            {
                // Group 1 is the year at the end of a slashed or dotted date, and group 2 is the
                // year leading an ISO-style "yyyy-M-d" date. Exactly one of them matches.
                var text = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                var year = int.Parse(text, CultureInfo.InvariantCulture);
                // Two-digit years pivot at 70: "69" reads as 2069 and "70" reads as 1970.
                return text.Length == 2 ? (year < 70 ? 2000 : 1900) + year : year;
            })
            .ToList();
        // Most-used year wins and a tie goes to the later year: with 2023 seen twice and 2024
        // twice, the answer is 2024. A document with no full date gives null, and "year" steps
        // then leave the value alone.
        return votes.Count == 0 ? null : votes.GroupBy(year => year).OrderByDescending(group => group.Count()).ThenByDescending(group => group.Key).First().Key;
    }

    // "year:MD:yyyy/MM/dd": take "M/D"-shaped values from this text — as month-day or day-month per the flag —
    // and write the document's own year. Anything else, or a year the document never states, is left alone.
    private static string Step(string step, string text, IReadOnlyList<PageResult>? pages = null)
    {
        // A step is its kind alone, or its kind and a value after the first ":".
        var colon = step.IndexOf(':', StringComparison.Ordinal);
        string kind;
        string hint;
        if (colon >= 0)
        {
            var name = step[..colon];
            var mark = step[(colon + 1)..];
            hint = mark;
            kind = name;
        }
        else
        {
            var name = step;
            hint = "";
            kind = name;
        }

        switch (kind)
        {
            case "year":
            {
                // The hint is "order:format", and the format may itself hold ":" because the split
                // is limited to two parts.
                var parts = hint.Split(':', 2);
                var match = MonthDay().Match(text.Trim());
                if (match is not { Success: true } || DocumentYear(pages) is not { } year)
                {
                    return text;
                }

                var first = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                var second = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                // Only "DM" swaps the two numbers. Any other flag, including a missing one, reads
                // month first.
                var (month, day) = parts[0] == "DM" ? (second, first) : (first, second);
                // Impossible dates are declined rather than thrown. "2/30" fails the day check,
                // and "2/29" passes only when the document's year is a leap year.
                return month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)
                    ? text
                    : new DateOnly(year, month, day).ToString(parts[1], CultureInfo.InvariantCulture);
            }
            case "before":
            {
                var index = text.IndexOf(hint, StringComparison.Ordinal);
                // A delimiter at index 0 is declined as well as a missing one, since cutting there
                // would leave nothing.
                return index <= 0 ? text : text[..index].TrimEnd();
            }
            case "after":
            {
                var index = text.LastIndexOf(hint, StringComparison.Ordinal);
                // The last occurrence is used. A delimiter that ends the text is declined, since
                // nothing would follow it.
                return index < 0 || index + hint.Length >= text.Length
                    ? text
                    : text[(index + hint.Length)..].TrimStart();
            }
            case "date":
            {
                // "date:<order>:<format>": the date the text itself holds, read in the given order, written in
                // the given format. A text with no date of its own is left alone.
                var parts = hint.Split(':', 2);
                if (DateReading.Within(text, parts[0]) is not { } date)
                {
                    return text;
                }

                return date.ToString(parts[1], CultureInfo.InvariantCulture);
            }
            case "number":
                return NumberIn(text);
            case "trim-end":
                // The hint is a set of characters, not a sequence: "trim-end:.)" strips any run of
                // '.' and ')' from the end, then whitespace.
                return text.TrimEnd(hint.ToArray()).TrimEnd();
            case "trim-start":
                return text.TrimStart(hint.ToArray()).TrimStart();
            case "name-first":
                return NameFirst(text);
            case "name-last":
                return NameLast(text);
            case "amount":
                return AmountIn(text, hint);
            case "case":
                return hint switch
                {
                    "upper" => text.ToUpperInvariant(),
                    "lower" => text.ToLowerInvariant(),
                    "title" => Title(text),
                    _ => text,
                };
            default:
                return text;
        }
    }

    // "Last, First M" -> "First M Last", and "Last, First, Jr" -> "First Last, Jr". Declines when a part is not
    // name-like, has more than three words, or the given name is a lone suffix.
    private static string NameFirst(string text)
    {
        var parts = text.Split(',').Select(part => part.Trim()).ToList();
        if (parts.Count is < 2 or > 3 || !NameWords().IsMatch(parts[0]) || !NameWords().IsMatch(parts[1]))
        {
            return text;
        }

        var surname = parts[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var given = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A lone given word that looks like a suffix means the comma split off a suffix, not a
        // given name. "Smith, Jr" stays as it is.
        if (surname.Length > 3 || given.Length > 3 || given.Length == 1 && IsSuffix(given[0]))
        {
            return text;
        }

        if (parts.Count == 2)
        {
            return $"{parts[1]} {parts[0]}";
        }

        // The optional third part must be a person's suffix.
        return PersonSuffixes.Contains(Letters(parts[2]))
            ? $"{parts[1]} {parts[0]}, {parts[2]}"
            : text;
    }

    private static string NameLast(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only two- or three-word texts without commas or digits are reordered. The last word
        // becomes the surname: "Ann Marie Lee" -> "Lee, Ann Marie".
        if (words.Length is not (2 or 3) || text.Contains(',', StringComparison.Ordinal)
            || text.Any(char.IsDigit))
        {
            return text;
        }

        return $"{words[^1]}, {string.Join(" ", words[..^1])}";
    }

    private static string Letters(string word) => new(word.Where(char.IsLetter).ToArray());

    private static bool IsSuffix(string word)
    {
        var letters = Letters(word);
        // Beyond the known lists, a short all-caps word with no vowel counts as a suffix, so
        // "LLP"-like credentials are kept. "SMITH" has a vowel and so does not count.
        return PersonSuffixes.Contains(letters) || CompanySuffixes.Contains(letters) || letters.Length is > 0 and <= 5
            && letters.All(char.IsUpper) && !HasVowel(letters);
    }

    private static bool HasVowel(string letters) => letters.Any(c => "AEIOUYaeiouy".Contains(c, StringComparison.Ordinal));

    // The one number inside a text with words around it ("Total: $1,500.00" -> "$1,500.00"). A text without
    // letters around its number is left alone.
    private static string NumberIn(string text)
    {
        var match = Worded().Match(text);
        // The text around the number must hold a letter. "$ 1500" or "(1500)" is left alone, while
        // "Total: 1500" yields "1500".
        return match.Success && (match.Groups["lead"].Value + match.Groups["tail"].Value).Any(char.IsLetter)
            ? match.Groups["number"].Value
            : text;
    }

    // Forms: plain ("1500" or "1500.25", dropping all-zero cents), with two decimals ("1500.00", declined for
    // more than two), comma-grouped ("$1,500" or "$1,500.25", keeping the currency mark and any decimals).
    private static string AmountIn(string text, string form)
    {
        var match = Amount().Match(text);
        if (!match.Success)
        {
            return text;
        }

        var digits = match.Groups["int"].Value.Replace(",", "", StringComparison.Ordinal);
        var cents = match.Groups["dec"].Value;

        switch (form)
        {
            case "plain":
                // All-zero cents are dropped: "1,500.00" -> "1500", but "1,500.50" -> "1500.50".
                if (cents.Trim('0').Length != 0)
                {
                    return digits + "." + cents;
                }
                return digits;
            case "plain2":
                // Shorter cents are padded and no cents become ".00": "1500.5" -> "1500.50" and
                // "1500" -> "1500.00". Three or more decimal places are declined.
                return cents.Length <= 2 ? digits + "." + cents.PadRight(2, '0') : text;
            case "grouped":
            {
                var groupedCommas = new StringBuilder(digits);
                // Commas go in every three digits from the right: "1234567" -> "1,234,567". The
                // currency mark is kept but not added.
                for (var i = digits.Length - 3; i > 0; i -= 3)
                {
                    groupedCommas.Insert(i, ',');
                }
                return match.Groups["sym"].Value + groupedCommas + (cents.Length > 0 ? "." + cents : "");
            }
        }

        return text;
    }

    // An all-caps text becomes title case: each word keeps its first letter and lowers the rest, suffixes and
    // Roman numerals stay upper case, and connectors after the first word go lower case ("SMITH OF ALBANY" ->
    // "Smith of Albany"). A text with any lower-case letter is left alone.
    private static string Title(string text)
    {
        if (!text.Any(char.IsLetter) || text.Any(char.IsLower))
        {
            return text;
        }

        var words = text.Split(' ');
        var any = false;
        for (var i = 0; i < words.Length; i++)
        {
            var word = words[i];
            var letters = Letters(word);
            if (letters.Length == 0)
            {
                continue;
            }

            if (IsSuffix(word) || Roman().IsMatch(letters))
            {
                any = true;
                continue;
            }

            // "any" makes sure the first real word is never lowered, so "THE SMITH CO" keeps "The"
            // capitalised.
            if (any && Connectors.Contains(letters))
            {
                words[i] = word.ToLowerInvariant();
                continue;
            }

            var cased = new StringBuilder(word.Length);
            var startOfWord = true;
            foreach (var c in word)
            {
                cased.Append(startOfWord ? c : char.ToLowerInvariant(c));
                // A letter is capitalised after any non-alphanumeric character, so "O'BRIEN-SMITH"
                // becomes "O'Brien-Smith".
                startOfWord = char.IsLetterOrDigit(c) is false;
            }
            words[i] = cased.ToString();
            any = true;
        }

        return string.Join(" ", words);
    }

    private static readonly string[] Delimiters = ["\n", " (", " - ", " – ", " — ", ": ", " / ", "/", ", ", " | ", " #"];

    // Words that stay lower case inside a shouted title ("SMITH AND SONS OF ALBANY" -> "Smith and Sons of Albany").
    private static readonly HashSet<string> Connectors = new(StringComparer.Ordinal)
    {
        "OF", "AND", "THE", "FOR", "AT", "IN", "ON", "BY", "TO", "DE", "LA",
    };

    // Known suffixes are an allow-list; beyond them, IsSuffix only takes a short all-caps word without vowels.
    private static readonly HashSet<string> PersonSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        // Person-name suffixes and credentials.
        "JR", "SR", "II", "III", "IV", "MD", "DO", "DDS", "DMD", "RN", "NP", "PA", "PHD", "ESQ", "CPA",
    };

    private static readonly HashSet<string> CompanySuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "INC", "LLC", "LLP", "LTD", "CORP", "CO", "PC", "PLLC",
    };

    /// <summary>
    /// This takes the leading run of marks that are neither letters, digits nor whitespace. Callers
    /// pass a reversed sequence to get the trailing run, which comes back reversed: "x.)" gives
    /// ").".
    /// </summary>
    internal static string WithoutCertainty(IEnumerable<char> characters) => new(characters
        .TakeWhile(c => char.IsLetterOrDigit(c) is false && char.IsWhiteSpace(c) is false)
        .ToArray());

    private static bool Same(string value, string answer, string kind) =>
        AnswerComparison.SameValue(value, answer, kind, false);

    private static Effect Judge(IReadOnlyList<string> steps, FormPair pair, string kind)
    {
        var rewritten = Run(steps, pair.Read, pair.Pages);
        if (rewritten == pair.Read)
        {
            return Effect.None;
        }

        var alreadyRight = Same(pair.Read, pair.Answer, kind);
        if (Same(rewritten, pair.Answer, kind))
        {
            // Changing a read that was already right into another accepted spelling neither helps
            // nor hurts.
            return alreadyRight ? Effect.None : Effect.PutRight;
        }

        // A rewrite that lands on a different wrong value counts as Other only when both the read
        // and the result were wrong and the result's letters and digits differ from the answer's.
        // Breaking a right read, or reaching the answer's content in a form the comparison
        // rejects, counts against the rule.
        return !alreadyRight && Content(rewritten) != Content(pair.Answer) ? Effect.Other : Effect.Contradicted;
    }

    /// <summary>
    /// The steps the answers teach, or null: first the best-ranked steps that hold for all senders, else the
    /// best-ranked steps limited to the senders on whose documents they hold up. Needs at least
    /// <see cref="Fewest"/> answers that disagree with what was read.
    /// </summary>
    internal static FormRewrite? Learn(IReadOnlyList<FormPair> pairs, string kind)
    {
        var disagreeing = pairs.Where(pair => Same(pair.Read, pair.Answer, kind) is false).ToList();
        if (disagreeing.Count < Fewest)
        {
            return null;
        }

        // Only the first MostProposing disagreeing answers propose steps, but every pair, agreeing
        // ones included, scores each proposal.
        var ranked = disagreeing.Take(MostProposing)
            .SelectMany(pair => Proposals(pair.Read, pair.Answer, kind, pair.Pages))
            .DistinctBy(steps => string.Join("\u001F", steps))
            .Select(steps =>
            {
                var put = 0;
                var wrong = 0;
                foreach (var pair in pairs)
                {
                    switch (Judge(steps, pair, kind))
                    {
                        case Effect.PutRight: put++; break;
                        case Effect.Contradicted: wrong++; break;
                    }
                }
                return (steps, put, wrong);
            })
            .OrderByDescending(item => item.put)
            .ThenBy(item => item.wrong)
            .ThenBy(item => item.steps.Count)
            .ThenBy(item => string.Join("\u001F", item.steps), StringComparer.Ordinal)
            .ToList();

        // The best-ranked steps that put right at least Fewest answers and Price times as many as they contradict.
        foreach (var item in ranked)
        {
            // For example, 8 put right with 2 contradicted passes (8 >= 4*2), but 8 with 3
            // contradicted does not.
            if (item.put >= Fewest && item.put >= Price * item.wrong)
            {
                return new FormRewrite(item.steps, item.put, item.wrong);
            }
        }

        // Failing that, the best-ranked steps that pass the same test for some senders, limited to those senders.
        foreach (var item in ranked)
        {
            var senders = new Dictionary<string, (int put, int wrong)>(StringComparer.Ordinal);
            foreach (var pair in pairs)
            {
                var effect = Judge(item.steps, pair, kind);
                if (effect is Effect.None or Effect.Other)
                {
                    continue;
                }

                // One answer can count towards several sender keys if its pages give more than one
                // identity.
                foreach (var key in SenderIdentity.Of(pair.Pages))
                {
                    var (put, wrong) = senders.GetValueOrDefault(key);
                    // Other effects were skipped above, so only put-right and contradicted reach a
                    // sender's tally.
                    senders[key] = effect == Effect.PutRight ? (put + 1, wrong) : (put, wrong + 1);
                }
            }

            var healthy = senders.Where(item => item.Value.put >= Fewest && item.Value.put >= Price * item.Value.wrong).ToList();
            if (healthy.Count > 0)
            {
                return new FormRewrite(
                    item.steps,
                    healthy.Sum(item => item.Value.put),
                    healthy.Sum(item => item.Value.wrong)) with { Senders = healthy.Select(item => item.Key).Order(StringComparer.Ordinal).ToList() };
            }
        }

        return null;
    }

    /// <summary>
    /// Replays the kind's answers in order: each is scored against the rule taught so far (put right,
    /// contradicted, or declined when there is no rule or it does not speak for the document), and the rule is
    /// relearned after every advancing answer up to <see cref="LearnEveryAnswerUpTo"/>, then after every further
    /// quarter. A changed rule, or none, starts the tally afresh.
    /// </summary>
    internal static RuleTally Replay(IReadOnlyList<(FormPair Pair, bool Advances)> answers, string kind)
    {
        var seen = new List<FormPair>();
        FormRewrite? taught = null;
        var right = 0;
        var wrong = 0;
        var declined = 0;
        var nextLearn = 1;

        foreach (var (pair, advances) in answers)
        {
            // Each answer is judged before it is added, so the rule is always scored on answers it
            // did not learn from.
            switch (taught is not null && taught.Speaks(pair.Pages) ? Judge(taught.Steps, pair, kind) : Effect.None)
            {
                case Effect.PutRight: right++; break;
                case Effect.Contradicted: wrong++; break;
                default: declined++; break;
            }

            if (advances)
            {
                seen.Add(pair);
                if (seen.Count >= nextLearn)
                {
                    relearn();
                    // Learning runs after answers 1, 2, … 64, then at quarter-steps: from 64 the
                    // next is at 80, then 100, then 125.
                    nextLearn = seen.Count < LearnEveryAnswerUpTo ? seen.Count + 1 : seen.Count + seen.Count / 4;
                }
            }
        }

        // A final relearn is made, but nothing is judged after it. When the rule changes here the
        // tally is zeroed, so it reports only evidence for the rule that ends up taught.
        relearn();
        return new RuleTally(right, wrong, declined);

        void relearn()
        {
            var previous = taught;
            taught = Learn(seen, kind);
            // No rule, other steps, or a differently scoped rule carries no evidence of the one it replaced.
            if (taught is null || taught.Steps.SequenceEqual(previous?.Steps ?? []) is false || taught.Senders is null != (previous?.Senders is null))
            {
                (right, wrong, declined) = (0, 0, 0);
            }
        }
    }

    private enum Effect { None, PutRight, Contradicted, Other }

    /// <summary>
    /// Step lists that map the read onto the answer: a month-day given the document's year; then, for the read
    /// as it is, cut at a delimiter, or reduced to its number, a date it holds written as the answer writes it,
    /// or trimmed marks, reordered names, a reformatted amount and a changed case.
    /// </summary>
    private static IEnumerable<IReadOnlyList<string>> Proposals(string read, string answer, string kind,
        IReadOnlyList<PageResult>? pages = null)
    {
        // A month-day read against an answer with a full date: the document's year, in either order and any
        // way the answer writes the date.
        var confirmed = DateReading.Confirmed(answer);
        // The year proposal is tried only for a bare month-day read against an answer that holds a
        // confirmed date.
        if (confirmed is { } stated && FormRewrite.MonthDay().IsMatch(read.Trim()))
        {
            string[] orders = ["MD", "DM"];
            foreach (var order in orders)
            {
                // When no written form is recognised from the answer, ISO order is tried so a
                // proposal can still be checked with Same.
                foreach (var written in DateReading.WrittenForms(stated, answer).DefaultIfEmpty("yyyy-MM-dd"))
                {
                    var steps = $"year:{order}:{written}";
                    if (Same(Step(steps, read, pages), answer, kind))
                    {
                        yield return [steps];
                    }
                }
            }
        }

        // Without a date in the answer, a read that lacks some letter or digit of the answer
        // cannot be reached by these steps, so proposing stops.
        if (confirmed is null && Holds(read, answer) is false)
        {
            yield break;
        }

        // Each probe is the steps proven so far and the text they leave. The untouched read is
        // always first, so simpler proposals come out before cut ones.
        var probes = new List<(string[] Steps, string Text)> { ([], read) };
        foreach (var delimiter in Delimiters.Where(read.Contains))
        {
            foreach (var step in new[] { $"before:{delimiter}", $"after:{delimiter}" })
            {
                var rewritten = Step(step, read);
                if (rewritten != read)
                {
                    probes.Add(([step], rewritten));
                }
            }
        }

        var number = NumberIn(read);
        if (number != read)
        {
            probes.Add((["number"], number));
        }

        foreach (var (proven, base_) in probes)
        {
            if (confirmed is { } date)
            {
                // Only orders that read the very date the answer states are kept, so an ambiguous
                // "03/04" yields whichever order matches.
                foreach (var order in DateReading.AllOrders.Where(candidate => DateReading.Within(base_, candidate) == date))
                {
                    foreach (var written in DateReading.WrittenForms(date, answer).DefaultIfEmpty("yyyy-MM-dd"))
                    {
                        var step = $"date:{order}:{written}";
                        if (Same(Step(step, base_), answer, kind))
                        {
                            yield return [.. proven, step];
                        }
                    }
                }
            }

            foreach (var trimmed in Trims(base_, answer))
            {
                var trimmedText = trimmed.Aggregate(base_, (value, step) => Step(step, value));

                foreach (var reorder in new[] { "", "name-first", "name-last" })
                {
                    var reordered = reorder.Length == 0 ? trimmedText : Step(reorder, trimmedText);
                    if (reorder.Length > 0 && reordered == trimmedText)
                    {
                        continue;
                    }

                    foreach (var form in new[] { "", "amount:plain", "amount:plain2", "amount:grouped" })
                    {
                        var formed = form.Length == 0 ? reordered : Step(form, reordered);
                        if (form.Length > 0 && formed == reordered)
                        {
                            continue;
                        }

                        foreach (var spell in new[] { "", "case:title", "case:upper", "case:lower" })
                        {
                            var cased = spell.Length == 0 ? formed : Step(spell, formed);
                            // Each stage must change the text, or it is left out. The final result
                            // must differ from the read and match the answer.
                            if (spell.Length > 0 && cased == formed || cased == read || Same(cased, answer, kind) is false)
                            {
                                continue;
                            }

                            var proposal = new List<string>(proven);
                            proposal.AddRange(trimmed);
                            proposal.AddRange([reorder, form, spell]);
                            // Empty stage placeholders are dropped, so a proposal lists only the
                            // steps that act.
                            yield return proposal.Where(step => step.Length > 0).ToList();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Whether the read holds every letter and digit of the answer, as often as the answer does (zeros aside),
    /// so that steps could plausibly get from one to the other.
    /// </summary>
    private static bool Holds(string read, string answer)
    {
        var have = Content(read).GroupBy(c => c).ToDictionary(group => group.Key, group => group.Count());
        // Zeros in the answer are not required, because amount steps can add them, as in "1500" ->
        // "1500.00".
        foreach (var needed in Content(answer).Where(c => c != '0'))
        {
            if (have.GetValueOrDefault(needed) == 0)
            {
                return false;
            }

            have[needed]--;
        }

        return true;
    }

    /// <summary>Trims of leading or trailing marks the text has and the answer lacks, starting with no trim at all.</summary>
    private static IEnumerable<string[]> Trims(string text, string answer)
    {
        yield return [];
        var end = WithoutCertainty(text.Reverse());
        var start = WithoutCertainty(text);
        // The read's marks are trimmed only when the answer has none at that end.
        var trimEnd = end.Length > 0 && WithoutCertainty(answer.Reverse()).Length == 0;
        var trimStart = start.Length > 0 && WithoutCertainty(answer).Length == 0;
        if (trimEnd)
        {
            yield return ["trim-end:" + end];
        }

        if (trimStart)
        {
            yield return ["trim-start:" + start];
        }

        if (trimEnd && trimStart)
        {
            yield return ["trim-start:" + start, "trim-end:" + end];
        }
    }

    /// <summary>
    /// This is a sorted multiset of upper-cased letters and digits, so two texts compare equal when
    /// they hold the same characters in any order or case.
    /// </summary>
    private static string Content(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).Order().ToArray());

    /// <summary>The steps in words, for showing to a person.</summary>
    internal string Describe()
    {
        var described = string.Join(", then ", Steps.Select(step =>
        {
            switch (step.Split(':', 2))
            {
                case ["before", var delimiter]: return delimiter == "\n" ? "the first line" : "the part before \"" + delimiter.Trim() + "\"";
                case ["after", var delimiter]: return delimiter == "\n" ? "the last line" : "the part after \"" + delimiter.Trim() + "\"";
                case ["date", var line]: { var parts = line.Split(':', 2); return "the date in it, written " + parts[^1]; }
                case ["year", var line]: { var parts = line.Split(':', 2); return "a month and day with the year of the document's other dates, written " + parts[^1]; }
                case ["number"]: return "the number in it";
                case ["trim-end", var edge]: return "without \"" + edge + "\" at its end";
                case ["trim-start", var edge]: return "without \"" + edge + "\" at its start";
                case ["name-first"]: return "\"Last, First\" as \"First Last\"";
                case ["name-last"]: return "\"First Last\" as \"Last, First\"";
                case ["amount", var form]: return form == "grouped" ? "the amount with its commas" : "the amount as plain digits";
                case ["case", var spell]: return $"in {spell} case";
                default: return step;
            }
        }));
        // Only the count of senders is shown, not the identifiers themselves.
        return Senders is { Count: > 0 } ? $"{described} ({Senders.Count} sender identifier(s))" : described;
    }

    // An amount: an optional currency mark, digits with or without comma grouping, optionally a decimal part.
    [GeneratedRegex(@"^(?<sym>\p{Sc})?\s*(?<int>\d{1,3}(?:,\d{3})+|\d+)(?:\.(?<dec>\d+))?$", RegexOptions.CultureInvariant)]
    private static partial Regex Amount();

    // One number with any non-digit text before and after it.
    [GeneratedRegex(@"^(?<lead>[^\d]*?)(?<number>\p{Sc}?(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)(?<tail>[^\d]*)$", RegexOptions.CultureInvariant)]
    private static partial Regex Worded();

    [GeneratedRegex(@"^[IVX]+$", RegexOptions.CultureInvariant)]
    private static partial Regex Roman();

    [GeneratedRegex(@"^[\p{L}][\p{L}.'’\- ]*$", RegexOptions.CultureInvariant)]
    private static partial Regex NameWords();
}
