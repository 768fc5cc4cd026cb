namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// The given types with the job's learned shape cuts switched on: a field with a value pattern
    /// whose shape-cut verdict is in force reads cut to that shape. Types come back as given when
    /// no verdict is in force.
    /// </summary>
    public IReadOnlyList<DocumentTypeSchema> WithLearnedShapeCuts(string jobId, IReadOnlyList<DocumentTypeSchema> types)
    {
        var inForce = ShapeCutVerdicts(jobId).Where(verdict => verdict.InForce).ToList();
        if (inForce.Count == 0) return types;
        return [.. types.Select(type => type with
        {
            Fields = [.. type.Fields.Select(field => field.ValuePattern is { Length: > 0 } && ShapeCutInForce(inForce, type.Name, field.Name)
                ? field with { CutsToShape = true }
                : field)],
        })];
    }
}
