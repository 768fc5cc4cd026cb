namespace ZaldaRen.DocumentEngine;

internal sealed partial class FilingAdvisorClient : IDisposable
{
    /// <summary>
    /// The learned schema with the coverage the label heuristics find in the source documents: every
    /// printed label the documents repeat with a value beside it (the label miner's candidates) that
    /// the schema does not already name joins its document fields, for the essential-field selection
    /// to weigh. Without source documents the schema is returned as it is.
    /// </summary>
    internal LabUsefulFieldDiscoveryResult AddLabHeuristicCoverage(
        string type, LabUsefulFieldDiscoveryResult schema, IReadOnlyList<IReadOnlyList<PageResult>> documents)
    {
        if (documents.Count == 0) return schema;
        var named = schema.DocumentFields.Concat(schema.RepeatingTableColumns)
            .Select(SetupPrintedLabels.Fold).ToHashSet(StringComparer.Ordinal);
        var labels = SetupLabelMiner.Mine(documents, type)
            .Select(candidate => candidate.Label)
            .Where(label => named.Add(SetupPrintedLabels.Fold(label)))
            .ToArray();
        if (labels.Length == 0) return schema;
        EngineLog.Write($"Setup heuristic coverage: {labels.Length} repeated printed label(s) added to {schema.DocumentFields.Count} learned field(s).");
        return SetupSchemaCoverage.CombineIndependent(schema, new LabUsefulFieldDiscoveryResult(false, labels, []), sameSources: true);
    }
}
