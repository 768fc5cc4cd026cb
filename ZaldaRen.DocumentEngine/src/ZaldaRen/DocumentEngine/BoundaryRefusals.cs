/*
 * Decides whether a candidate configuration is refused relative to the champion: barcode changes
 * by prefix, other changes by lesson id in the opening or continuation list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

internal sealed record BoundaryRefusals(
    IReadOnlyList<string> OpeningIds,
    IReadOnlyList<string> ContinuationIds,
    IReadOnlyList<string> BarcodePrefixes)
{
    internal bool Refuses(BoundaryReplayConfiguration champion, BoundaryReplayConfiguration candidate)
    {
        // Barcode changes match prefixes case-insensitively and never reach the lesson-id lists.
        if (BoundaryBarcodeCandidates.IsBarcodeChange(champion, candidate))
            return BarcodePrefixes.Contains(candidate.BarcodePrefix, StringComparer.OrdinalIgnoreCase);

        try
        {
            var change = BoundaryProfileChange.From(champion, candidate);
            return (change.IsOpening ? OpeningIds : ContinuationIds).Contains(change.LessonId, StringComparer.Ordinal);
        }
        catch (InvalidDataException)
        {
            // Changes that From rejects count as not refused.
            return false;
        }
    }
}
