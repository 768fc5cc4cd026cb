/*
 * Proposes switching boundary detection from automatic mode to existing-barcode mode, but only
 * with a barcode prefix that splits the confirmed training pages without a single error. Generate
 * builds prefixes from barcodes found on confirmed opening pages. It keeps a prefix only if it
 * matches every opening and no continuation, and stops at six. IsBarcodeChange accepts a candidate
 * only if it differs from the champion in mode and prefix alone, comparing openings and
 * continuations by their JSON form. It also requires the prefix to equal its own derived form.
 */
namespace ZaldaRen.DocumentEngine;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

/// <summary>Builds safe barcode-mode candidates from existing separator evidence.</summary>
internal static class BoundaryBarcodeCandidates
{
    /// <summary>Returns up to six deterministic candidates.</summary>
    /// <param name="champion">Current configuration.</param>
    /// <param name="training">Immutable replay evidence with confirmed opening labels.</param>
    /// <param name="token">Cooperative cancellation.</param>
    internal static IReadOnlyList<BoundaryReplayConfiguration> Generate(BoundaryReplayConfiguration champion,
        BoundaryExperimentSource training, CancellationToken token = default,
        Func<BoundaryReplayConfiguration, bool>? exclude = null)
    {
        token.ThrowIfCancellationRequested();
        // A null or empty mode counts as automatic. Any other mode yields no candidates.
        if (!string.IsNullOrEmpty(champion.SeparationMode) &&
            !champion.SeparationMode.Equals("automatic", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }
        // Pages with a confirmed start value are kept, except pages listed in SourceStarts.
        PageResult[] labeled = training.Stream.Pages.Where(page =>
            training.Stream.ConfirmedStarts.ContainsKey(page.Number) &&
            !training.Stream.SourceStarts.Contains(page.Number)).ToArray();
        // At least three confirmed openings and at least one confirmed continuation are required,
        // so each prefix is tested against both kinds of page.
        if (labeled.Count(page => training.Stream.ConfirmedStarts[page.Number]) < 3
            || !labeled.Any(page => !training.Stream.ConfirmedStarts[page.Number]))
        {
            return [];
        }
        // Reserved separator values are skipped, and prefixes that DeriveBoundaryPrefix returns as
        // null are dropped by OfType. Duplicates are removed ignoring case, and an ordinal sort
        // fixes the order of candidates.
        string[] prefixes = labeled.Where(page => training.Stream.ConfirmedStarts[page.Number])
            .SelectMany(page => page.Barcodes)
            .Where(barcode => !DocumentBoundaryDetector.IsReservedSeparator(barcode.Value))
            .Select(barcode => DocumentStore.DeriveBoundaryPrefix(barcode.Value)).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToArray();
        var candidates = new List<BoundaryReplayConfiguration>();
        foreach (string prefix in prefixes)
        {
            token.ThrowIfCancellationRequested();
            // A page disagrees when it is an opening without a barcode that starts with the
            // prefix, or a continuation that has one. Values are trimmed and compared ignoring
            // case. For example, prefix "SEP" matches an opening with " sep-01", but a
            // continuation carrying "SEP9" rules the prefix out.
            if (!labeled.Any(page => training.Stream.ConfirmedStarts[page.Number] !=
                    page.Barcodes.Any(barcode => barcode.Value.Trim().StartsWith(
                        prefix, StringComparison.OrdinalIgnoreCase))))
            {
                // The with-expression keeps the champion's tuning, openings and continuations
                // unchanged.
                var candidate = champion with { SeparationMode = "existing-barcode", BarcodePrefix = prefix };
                // Excluded candidates do not count toward the limit of six.
                if (exclude?.Invoke(candidate) == true) continue;
                candidates.Add(candidate);
                if (candidates.Count == 6) break;
            }
        }
        return candidates.AsReadOnly();
    }

    /// <summary>Whether <paramref name="candidate"/> is a valid barcode-only change.</summary>
    internal static bool IsBarcodeChange(BoundaryReplayConfiguration champion,
        BoundaryReplayConfiguration candidate) =>
        candidate.SeparationMode == "existing-barcode" &&
        !String.IsNullOrWhiteSpace(candidate.BarcodePrefix) &&
        (String.IsNullOrEmpty(champion.SeparationMode) ||
            champion.SeparationMode.Equals("automatic", StringComparison.OrdinalIgnoreCase)) &&
        candidate.Tuning == champion.Tuning &&
        JsonSerializer.Serialize(candidate.Openings) == JsonSerializer.Serialize(champion.Openings) &&
        JsonSerializer.Serialize(candidate.Continuations) == JsonSerializer.Serialize(champion.Continuations) &&
        DocumentStore.DeriveBoundaryPrefix(candidate.BarcodePrefix) == candidate.BarcodePrefix;

    /// <summary>Rejects a mislabeled non-barcode change.</summary>
    internal static void ValidateChange(BoundaryReplayConfiguration champion,
        BoundaryReplayConfiguration candidate)
    {
        // Barcode-only changes return with no further checks. Any other pair goes to
        // BoundaryProfileChange.From, whose return value is discarded.
        if (!IsBarcodeChange(champion, candidate)) BoundaryProfileChange.From(champion, candidate);
    }
}
