namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>
    /// The store's layout reader model for a job's document type, or null when it has none; the
    /// host wires it at start.
    /// </summary>
    internal Func<string, string, LayoutQaModel?>? LayoutReaderModelFor { get; set; }

    /// <summary>
    /// The field identities the layout learner answered for a job's document type; the host wires
    /// it at start.
    /// </summary>
    internal Func<string, string, IReadOnlySet<string>?>? LayoutReaderFieldsFor { get; set; }
}
