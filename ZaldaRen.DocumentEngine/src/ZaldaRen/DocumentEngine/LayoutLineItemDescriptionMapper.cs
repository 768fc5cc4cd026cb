using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reconstructs a multi-part description from exact confirmed operator/provider
/// evidence in the same approved pack layout. The input map must be produced by
/// <see cref="Learn"/> so only confirmed text participates; application relies
/// solely on an exact dash-separated boundary and a closed visual-token rule.
/// The auxiliary any-dash pass is proposal-only for the separator and performs
/// no OCR canonicalization or commit.
/// </summary>
public static class LayoutLineItemDescriptionMapper
{
    public const int MinimumDocuments = 2;
    public const int MaximumOcrSubstitutions = 2;

    /// <summary>
    /// Proposal-only repetition census for the layout's one separator.
    /// Rows without a separator are ignored; a row that cannot be split
    /// rejects the census. It returns null—proposing nothing—unless at least
    /// <see cref="MinimumDocuments"/> distinct documents carry a separator and
    /// every separator-bearing row uses the same dash.
    /// </summary>
    internal static char? TableSeparatorCandidate(
        IReadOnlyList<ConfirmedDescriptionEvidence> evidence)
    {
        var supporting = new HashSet<string>(StringComparer.Ordinal);
        char? candidate = null;
        foreach (var e in evidence)
        {
            var split = TrySplit(e.Description.Trim());
            // One unsplittable row rejects the whole census, matching how Learn refuses a
            // separator after invalid evidence.
            if (split is null) return null;
            if (split.Separator is not { } separator) continue;
            if (candidate is not null && candidate != separator) return null;
            candidate = separator;
            supporting.Add(e.DocumentId);
        }
        // A single document repeating the same separator is still one supporter and proposes
        // nothing.
        return supporting.Count >= MinimumDocuments ? candidate : null;
    }

    /// <summary>
    /// Applies a learned core selected by a printed-column reading. Runs of
    /// dashes in the printed text collapse to one long dash, and the learned
    /// separator may replace the row's own. The printed core must match exactly
    /// one learned core and the result must differ from the current description.
    /// </summary>
    internal static Application? ApplyPrinted(
        DescriptionMap map, LineItemRow row, string printed)
    {
        if (row.Verified || string.IsNullOrWhiteSpace(map.LayoutId)
            || map.Cores is not { Count: > 0 } || string.IsNullOrWhiteSpace(row.Description)
            || TrySplit(row.Description.Trim()) is not { } current) return null;
        // Two or more dashes between whitespace become one long dash. Single
        // ASCII hyphens stay literal and are deliberately not included.
        printed = Regex.Replace(printed, @"(?<=\s)[\p{Pd}]{2,}(?=\s)", "—");
        // The printed reading must split the same way as the row, with a suffix present in both or
        // absent in both, and suffixes equal apart from case.
        if (TrySplit(printed.Trim()) is not { } printedSplit
            || (current.Suffix is null) != (printedSplit.Suffix is null)
            || !string.Equals(current.Suffix, printedSplit.Suffix,
                StringComparison.OrdinalIgnoreCase)) return null;

        var printedKey = CollapseForMatching(printedSplit.Core);
        var matches = map.Cores.Where(core => CollapseForMatching(core.CanonicalCore)
            == printedKey).ToList();
        if (matches.Count != 1) return null;
        var match = matches[0];
        // Reject when the row's current core already matches a different learned core.
        var observedKey = CollapseForMatching(current.Core);
        // A row whose current core already reads as a different learned core is left alone rather
        // than switched to the core the print selects.
        if (map.Cores.Any(core => core != match
            && !string.IsNullOrWhiteSpace(core.CanonicalCore)
            && CollapseForMatching(core.CanonicalCore) == observedKey)) return null;

        var separator = map.CanonicalSeparator is { } canonical
            && IsDash(canonical) && map.SeparatorSupportingDocuments >= MinimumDocuments
            ? canonical : current.Separator;
        var description = current.Suffix is null
            ? match.CanonicalCore
            : $"{match.CanonicalCore} {separator} {current.Suffix}";
        if (description == row.Description) return null;
        var described = row with { Description = description };
        var receipt = new ApplyReceipt(
            Provenance: $"layout-description-printed:{map.LayoutId}",
            LayoutId: map.LayoutId!, ObservedCore: current.Core,
            CanonicalCore: match.CanonicalCore, SupportingDocuments: match.SupportingDocuments,
            OcrSubstitutions: CountClosedOcrSubstitutions(printedKey,
                CollapseForMatching(match.CanonicalCore))!.Value,
            SeparatorCanonicalized: separator != current.Separator,
            SeparatorSupportingDocuments: map.SeparatorSupportingDocuments);
        return new Application(described, receipt);
    }

    public static DescriptionMap? Learn(
        string layoutId,
        IReadOnlyList<ConfirmedDescriptionEvidence> evidence)
    {
        if (string.IsNullOrWhiteSpace(layoutId) || evidence.Count == 0) return null;

        var splits = new List<(string DocumentId, SplitDescription Split)>();
        var invalidEvidenceSeen = false;
        foreach (var item in evidence)
        {
            if (string.IsNullOrWhiteSpace(item.DocumentId)
                || string.IsNullOrWhiteSpace(item.Description)) continue;
            var split = TrySplit(item.Description.Trim());
            // One unsplittable description stops any separator from being learned, while the cores
            // that did split are still learned.
            if (split is null) { invalidEvidenceSeen = true; continue; }
            splits.Add((item.DocumentId, split));
        }

        // Cores group by exact ordinal text, and duplicate rows from one document count once
        // toward MinimumDocuments.
        var cores = splits
            .GroupBy(item => item.Split.Core, StringComparer.Ordinal)
            .Select(group => new LearnedCore(
                group.Key,
                group.Select(item => item.DocumentId).Distinct(StringComparer.Ordinal).Count()))
            .Where(core => core.SupportingDocuments >= MinimumDocuments)
            .OrderBy(core => core.CanonicalCore, StringComparer.Ordinal)
            .ToList();
        // With no core backed by enough documents there is nothing to apply, so no map is
        // returned.
        if (cores.Count == 0) return null;

        (string DocumentId, char Separator)[] observations =
            [.. splits.Where(item => item.Split.Separator is not null)
                .Select(item => (item.DocumentId, item.Split.Separator!.Value)).Distinct()];
        char? separator = null;
        var supportingDocuments = 0;
        // A separator is learned only when at least MinimumDocuments distinct documents use one,
        // and all of them use the same dash.
        if (!invalidEvidenceSeen
            && observations.Select(item => item.DocumentId).Distinct(StringComparer.Ordinal).Count() >= MinimumDocuments)
        {
            var candidates = observations.Select(item => item.Separator).Distinct().ToList();
            if (candidates.Count == 1)
            {
                separator = candidates[0];
                supportingDocuments = observations.Select(item => item.DocumentId).Distinct(StringComparer.Ordinal).Count();
            }
        }

        return new DescriptionMap(layoutId, cores, separator, supportingDocuments);
    }

    public static Application? Apply(DescriptionMap map, LineItemRow row)
    {
        // The separator is rewritten before the row checks run, so separatorCanonicalized below
        // compares the rewritten text with the row's own description.
        var separated = map.CanonicalSeparator is { } separator
            && map.SeparatorSupportingDocuments >= MinimumDocuments
            ? LayoutTableMapper.WithSeparator(row.Description ?? string.Empty, separator)
            : row.Description ?? string.Empty;

        if (string.IsNullOrWhiteSpace(map.LayoutId) || map.Cores.Count == 0 || row.Verified
            || string.IsNullOrWhiteSpace(row.Description)) return null;
        if (TrySplit(separated) is not { } split) return null;
        var observed = CollapseForMatching(split.Core);
        if (observed.Length == 0) return null;

        var matches = new List<(LearnedCore Core, int Substitutions)>();
        foreach (var core in map.Cores)
        {
            if (core.SupportingDocuments < MinimumDocuments
                || string.IsNullOrWhiteSpace(core.CanonicalCore)) continue;
            var canonical = CollapseForMatching(core.CanonicalCore);
            if (CountClosedOcrSubstitutions(observed, canonical) is { } substitutions)
                matches.Add((core, substitutions));
        }
        // Zero or several matching cores both reject, so a row close to two learned cores is never
        // corrected.
        if (matches.Count != 1) return null;

        var candidate = matches[0];
        var appliedSeparator = split.Separator;
        var separatorCanonicalized = !string.Equals(
            separated, row.Description ?? string.Empty, StringComparison.Ordinal);
        // The row's dash is replaced only when the map's separator is a dash backed by enough
        // documents; a row with no separator keeps none.
        if (appliedSeparator is not null && map.CanonicalSeparator is { } canonicalSeparator
            && map.SeparatorSupportingDocuments >= MinimumDocuments
            && IsDash(canonicalSeparator) && appliedSeparator != canonicalSeparator)
        {
            appliedSeparator = map.CanonicalSeparator;
            separatorCanonicalized = true;
        }
        var description = split.Suffix is null
            ? candidate.Core.CanonicalCore
            : $"{candidate.Core.CanonicalCore} {appliedSeparator.Value} {split.Suffix}";
        // An unchanged result returns null, so every Application carries a real change.
        if (description.Equals(row.Description, StringComparison.Ordinal)) return null;
        var candidateProvenance = $"layout-description:{map.LayoutId}";
        var changed = row with { Description = description };
        var receipt = new ApplyReceipt(candidateProvenance, map.LayoutId,
            split.Core, candidate.Core.CanonicalCore, candidate.Core.SupportingDocuments,
            candidate.Substitutions, separatorCanonicalized, map.SeparatorSupportingDocuments);
        return new Application(changed, receipt);
    }

    private sealed record SplitDescription(string Core, char? Separator, string? Suffix);

    private static SplitDescription? TrySplit(string description)
    {
        var dash = -1;
        // A separator is a dash with a space on each side, so the scan skips the first and last
        // characters; hyphens inside words such as "x-ray" never split.
        for (var position = 1; position < description.Length - 1; position++)
        {
            if (description[position - 1] != ' ' || description[position + 1] != ' '
                || !IsDash(description[position])) continue;
            // A second spaced dash makes the row ambiguous, and null here rejects it rather than
            // guessing which dash is the boundary.
            if (dash >= 0) return null;
            dash = position;
        }
        if (dash < 0) return new SplitDescription(description.Trim(), null, null);

        // The dash sits at position dash and its spaces at dash-1 and dash+1, so "Bolt — M8"
        // yields core "Bolt" and suffix "M8".
        var core = description[..(dash - 1)].Trim();
        var suffix = description[(dash + 2)..];
        // A dash with nothing on one side, such as "— M8", cannot be split and is rejected.
        return core.Length > 0 && suffix.Length > 0
            ? new SplitDescription(core, description[dash], suffix)
            : null;
    }

    /// <summary>
    /// Counts ASCII '-' and every Unicode dash-punctuation character as a separator, so en dash, em
    /// dash and hyphen all split a description equally.
    /// </summary>
    private static bool IsDash(char value) => value == '-'
        || CharUnicodeInfo.GetUnicodeCategory(value) == UnicodeCategory.DashPunctuation;


    private static string CollapseForMatching(string value)
    {
        // Decomposing first lets accents be dropped as separate marks, so "é" and "e" collapse to
        // the same key.
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark) continue;
            // Only letters and digits survive and are lower-cased, so "Bolt, M-8" and "bolt m8"
            // give the same key "boltm8".
            if (char.IsLetterOrDigit(ch)) builder.Append(char.ToLowerInvariant(ch));
        }
        return builder.ToString();
    }

    // The line-item pipeline allows 0/o and 1/i, 1/l, 1/r as visual token
    // substitutions. The count is cumulative over the whole core.
    private static int? CountClosedOcrSubstitutions(string observed, string canonical)
    {
        // Only same-length keys compare, so an insertion or deletion is never treated as a
        // recognition error.
        if (observed.Length != canonical.Length) return null;
        var used = 0;
        for (var i = 0; i < observed.Length; i++)
        {
            if (observed[i] == canonical[i]) continue;
            // Any mismatch outside the closed pairs rejects at once, and a third allowed
            // substitution also rejects, since the count covers the whole core.
            if (!IsClosedDigitOcrConfusion(observed[i], canonical[i]) || ++used > MaximumOcrSubstitutions)
                return null;
        }
        return used;
    }

    private static bool IsClosedDigitOcrConfusion(char left, char right) =>
        (left == '0' && right == 'o') || (left == 'o' && right == '0')
        || (left == '1' && right is 'i' or 'l' or 'r') || (right == '1' && left is 'i' or 'l' or 'r');

    public sealed record ConfirmedDescriptionEvidence(string DocumentId, string Description);

    public sealed record LearnedCore(string CanonicalCore, int SupportingDocuments);

    public sealed record DescriptionMap(
        string LayoutId,
        IReadOnlyList<LearnedCore> Cores,
        char? CanonicalSeparator,
        int SeparatorSupportingDocuments);

    public sealed record ApplyReceipt(
        string Provenance,
        string LayoutId,
        string ObservedCore,
        string CanonicalCore,
        int SupportingDocuments,
        int OcrSubstitutions,
        // Any canonicalized separator is also recorded. On a row, Apply's
        // ObservedCore is the description clause immediately before that
        // (possibly learned) separator.
        bool SeparatorCanonicalized,
        int SeparatorSupportingDocuments);

    public sealed record Application(LineItemRow Row, ApplyReceipt Receipt);
}
