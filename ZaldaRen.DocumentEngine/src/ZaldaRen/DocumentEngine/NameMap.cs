namespace ZaldaRen.DocumentEngine;

/// <summary>Evidence-gated correction of malformed name words for alignment and audit only: learned
/// rendering support must clear the conservative gate or the original text is kept.</summary>
internal static class NameMap
{
    private static readonly HashSet<string> LegalSuffixes = new(StringComparer.Ordinal)
    {"LLC","L","INC","INCORPORATED","CO","COMPANY","CORP","CORPORATION","LTD","LIMITED",
     "LP","LLP","PC","PLLC","PLC","PA","GMBH","AG","SA","NV","BV","THE"};

    /// <summary>Deterministic alignment/audit identity, never rendered text: legal suffixes and
    /// punctuation are insignificant, so one party contributes evidence across renderings.</summary>
    internal static string Key(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var words = System.Text.RegularExpressions.Regex.Split(value.ToUpperInvariant(), @"[^\p{L}\p{N}]+")
            .Where(word => word.Length > 0).ToList();
        while (words.Count > 1 && LegalSuffixes.Contains(words[^1])) words.RemoveAt(words.Count - 1);
        if (words.Count > 1 && words[0] == "THE") words.RemoveAt(0);
        return string.Concat(words);
    }

    /// <summary>Text alone: name words here are free text a reader reproduces by looking at the
    /// document, unlike a selection index valid only against its captured option order.</summary>
    internal static bool Applies(string kind) => kind.Trim().Equals("text", StringComparison.OrdinalIgnoreCase);

    /// <summary>Support counts answer renderings among training examples under the key of their
    /// target and the key of their document-only prior reading; null when the corrector is not
    /// justified at all and the artifact should carry no map.</summary>
    internal static IReadOnlyList<NameMapEntry>? Learn(
        IReadOnlyList<SearchExample> train, IReadOnlyList<string> readings)
    {
        Dictionary<string, Dictionary<string, int>> evidence = new(StringComparer.Ordinal);
        bool genuine = false;
        // readings is indexed in step with train, so it needs at least as many items.
        for (int index = 0; index < train.Count; index++)
        {
            string target = train[index].Answer.Trim();
            if (target.Length == 0) continue;
            // Distinct makes an example whose reading and target share a key count once, not
            // twice, under that key.
            foreach (string key in new[] { Key(target), Key(readings[index]) }.Where(key => key.Length > 0).Distinct(StringComparer.Ordinal))
            {
                if (!evidence.TryGetValue(key, out Dictionary<string, int>? answers))
                    evidence[key] = answers = new Dictionary<string, int>(StringComparer.Ordinal);
                answers[target] = answers.GetValueOrDefault(target) + 1;
            }
            if (readings[index] is string reading && !string.Equals(reading.Trim(), target, StringComparison.Ordinal)
                && Key(reading).Length > 0) genuine = true;
        }
        // A perfect prior reads every rendering back unchanged, leaving nothing to correct, and
        // without a rendering supported twice there is no evidence either; carry no map then.
        if (!genuine || !evidence.Values.Any(answers => answers.Values.Max() >= 2)) return null;
        List<NameMapEntry> names = [];
        names.AddRange((
            from pair in evidence
            let best = pair.Value.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).First()
            select new NameMapEntry(pair.Key, best.Key, best.Value, pair.Value.Sum(item => item.Value) - best.Value)
        ).OrderBy(entry => entry.Key, StringComparer.Ordinal));
        return names.AsReadOnly();
    }

    /// <summary>Applies with one example's own contribution withheld: in-window fits pass the
    /// reading and gold through here so tuning sees exactly the evidence the artifact will carry.
    /// Exact key match wins; failing that a supported rendering whose words begin a longer reading
    /// models the register that setup writes back down.</summary>
    internal static string Apply(
        IReadOnlyList<NameMapEntry>? names, string value, SearchExample? leaveOut, string kind)
    {
        // Kinds other than text, such as selection indexes, are returned unchanged.
        if (names is null || names.Count == 0 || !Applies(kind)) return value;
        string key = Key(value);
        if (key.Length == 0) return value;
        NameMapEntry? match = Find(names, key) ?? Prefixed(names, value);
        if (match is null) return value;
        int support = match.Support, against = match.Against;
        if (leaveOut is not null)
        {
            string leaving = leaveOut.Answer.Trim();
            // This takes back the withheld example's vote: from support if its answer matches,
            // otherwise from against.
            if (leaving.Length > 0) { if (leaving == match.Answer) support--; else against--; }
        }
        // Both conditions must hold: support of at least one and at least four times the opposing
        // count. For example, 8 for and 2 against applies the answer, while 7 for and 2 against
        // keeps the text. Withholding an example can take against to -1, so it is clamped to zero
        // here.
        return support >= 1 && support >= 4 * Math.Max(0, against) ? match.Answer : value;
    }

    /// <summary>
    /// This strips suffixes like Key, but it keeps a leading THE and returns the separate words,
    /// not a joined key.
    /// </summary>
    private static string[] Words(string value)
    {
        List<string> words = System.Text.RegularExpressions.Regex.Split(value.ToUpperInvariant(), @"[^\p{L}\p{N}]+")
            .Where(word => word.Length > 0).ToList();
        while (words.Count > 1 && LegalSuffixes.Contains(words[^1])) words.RemoveAt(words.Count - 1);
        return words.ToArray();
    }

    /// <summary>
    /// The index is cached per list instance, so a list must not be changed after it is first used
    /// for prefix matching.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        IReadOnlyList<NameMapEntry>, Dictionary<string, List<(string[] Words, NameMapEntry Entry)>>> Prefixes = new();

    private static NameMapEntry? Prefixed(IReadOnlyList<NameMapEntry> names, string value)
    {
        // Built once per map (ConditionalWeakTable): the supported rendering whose full
        // suffix-stripped words form a strict proper prefix of this one, longest first.
        Dictionary<string, List<(string[] Words, NameMapEntry Entry)>> index = Prefixes.GetValue(names, list => list
            .Where(entry => entry.Key == Key(entry.Answer))
            .Select(entry => (Words: Words(entry.Answer), Entry: entry))
            .Where(item => item.Words.Length > 0 && item.Words[0].Length >= 3)
            .GroupBy(item => item.Words[0], StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.Words.Length).ToList(), StringComparer.Ordinal));
        string[] parts = Words(value);
        // At least two words are needed, since a candidate has to be a strictly shorter prefix.
        if (parts.Length < 2 || !index.TryGetValue(parts[0], out List<(string[] Words, NameMapEntry Entry)>? candidates)) return null;
        foreach (var (candidateWords, entry) in candidates)
            if (candidateWords.Length < parts.Length && candidateWords.SequenceEqual(parts.Take(candidateWords.Length), StringComparer.Ordinal))
                return entry;
        return null;
    }

    private static NameMapEntry? Find(IReadOnlyList<NameMapEntry> names, string key)
    {
        int low = 0, high = names.Count - 1;
        while (low <= high)
        {
            // This binary search depends on the list being in ordinal Key order, which Learn sets
            // up. A map from any other source must keep that order or matches are missed.
            int middle = (low + high) / 2, order = string.CompareOrdinal(names[middle].Key, key);
            if (order == 0) return names[middle];
            if (order < 0) low = middle + 1; else high = middle - 1;
        }
        return null;
    }

    /// <summary>
    /// Entries are joined with the ASCII record and unit separators, so field boundaries can't
    /// shift. The hash keeps 16 hex characters, which is 64 bits. It depends on entry order, so an
    /// unsorted list gives a different stamp.
    /// </summary>
    internal static string Stamp(IReadOnlyList<NameMapEntry> names) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join("\u001E", names.Select(entry =>
                $"{entry.Key}\u001F{entry.Answer}\u001F{entry.Support}\u001F{entry.Against}")))))[..16];
}
