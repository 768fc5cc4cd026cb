namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A reference list's entries, keyed by normalized name (<see cref="LookupKeys.NormalizeName"/>) and searched over a
/// case's lines: exact runs of a line's words, or of a line joined with the line under it, and, where the ladder
/// allows it, a near-miss reading held to the ladder's floor and runner-up margin.
/// </summary>
internal sealed class ListNames
{
    // Words shorter than this key nothing fuzzily.
    private const int ShortestTellingWord = 3;

    // A word keying more entries than this is too common to bind fuzzily.
    private const int CommonWord = 64;

    // The longest key in words, so the exact walk never looks past it.
    private int _longest;

    /// <summary>
    /// The ladder's minimum score - null when there is no ladder or it is not fuzzy.
    /// </summary>
    public double? FuzzyFloor { get; }

    /// <summary>
    /// The ladder's runner-up margin, 0 without a ladder; inert while <see cref="FuzzyFloor"/> is null.
    /// </summary>
    public double FuzzyMargin { get; }

    public int Count => _entries.Count;

    // key (normalized name) -> entries; word -> keys; entry -> keys
    private readonly Dictionary<string, List<string>> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> _keysByWord = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> _keysByEntry = new(StringComparer.Ordinal);

    public ListNames(IEnumerable<(string Name, string Entry)> rows, MatchLadderSettings? ladder = null)
    {
        FuzzyFloor = ladder is { Fuzzy: true } ? ladder.MinimumScore : null;
        FuzzyMargin = ladder?.RunnerUpMargin ?? 0;
        foreach (var (name, entry) in rows)
            foreach (var text in (string[])[name, entry]) // every column the rows offer, name first
        {
            var key = LookupKeys.NormalizeName(text);
            // A text that normalizes to nothing would key every empty line, so it is dropped.
            if (key.Length == 0) continue;
            if (!_entries.TryGetValue(key, out var contents))
            {
                _entries[key] = contents = [];
                // Only the first sighting of a key indexes its words; a repeated key just gains
                // entries below.
                var words = key.Split(' ');
                _longest = Math.Max(_longest, words.Length);
                foreach (var word in words.Where(word => word.Length >= ShortestTellingWord).Distinct(StringComparer.Ordinal))
                {
                    if (!_keysByWord.TryGetValue(word, out var keys)) _keysByWord[word] = keys = [];
                    keys.Add(key);
                }
            }
            // A duplicate row adds no second copy of its entry, so an exact match never yields the
            // same entry twice.
            if (!contents.Contains(entry, StringComparer.Ordinal)) contents.Add(entry);
            if (!_keysByEntry.TryGetValue(entry, out var entryKeys)) _keysByEntry[entry] = entryKeys = [];
            if (!entryKeys.Contains(key, StringComparer.Ordinal)) entryKeys.Add(key);
        }
    }


    public bool Lists(string value) => _entries.ContainsKey(LookupKeys.NormalizeName(value));

    public List<ListHit> Find(IReadOnlyList<CaseLine> lines, bool fuzzy)
    {
        var hits = new List<ListHit>();
        // Each line's normalized name, normalized once.
        var normals = new string[lines.Count];
        for (var i = 0; i < lines.Count; i++) normals[i] = LookupKeys.NormalizeName(lines[i].Text);

        for (var l = 0; l < lines.Count; l++)
        {
            var line = lines[l];
            var layout = normals[l];
            if (layout.Length == 0) continue;
            var words = layout.Split(' ');

            // Joined with the line directly under it: names straddle OCR lines that a wrap split. Tried only when
            // a word of the line keys an entry; when the joined run binds nothing, the line is searched alone.
            var before = hits.Count;
            // A joined run is tried only when some word of this line keys an entry; a line of
            // unrelated words never reaches into the line beneath.
            if (words.Any(_keysByWord.ContainsKey) && Under(lines, l) is { } continuation
                && IndexOf(lines, continuation) is var next && normals[next] is { Length: > 0 } below
                && Runs(words.Concat(below.Split(' ')).ToArray(), line, spanning: words.Length, hits))
            {
                // The continuation's own words are not skipped: the next line is still searched
                // alone on its own turn.
                continue;
            }
            Runs(words, line, 0, hits);

            // A list answer the OCR misspelled binds no key exactly: only then the near-miss rung.
            if (fuzzy && hits.Count == before && Near(words, words.Sum(word => word.Length)) is { } entry)
                hits.Add(new ListHit(entry, line));
        }
        return hits;
    }

    // Every run of words that keys an entry, longest first from each start; a run binds only where Whole admits
    // it, and the walk resumes past it. With spanning, only runs starting in the first line and reaching into the
    // continuation count.
    private bool Runs(string[] words, CaseLine line, int spanning, List<ListHit> hits)
    {
        var placed = false;
        // The line's letters, counted once for every run.
        var letters = words.Sum(word => word.Length);
        // With spanning, a run must start among the first line's words; with 0 every start is
        // tried.
        for (var first = 0; first < words.Length && (spanning == 0 || first < spanning); first++)
        {
            var matched = 0;
            // Bounded by the longest key: no longer run binds one.
            for (var last = Math.Min(_longest, words.Length - first); last > 0 && matched == 0; last--)
            {
                // A run ending inside the first line is one the line alone would find, so shorter
                // runs from this start are not tried.
                if (spanning > 0 && first + last <= spanning) break; // the continuation would repeat the anchor
                var name = string.Join(' ', words, first, last);
                if (_entries.TryGetValue(name, out var contents) && Whole(words, letters, first, last, name))
                {
                    foreach (var entry in contents) hits.Add(new(Entry: entry, Line: line));
                    matched = last;
                    placed = true;
                }
            }
            // After a bind the walk skips the matched words, so no second run starts inside one
            // already bound; without one it moves a single word.
            first += Math.Max(1, matched) - 1;
        }
        return placed;
    }

    private static int IndexOf(IReadOnlyList<CaseLine> lines, CaseLine line)
    {
        // Lines are matched by reference, so equal copies of a line cannot be mistaken for the one
        // Under returned.
        for (var i = 0; i < lines.Count; i++) if (ReferenceEquals(lines[i], line)) return i;
        return -1;
    }

    // The nearest line below this one: lower by no more than 2.2x the taller line's height, and offset in X by no
    // more than twice that height (0.02 at least). Y increases downward.
    internal static CaseLine? Under(IReadOnlyList<CaseLine> lines, int index)
    {
        var line = lines[index];
        CaseLine? nearest = null;
        foreach (var candidate in lines)
        {
            // Only lines strictly lower count; a line at the same Y is never its own continuation.
            if (ReferenceEquals(candidate, line) || candidate.Y <= line.Y) continue;
            var tallest = Math.Max(line.Height, candidate.Height);
            // A line with no height has no scale to judge distance by and is never paired.
            if (tallest <= 0 || candidate.Y - line.Y > 2.2 * tallest) continue;
            // For example, with a taller height of 0.01 the X offset may reach 0.02, the floor,
            // not 0.02 from twice the height.
            if (Math.Abs(candidate.X - line.X) > Math.Max(0.02, 2 * tallest)) continue;
            // The highest of the lines below wins.
            if (nearest is null || candidate.Y < nearest.Y) nearest = candidate;
        }
        return nearest;
    }

    /// <summary>
    /// Whether <paramref name="pages"/> print <paramref name="entry"/>: one of its keys - or its own normalized name
    /// when the list holds none - read whole among the words of a line, of a line joined with the line under it, or
    /// of two adjacent lines; glued into one word when five letters or more; or, with a fuzzy floor, a run of as many
    /// words scoring at the floor. Pages with nothing readable count as printing it.
    /// </summary>
    public bool Prints(string entry, IReadOnlyList<PageResult> pages)
    {
        // A listed entry is sought by every key that names it, which may be several names.
        if (!_keysByEntry.TryGetValue(entry, out var keys)) // an entry the list does not hold is sought by its own key
        {
            var key = LookupKeys.NormalizeName(entry);
            if (key.Length == 0) return false;
            keys = [key];
        }

        var grades = new List<string>();
        foreach (var page in pages)
        {
            // Each case line, and each joined with the line under it.
            var lines = CasePages.Of(page).Lines;
            for (var i = 0; i < lines.Count; i++)
            {
                grades.Add(lines[i].Text);
                if (Under(lines, i) is { } beneath)
                    grades.Add(lines[i].Text + " " + beneath.Text);
            }

            // The page's OCR lines - its text split on line breaks when it has none - each alone and each joined
            // with the next: a name wrapped across two lines reads as one.
            var tokens = (page.Lines.Count > 0
                ? page.Lines.Select(line => line.Text)
                : (page.Text ?? "").Split('\n')).ToList();
            for (var i = 0; i < tokens.Count; i++)
            {
                grades.Add(tokens[i]);
                if (i + 1 < tokens.Count) grades.Add(tokens[i] + " " + tokens[i + 1]);
            }
        }

        // Answers are normalized as the keys are, with no confusion fold (see LookupKeys.Fold).
        var answers = grades.Select(text => LookupKeys.NormalizeName(text))
            .Where(text => text.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // No readable text at all: nothing contradicts the entry.
        if (answers.Count == 0) return true;

        // A key printed whole among an answer's words, never inside a longer word.
        foreach (var key in keys)
        {
            var glued = key.Replace(" ", "", StringComparison.Ordinal);
            var keyWords = key.Split(' ');
            foreach (var answer in answers)
            {
                if ((" " + answer + " ").Contains(" " + key + " ", StringComparison.Ordinal))
                    return true;
                // For example, a key of two three-letter words glues to six letters and matches
                // inside a run-on word; a four-letter glue is too short to trust.
                if (glued.Length >= 5 && answer.Replace(" ", "", StringComparison.Ordinal)
                                               .Contains(glued, StringComparison.Ordinal))
                    return true; // glued run-on
                if (FuzzyFloor is { } floor) // the fuzzy rung, at the ladder's floor
                {
                    var words = answer.Split(' ');
                    // Each window has exactly the key's word count, so the fuzzy score always
                    // compares like-sized spans.
                    for (var start = 0; start + keyWords.Length <= words.Length; start++)
                    {
                        var span = string.Join(' ', words, start, keyWords.Length);
                        if (LookupMatcher.JaroWinkler(span, key) >= floor) return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// A name run bound to a whole line, never a fragment of one: five letters at least, no lettered word after it,
    /// and a one-word name only alone on its line, a longer one only at half the line's letters or more.
    /// </summary>
    private static bool Whole(string[] line, int lineLetters, int start, int nameWords, string name)
    {
        var nameLetters = name.Count(c => c != ' ');
        // For example, a two-word name of four letters is refused even alone on its line.
        if (nameLetters < 5) return false;
        // Any later word with a letter means the name is only the start of the line; trailing
        // digits or punctuation are allowed.
        if (line.Skip(start + nameWords).Any(word => word.Any(char.IsLetter))) return false;
        // For example, a six-letter two-word name on a line of twelve letters binds; on a line of
        // thirteen it does not.
        return nameWords == 1 ? line.Length == 1 : nameLetters >= 0.5 * lineLetters;
    }

    /// <summary>
    /// The near-miss rung: every key sharing a telling word with the line is scored against each run of as many
    /// words that <see cref="Whole"/> admits, each entry keeps its best score, and the best entry answers when it
    /// reaches the floor and leads its runner-up by the margin.
    /// </summary>
    private string? Near(string[] words, int letters)
    {
        if (FuzzyFloor is not { } floor) return null;
        // Each entry answers at its best binding key.
        var best = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var word in words.Where(word => word.Length >= ShortestTellingWord).Distinct(StringComparer.Ordinal))
        {
            // A word keying too many entries tells nothing.
            if (!_keysByWord.TryGetValue(word, out var keys) || keys.Count > CommonWord) continue;
            foreach (var key in keys)
            {
                var lengths = key.Count(c => c == ' ') + 1;
                for (var start = 0; start + lengths <= words.Length; start++)
                {
                    var span = string.Join(' ', words, start, lengths);
                    if (!Whole(words, letters, start, lengths, span)) continue;
                    var score = LookupMatcher.JaroWinkler(span, key);
                    // An entry reached through several keys or spans keeps only its highest score.
                    foreach (var entry in _entries[key]) best[entry] = Math.Max(best.GetValueOrDefault(entry), score);
                }
            }
        }
        // Equal scores are ordered by entry name, so the winner and runner-up are the same on
        // every run.
        var ranked = best.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).Take(2).ToList();
        if (ranked.Count == 0 || ranked[0].Value < floor) return null;
        // A winner within the margin of the runner-up is ambiguous: no answer.
        return ranked.Count > 1 && ranked[0].Value - ranked[1].Value < FuzzyMargin ? null : ranked[0].Key;
    }
}
