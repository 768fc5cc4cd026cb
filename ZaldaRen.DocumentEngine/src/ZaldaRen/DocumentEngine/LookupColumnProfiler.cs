/*
 * Decides whether a sampled text column holds codes or names. Blank samples are dropped and the
 * rest trimmed, then a set of ratios is measured: spaces, word count, digits, letter-digit mixes,
 * spread of lengths, distinctness, a shared leading prefix and company-style endings. Each ratio
 * past a threshold adds a weighted reason to either the code side or the name side, and the
 * heavier side wins. The result also carries the reasons for and against the choice, sorted by
 * weight, along with the rounded measurements.
 */
namespace ZaldaRen.DocumentEngine;

internal static class LookupColumnProfiler
{
    static readonly string[] LegalSuffixes = { "INC", "INCORPORATED", "LLC", "LTD", "CORP" };

    public const int MaxProfiledRows = 20_000;

    public static DataTableColumnProfile Profile(string column, IReadOnlyList<string> sampledValues)
    {
        var values = sampledValues.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToList();
        // An all-blank sample is reported as a name with zero confidence. Returning here also
        // keeps SharedPrefix from reading the first element of an empty list.
        if (values.Count == 0)
            return new(column, "name", 0, [], ["The column is empty, so there was nothing to read."], sampledValues.Count, 0, 0, 0, 0, 0, 0, 0, null);

        var distinctCount = values.Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Distinctness ignores case. For example, 100 values with 97 distinct gives 0.97, which
        // falls between the two thresholds below and adds no signal.
        var distinctRatio = (double)distinctCount / values.Count;
        var averageWords = values.Average(value => value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length);
        var withSpace = values.Count(value => value.Any(char.IsWhiteSpace)) / (double)values.Count;
        var totalLength = values.Sum(value => (long)value.Length);
        var digitRatio = totalLength == 0 ? 0 : (double)values.Sum(value => (long)value.Count(char.IsDigit)) / totalLength;
        var mixedTokens = values.Count(value => value.Any(char.IsLetter) && value.Any(char.IsDigit)) / (double)values.Count;
        var meanLength = values.Average(value => value.Length);
        // This is the standard deviation of the lengths divided by the mean length. Lengths 4 and
        // 6 give a mean of 5 and a deviation of 1, so 0.2, which also lands between the
        // thresholds.
        var variance = meanLength <= 0 ? 0 : Math.Sqrt(values.Average(value => Math.Pow(value.Length - meanLength, 2))) / meanLength;
        var withLegalSuffix = values.Count(EndsInLegalSuffix) / (double)values.Count;
        var (sharedPrefix, prefixShare) = SharedPrefix(values);

        var codeSignals = new List<(double Weight, string Reason)>();
        var nameSignals = new List<(double Weight, string Reason)>();

        if (withSpace <= 0.05)
            codeSignals.Add((2, "Almost no value contains a space."));
        else if (withSpace >= 0.5)
            nameSignals.Add((2, $"{withSpace:P0} of values contain a space."));

        if (averageWords <= 1.2)
            codeSignals.Add((1, "Values are single words."));
        else if (averageWords >= 1.8)
            nameSignals.Add((2, $"Values average {averageWords:0.0} words."));

        if (digitRatio >= 0.3)
            codeSignals.Add((2, $"{digitRatio:P0} of the characters are digits."));
        else if (digitRatio <= 0.05)
            nameSignals.Add((2, "Values are almost entirely letters."));

        if (mixedTokens >= 0.5)
            codeSignals.Add((2, $"{mixedTokens:P0} of values mix letters and digits."));

        if (variance <= 0.15)
            codeSignals.Add((2, "Every value is close to the same length."));
        else if (variance >= 0.35)
            nameSignals.Add((1, "Value lengths vary widely."));

        if (distinctRatio >= 0.98)
            codeSignals.Add((1, "Nearly every value is unique."));
        else if (distinctRatio < 0.5)
            nameSignals.Add((1, $"Only {distinctCount} distinct values across {values.Count} rows."));

        if (sharedPrefix is not null)
            codeSignals.Add((2, $"{prefixShare:P0} of values start with \"{sharedPrefix}\"."));

        if (withLegalSuffix >= 0.05)
            nameSignals.Add((3, $"{withLegalSuffix:P0} of values end in Inc, LLC, Ltd or Corp."));

        var codeScore = codeSignals.Sum(signal => signal.Weight);
        var nameScore = nameSignals.Sum(signal => signal.Weight);
        // Ties go to "code" only when fewer than half of the values contain a space. For example,
        // scores of 5 and 5 with a space share of 0.3 give "code".
        var guess = codeScore > nameScore || (codeScore == nameScore && withSpace < 0.5) ? "code" : "name";
        var total = codeScore + nameScore;
        // Confidence is the winning margin over the combined weight. Code 6 against name 2 gives
        // 4/8 = 0.5. When no signal fires, confidence is 0.
        var confidence = total <= 0 ? 0 : Math.Abs(codeScore - nameScore) / total;

        var evidence = guess == "code" ? codeSignals : nameSignals;
        var contradicting = guess == "code" ? nameSignals : codeSignals;

        return new(
            column,
            guess,
            Math.Round(confidence, 3),
            evidence.OrderByDescending(signal => signal.Weight).Select(signal => signal.Reason).ToList(),
            contradicting.OrderByDescending(signal => signal.Weight).Select(signal => signal.Reason).ToList(),
            sampledValues.Count,
            values.Count,
            distinctCount,
            Math.Round(averageWords, 3),
            Math.Round(withSpace, 3),
            Math.Round(digitRatio, 3),
            Math.Round(variance, 3),
            Math.Round(distinctRatio, 3),
            sharedPrefix);
    }

    static bool EndsInLegalSuffix(string value)
    {
        // Splitting on spaces, commas, periods and tabs lets "Acme, Inc." become ACME and INC. A
        // lone "LLC" is a single token and does not count as a suffix.
        var tokens = value.ToUpperInvariant()
            .Split([' ', ',', '.', '\t'], StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length > 1 && LegalSuffixes.Contains(tokens[^1], StringComparer.Ordinal);
    }

    static (string? Prefix, double Share) SharedPrefix(IReadOnlyList<string> values)
    {
        var upper = values.Select(value => value.ToUpperInvariant()).ToList();
        var first = upper[0];
        // Only prefixes of the first value are tried, from at most 8 characters down to 2, so the
        // longest prefix shared by at least 60% of the values wins. If the first value is shorter
        // than 2 characters, no prefix is found.
        for (var length = Math.Min(8, first.Length); length >= 2; length--)
        {
            var prefix = first[..length];
            var share = upper.Count(value => value.StartsWith(prefix, StringComparison.Ordinal)) / (double)upper.Count;
            if (share >= 0.6)
                return (prefix, share);
        }
        return (null, 0);
    }
}
