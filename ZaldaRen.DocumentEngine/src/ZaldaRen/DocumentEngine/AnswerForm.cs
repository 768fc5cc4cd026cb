using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a field's answer has always <b>looked</b> like, learned from the answer key itself:
/// one line, a valid value of its typed kind, and, for text fields answered from a small
/// closed vocabulary, that vocabulary.
/// </summary>
internal sealed record AnswerForm(bool SingleLine, bool Typed)
{
    /// <summary>Fewest keyed answers a closed list is learned from.</summary>
    internal const int ClosedListAnswers = 20;

    /// <summary>
    /// Most distinct keys a closed list may hold.
    /// </summary>
    internal const int ClosedListValues = 30;

    private static readonly char[] LineBreaks = ['\n', '\r'];

    private static readonly HashSet<string> TypedKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "date", "integer", "number", "decimal", "currency", "percentage", "email"
    };

    /// <summary>The closed vocabulary mined from the answer key, when there is one.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Values { get; init; }

    /// <summary>Null when the answers show no form at all.</summary>
    internal static AnswerForm? Learn(IEnumerable<string> answers, string kind)
    {
        var values = answers.Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
        if (values.Count == 0) return null;
        var singleLine = values.All(value => value.IndexOfAny(LineBreaks) < 0);
        // Typed only when the kind is a typed one and every keyed answer interprets as valid.
        var typed = TypedKinds.Contains(kind.Trim()) &&
                    values.All(value => FieldValueInterpreter.Interpret(kind, value).Status == "valid");
        var field = ClosedList(values, kind);
        // A form is returned when at least one of the three rules holds; otherwise there is
        // nothing to check.
        return singleLine || typed || field is not null ? new AnswerForm(singleLine, typed) { Values = field } : null;
    }

    private static IReadOnlyList<string>? ClosedList(IReadOnlyList<string> values, string kind)
    {
        // Only text fields keyed often enough, whose answers fall into few keys that each
        // repeat and all carry a letter or digit, get a list; each key keeps its most
        // frequent spelling.
        if (values.Count < ClosedListAnswers || !kind.Trim().Equals("text", StringComparison.OrdinalIgnoreCase))
            return null;
        // Answers with no letter or digit have an empty key and are left out of the groups.
        var groups = values.GroupBy(Key).Where(group => group.Key.Length > 0).ToList();
        // Each key must average at least four answers; with 20 answers, at most 5 keys. Any
        // dropped empty-key answer also rejects the list.
        if (groups.Count > ClosedListValues || groups.Count * 4 > values.Count ||
            groups.Sum(group => group.Count()) < values.Count)
            return null;
        // Ties between spellings go to the ordinal-first one, and the list itself is
        // ordinal-sorted, so the result is stable.
        return [.. groups.Select(group => group.GroupBy(value => value, StringComparer.Ordinal)
            .OrderByDescending(same => same.Count()).ThenBy(same => same.Key, StringComparer.Ordinal)
            .First().Key).Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// One value's comparison key, which ignores capitalization and punctuation.
    /// </summary>
    internal static string Key(string value) =>
        new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>Whether a reading keeps the single-line rule, the kind's, and the closed list by key.</summary>
    internal bool Fits(string value, string kind) =>
        (!SingleLine || value.IndexOfAny(LineBreaks) < 0) &&
        (!Typed || FieldValueInterpreter.Interpret(kind, value).Status == "valid") &&
        (Values is null || Values.Any(member => Key(member) == Key(value)));

    /// <summary>
    /// The listed spelling when this reading's key is listed, otherwise the nearest listed
    /// value when exactly one is close enough, otherwise the reading itself.
    /// </summary>
    internal string Snap(string value) => Values?.FirstOrDefault(member => Key(member) == Key(value) && member != value) ??
                                          (Values is not null && Values.All(member => Key(member) != Key(value))
                                              ? Nearest(value, Values)
                                              : null) ?? value;

    /// <summary>
    /// The one listed value within one edit of the reading's key (two for keys of twelve or
    /// more characters) and at least two edits clear of the runner-up; null for keys shorter
    /// than four characters.
    /// </summary>
    internal static string? Nearest(string value, IReadOnlyList<string> values)
    {
        var key = Key(value);
        // Short keys are too easy to reach by one edit, so they are never snapped.
        if (key.Length < 4) return null;
        var scored = values
            .Select(member => (Text: member, Edits: Edits(key, Key(member))))
            .OrderBy(item => item.Edits)
            .ToList();
        // A gap of two edits to the runner-up is required; keys 1 and 2 edits away reject the
        // snap.
        return scored.Count is 0 || scored[0].Edits > (key.Length >= 12 ? 2 : 1) ||
               scored.Count != 1 && scored[1].Edits < scored[0].Edits + 2
            ? null
            : scored[0].Text;
    }

    /// <summary>
    /// Levenshtein distance kept one row at a time; "ABC" to "ABD" is 1.
    /// </summary>
    private static int Edits(string a, string b)
    {
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var next = new int[b.Length + 1];
            next[0] = i;
            for (var j = 1; j <= b.Length; j++)
                next[j] = Math.Min(Math.Min(row[j] + 1, next[j - 1] + 1), row[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            row = next;
        }

        return row[b.Length];
    }
}
