namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// The field identities the layout learner answered for a job's document type; the host wires
    /// it at start.
    /// </summary>
    internal Func<string, string, IReadOnlySet<string>?>? LayoutReaderFieldsFor { get; set; }
}
