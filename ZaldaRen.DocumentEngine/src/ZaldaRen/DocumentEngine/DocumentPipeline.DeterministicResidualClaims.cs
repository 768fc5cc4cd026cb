namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>One deterministic residual reading claimed for a provisional schema field: the
    /// provisional type and field ids it was read under, the kind it showed, and the order in which
    /// it was observed (the vote keeps the earliest).</summary>
    internal sealed partial record DeterministicResidualClaimedObservation(
        string DocumentTypeId,
        string FieldId,
        string Kind,
        int Observation);
}
