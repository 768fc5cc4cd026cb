/*
 * Holds one experiment's result: outcome label, winning configuration, candidate search
 * measurements, validation and whole-batch measurements, and document plan.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

internal sealed record BoundaryDocumentExperimentResult(
    string Outcome,
    BoundaryReplayConfiguration Winner,
    IReadOnlyList<BoundaryCandidateMeasurement> Search,
    BoundaryConfigurationMeasurement Validation,
    BoundaryConfigurationMeasurement WholeBatch,
    BoundaryDocumentPlan Plan);
