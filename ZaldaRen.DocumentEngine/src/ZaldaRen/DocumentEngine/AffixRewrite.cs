namespace ZaldaRen.DocumentEngine;

// One piece of the answer shape the reading keeps missing, learned from what the
// operator confirmed over this document class. Only text values are considered: an
// affix the operator's answer carries and the reading lacks, the same affix on at
// least a few reads, becomes a rule, so an unusual document class never gets a rule
// written from one case.
internal sealed record AffixRewrite(string Text, bool Suffix, int Support)
{
    internal const int LongestAffix = 6;
    internal const int Fewest = 3;

    /// <summary>
    /// Expects readings to have at least as many entries as train, paired by index. Any kind other
    /// than text learns nothing.
    /// </summary>
    internal static IReadOnlyList<AffixRewrite> Learn(
        IReadOnlyList<SearchExample> train, IReadOnlyList<string> readings, string kind)
    {
        if (!kind.Trim().Equals("text", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<AffixRewrite>();
        var removed = new Dictionary<(string Affix, bool Suffix), int>();
        for (var i = 0; i < train.Count; i++)
        {
            var reading = readings[i]?.Trim() ?? "";
            var answer = train[i].Answer.Trim();
            // Skips readings under 3 characters and answers that are not 1 to 6 characters longer
            // than the reading. Too short a reading matches almost anything as a prefix.
            if (reading.Length < LongestAffix / 2 || answer.Length <= reading.Length || answer.Length - reading.Length > LongestAffix)
                continue;
            if (answer.StartsWith(reading, StringComparison.Ordinal))
            {
                // Reading "1234" with answer "1234 kg" counts the suffix " kg". The untrimmed
                // affix is the key, so " kg" and "kg" are counted apart.
                var key = (answer[reading.Length..], true);
                removed[key] = removed.GetValueOrDefault(key) + 1;
            }
            else if (answer.EndsWith(reading, StringComparison.Ordinal))
            {
                var key = (answer[..^reading.Length], false);
                removed[key] = removed.GetValueOrDefault(key) + 1;
            }
        }
        var rewrites = new List<AffixRewrite>();
        // An affix with no letter or digit in it is not an affix but a boundary: the
        // space or comma the two meet at, which the scorer never notices because it
        // compares words rather than characters. Counting one as support would learn
        // "add a space" from evidence that is not one.
        rewrites.AddRange(removed.Where(pair => pair.Value >= Fewest && pair.Key.Affix.Any(char.IsLetterOrDigit))
            .OrderByDescending(pair => pair.Value)
            .Take(Fewest)
            .Select(pair => new AffixRewrite(pair.Key.Affix, pair.Key.Suffix, pair.Value)));
        return rewrites.AsReadOnly();
    }

    internal string Apply(string value)
    {
        // A value that already carries the affix, compared ignoring case and outer spaces, is
        // returned unchanged. This makes repeated application add it only once.
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
            return value;
        return Suffix
            ? trimmed.EndsWith(Text.Trim(), StringComparison.OrdinalIgnoreCase) ? value : trimmed + Text
            : trimmed.StartsWith(Text.Trim(), StringComparison.OrdinalIgnoreCase) ? value : Text + trimmed;
    }

    internal string Describe() => Suffix ? "\"" + Text + "\" added after the value" : "\"" + Text + "\" added before the value";
}
