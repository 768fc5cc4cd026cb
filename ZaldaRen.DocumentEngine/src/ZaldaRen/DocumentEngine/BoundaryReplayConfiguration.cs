/*
 * Holds one candidate boundary-replay setup: separation mode, barcode prefix, opening and
 * continuation profiles, and tuning.
 */
#nullable enable

using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed record BoundaryReplayConfiguration(
    string SeparationMode,
    string BarcodePrefix,
    IReadOnlyList<BoundaryOpeningProfile> Openings,
    IReadOnlyList<BoundaryContinuationProfile> Continuations,
    BoundaryTuning Tuning);
