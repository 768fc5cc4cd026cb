/*
 * Two immutable records carry the outcome of a table repair learning step and the inputs used for
 * table reading.
 */
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Only Outcome is required; the other members default to null or false.
/// </summary>
internal sealed record TableRepairLearningResult(
    string Outcome,
    TableRepairExperiment.Proposals? Proposals = null,
    TableRepairExperiment.Result? Experiment = null,
    bool Reused = false);

/// <summary>
/// DescriptionMap is a function, so the map is built only when it is called with page results.
/// </summary>
internal sealed record TableRepairReadingContext(
    LookupPlan Lookups,
    Func<IReadOnlyList<PageResult>, LayoutLineItemDescriptionMapper.DescriptionMap> DescriptionMap);
