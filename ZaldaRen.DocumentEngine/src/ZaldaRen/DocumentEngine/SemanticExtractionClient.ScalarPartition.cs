namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient
{
    /// <summary>
    /// Whether the configured hybrid reading partitions a document's scalars (dates and amounts
    /// read from the text, the rest from the page images): both asks and their merge are the
    /// owner's, so such a read is never handed to a helper.
    /// </summary>
    internal static bool ConfiguredScalarPartitionRequiresOwnerExecution =>
        HybridVisionPolicy.Configured == HybridVisionPolicy.Mode.Partition;
}
