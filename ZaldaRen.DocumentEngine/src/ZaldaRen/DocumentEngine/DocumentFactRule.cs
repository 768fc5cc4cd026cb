using System.Globalization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A field's value rebuilt from the document the field came from — the capture
/// date, or a part of the source file's name — for fields whose answer is
/// already written where the software can read it. A file-name rule is learnt
/// only from documents that arrived through the job's live intake; imported
/// history never adopts one.
/// </summary>
internal static partial class DocumentFactRule
{
    internal const string CaptureDate = "capture-date";
    internal const string FileName    = "file-name";

    /// <summary>Documents a rule has to be right on before it is proposed.</summary>
    internal const int SupportNeeded = 2;

    /// <summary>Word positions each from the front and the back of a file name — enough for every name an operator ships, few enough to search exhausted.</summary>
    internal const int TokensLooked = 8;

    /// <summary>
    /// Underscores, hyphens, whitespace and dots all split words. Runs of them count as one split,
    /// and empty tokens are dropped after splitting.
    /// </summary>
    [GeneratedRegex(@"[_\-\s.]+")]
    private static partial Regex Separators();

    // ── what is learnt ─────────────────────────────────────────────────────────
    internal static IEnumerable<DocumentFactSpec> Learn(IReadOnlyList<SearchExample> train, string kind)
    {
        // Blank answers are dropped before counting support, so they never vote for or against a
        // rule.
        var answered = train.Where(example => example.Answer.Trim().Length > 0).ToList();

        if (IsDate(kind))
        {
            // Every answered document is counted, not only those with a capture date. A document
            // with no capture date just adds nothing toward SupportNeeded, and wrong ones do not
            // veto.
            if (answered.Count(example =>
                    example.Facts?.CapturedOn is { } captured && DayOf(example.Answer) == captured) >= SupportNeeded)
                yield return new DocumentFactSpec(
                    CaptureDate, FormatOf(answered.Select(example => example.Answer)), null, null);
        }

        // A file is only named at intake, so only the live archive can support a
        // file-name rule; `FileNameRefusal` reports how many of these were turned away.
        if (LearnFileName(answered.Where(example => example.Facts is { Live: true }).ToList(), kind) is { } spec)
            yield return spec;
    }

    /// <summary>
    /// Why no file-name rule had enough live support to be proposed: the rule
    /// that imported history would have given, how many train documents it gets
    /// right, and how many of them arrived through live intake. <c>null</c> where
    /// a rule was learnt, or where not even imported history gives one.
    /// </summary>
    internal static string? FileNameRefusal(IReadOnlyList<SearchExample> train, string kind)
    {
        var answered  = train.Where(example => example.Answer.Trim().Length > 0).ToList();
        var live      = answered.Count(example => example.Facts is { Live: true });
        // Learning is rerun here on the live documents, the same way Learn does it, so a refusal
        // is reported only when Learn itself would yield no file-name rule.
        if (LearnFileName(answered.Where(example => example.Facts is { Live: true }).ToList(), kind) is not null)
            return null;

        // Which rule would have been learnt had imported history counted — or
        // `null`, meaning there was no such rule to refuse at all.
        var history   = LearnFileName([..answered.Select(example => example with
            {
                Facts = (example.Facts ?? new DocumentFacts(null, null, null, false)) with { Live = true },
            })], kind);
        if (history is null)
            return null;

        var adoptWould = answered.Count(example =>
        {
            // The same live override is applied when scoring. Otherwise Execute would refuse every
            // imported document and the count would only reflect live ones.
            var value = Execute(history, (example.Facts ?? new DocumentFacts(null, null, null, false)) with { Live = true }, kind);
            return value is not null && RuleSearch.Same(value, example.Answer, kind, held: false);
        });
        // adoptWould is out of all answered documents, including those without a source name.
        return $"a file-name rule was not tried: {Describe(history)} gives the answer on {adoptWould} of {answered.Count} train documents, " +
               $"but {(live != 0 ? $"only {live}" : "none")} arrived through the job's live intake, and imported history never adopts one";
    }

    /// <summary>
    /// The capture-date rule's standing on the training documents: how many
    /// carry a capture date, how many of those it gets right and wrong, and
    /// whether that is enough for it to be proposed.
    /// </summary>
    internal static string? CaptureSummary(IReadOnlyList<SearchExample> train, string kind)
    {
        if (!IsDate(kind)) return null;
        var relevant = train.Where(example => example.Answer.Trim().Length > 0).ToList();
        if (relevant.Count == 0) return null;

        var scored = relevant.Where(example => example.Facts?.CapturedOn is not null).ToList();
        if (scored.Count == 0) return null;
        var right = scored.Count(example =>
        {
            var answer = DayOf(example.Answer);
            // Facts is not null here, because the filter above kept only documents with a capture
            // date. An answer that does not read as a date gives null and counts as wrong.
            return answer == example.Facts.CapturedOn;
        });
        return $"capture date: {scored.Count} scored on train, right {right}, wrong {scored.Count - right}; {relevant.Count - scored.Count} without a capture date skipped" +
               (right >= SupportNeeded ? "" : $" (not proposed: {SupportNeeded} must be right)");
    }

    /// <summary>The written forms a date answer is matched against, in order of preference.</summary>
    private static readonly string[] DateFormats =
        ["MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd", "MM-dd-yyyy", "M-d-yyyy", "MM/dd/yy", "M/d/yy", "dd/MM/yyyy", "yyyyMMdd", "MM.dd.yyyy"];

    private static DocumentFactSpec? LearnFileName(IReadOnlyList<SearchExample> live, string kind)
    {
        // Each mapping counts at most once per document.
        var votes = new Dictionary<string, (DocumentFactSpec Spec, int Count)>(StringComparer.Ordinal);

        foreach (var example in live)
        {
            if (example.Facts?.SourceName is not { } name) continue;
            var tokens = Tokens(name);

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var spec in Mappings(tokens, example.Answer, kind))
            {
                // The key joins the indexes and the order, leaving out the format. The same
                // reading found twice in one name, for example through overlapping front and back
                // indexes, then counts once.
                var key = string.Join(",", spec.Tokens!) + "|" + spec.Order;
                if (!seen.Add(key)) continue;
                votes[key] = (spec, votes.GetValueOrDefault(key).Count + 1);
            }
        }
        if (votes.Count == 0) return null;

        // Most documents first, then the mapping reading nearest the name's ends.
        var (best, count) = votes.Values
            .OrderByDescending(vote => vote.Count)
            .ThenBy(vote => vote.Spec.Tokens!.Sum(Math.Abs))
            .First();
        // Only the best mapping's count is checked. A weaker mapping is never considered, even if
        // the best falls short of SupportNeeded.
        if (count < SupportNeeded) return null;
        // The format comes from every answer passed in, not only those the chosen mapping reads
        // correctly.
        return IsDate(kind) ? best with { Format = FormatOf(live.Select(example => example.Answer)) } : best;
    }

    /// <summary>Alphanumeric runs in the name's stem, in file order.</summary>
    private static IReadOnlyList<string> Tokens(string name) =>
        [.. Separators().Split(Path.GetFileNameWithoutExtension(name)).Where(token => token.Length > 0)];

    /// <summary>The token at a spec's index: from zero at the front, from -1 at the back. Null where the name is shorter.</summary>
    private static string? TokenAt(IReadOnlyList<string> tokens, int index)
    {
        // A back index of -1 is the last token. Where the name has fewer tokens than the index
        // reaches back, this gives null rather than throwing.
        if (index < 0) return tokens.Count + index < 0 ? null : tokens[tokens.Count + index];
        return index >= tokens.Count ? null : tokens[index];
    }

    /// <summary>
    /// Front indexes run 0..n-1 and back indexes -1..-n, each capped at TokensLooked. A short name
    /// therefore reaches the same token both ways, and each reading is voted on separately.
    /// </summary>
    private static IEnumerable<int> Indexes(int count) =>
        Enumerable.Range(0, Math.Min(count, TokensLooked)).Concat(
        Enumerable.Range(1, Math.Min(count, TokensLooked)).Select(back => -back));

    /// <summary>
    /// Candidate rules the answer demands of this file: every part that is the
    /// answer, and — for dates, which have orders — every triple of parts a date
    /// reading of which is the answer.
    /// </summary>
    private static IEnumerable<DocumentFactSpec> Mappings(IReadOnlyList<string> tokens, string answer, string kind)
    {
        if (!IsDate(kind))
        {
            foreach (var index in Indexes(tokens.Count))
                if (TokenAt(tokens, index) is { } token && RuleSearch.Same(token, answer, kind, held: false))
                    yield return new DocumentFactSpec(FileName, null, [index], null);
            yield break;
        }

        // A date answer that the interpreter cannot read as a day proposes no mapping from this
        // file.
        if (DayOf(answer) is not { } day) yield break;
        var indexes = Indexes(tokens.Count).Where(index =>
            TokenAt(tokens, index) is { } token && token.All(char.IsAsciiDigit)).ToList();

        // `02-01-2021` is either; the order decides which, and every order that
        // yields the day is learnt.
        foreach (var order in new[] { "MDY", "DMY", "YMD" })
            foreach (var a in indexes)
                foreach (var b in indexes)
                    foreach (var c in indexes)
                        if (a != b && b != c && a != c && a >= 0 == b >= 0 && b >= 0 == c >= 0 && a < b && b < c
                            && DateFrom([TokenAt(tokens, a)!, TokenAt(tokens, b)!, TokenAt(tokens, c)!], order) == day)
                            yield return new(FileName, null, [a, b, c], order);
    }

    private static DateOnly? DateFrom(IReadOnlyList<string> parts, string order)
    {
        // Part parses only the digit strings Mappings and Execute have already checked are all
        // digits. The length check below keeps int.Parse from overflowing.
        int Part(char which) => int.Parse(parts[order.IndexOf(which)], CultureInfo.InvariantCulture);
        try
        {
            // A date part of more than four digits is a counter or a batch id, not a date.
            if (parts.Any(part => part.Length > 4)) return null;
            var year = Part('Y');
            // A two-digit year pivots at 70: "69" reads as 2069 and "70" as 1970. Any year length
            // other than two or four is refused.
            if (parts[order.IndexOf('Y')].Length == 2) year += year < 70 ? 2000 : 1900;
            else if (parts[order.IndexOf('Y')].Length != 4) return null;
            // An impossible month or day, such as month 13, throws here and becomes null through
            // the catch below.
            return new DateOnly(year, Part('M'), Part('D'));
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    // ── executing ──────────────────────────────────────────────────────────────
    /// <summary>The value the spec gives this document, or <c>null</c> where it does not.</summary>
    internal static string? Execute(DocumentFactSpec spec, DocumentFacts? facts, string kind)
    {
        if (facts is null) return null;
        // The capture-date rule ignores Live. Only file-name rules need the document to have come
        // through live intake.
        if (spec.Fact == CaptureDate) return facts.CapturedOn is { } captured
            ? captured.ToString(spec.Format ?? "yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
        // Execute refuses a file-name rule on an imported document even if the name would read
        // correctly. This matches learning, which only counts live documents.
        if (spec.Fact != FileName || !facts.Live || facts.SourceName is not { } name
            || spec.Tokens is not { Count: > 0 } indexes) return null;

        var tokens = Tokens(name);
        var parts  = indexes.Select(index => TokenAt(tokens, index)).ToList();
        if (parts.Any(part => part is null)) return null;

        // Order is null only for a non-date rule, which always has a single index.
        if (spec.Order is null) return parts[0];

        // Learning only picked all-digit tokens, so a letter in the new name's token means the
        // rule does not apply there.
        if (parts.Any(part => !part!.All(char.IsAsciiDigit))) return null;
        return DateFrom([.. parts!], spec.Order) is { } day ? day.ToString(spec.Format ?? "yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }

    /// <summary>What the rule explains finding, word for word: "the source file name's last part". <see cref="Stamp"/> tells rules apart; this tells the reason.</summary>
    internal static string Describe(DocumentFactSpec spec)
    {
        if (spec.Fact == CaptureDate) return "the document's capture date, written " + spec.Format;
        if (spec.Order is not null)
            return $"the date in the source file name's {string.Join(", ", spec.Tokens!.Select(Place))} parts ({spec.Order}), written {spec.Format}";
        return "the source file name's " + Place(spec.Tokens![0]) + " part";
    }

    private static string Place(int index) =>
        index < 0 ? index == -1 ? "last" : Ordinal(-index) + " from last" : Ordinal(index + 1);

    /// <summary>
    /// Numbers ending in 11, 12 or 13 take "th" (11th, 112th); otherwise the last digit decides
    /// (21st, 22nd, 103rd).
    /// </summary>
    private static string Ordinal(int number) => number.ToString() + (number % 100) switch
    {
        11 or 12 or 13 => "th",
        _ => (number % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" },
    };

    /// <summary>
    /// What tells this rule from another: the fact, its format, the name parts
    /// read and their date order.
    /// </summary>
    internal static string Stamp(DocumentFactSpec spec) =>
        $"{spec.Fact}:{spec.Format}:{string.Join(",", spec.Tokens ?? [])}:{spec.Order}";

    private static bool IsDate(string kind) => kind.Equals("date", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The day a date answer means, or <c>null</c> — as the field-value
    /// interpreter reads it under the job's effective date order.
    /// </summary>
    private static DateOnly? DayOf(string answer) =>
        FieldValueInterpreter.Interpret("date", answer.Trim(), JobDateOrder.Effective) is
            { Status: "valid", CanonicalValue: { } canonical } &&
            DateOnly.TryParseExact(canonical, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var day)
                ? day : null;

    /// <summary>
    /// The written form the answers share: each answer counts for the first
    /// form it round-trips through, the form most answers share wins, an earlier
    /// one on a tie. <c>yyyy-MM-dd</c> where no answer is written in any of them.
    /// </summary>
    private static string FormatOf(IEnumerable<string> answers) =>
        answers.Select(answer => answer.Trim())
            .Where(answer => answer.Length > 0)
            .SelectMany(answer => DateFormats
                .Where(format => DateOnly.TryParseExact(answer, format, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsed) && parsed.ToString(format, CultureInfo.InvariantCulture) == answer)
                .Take(1))
            .GroupBy(format => format)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => Array.IndexOf(DateFormats, group.Key))
            .Select(group => group.Key)
            .FirstOrDefault() ?? "yyyy-MM-dd";
}
