namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The public acquisition export-state token vocabulary.
/// Each word is used exactly as published.
/// </summary>
public static class AcquisitionExportStates
{
    /// <summary>
    /// Export-state words are compared as exact text, so spelling or case changes break stored or
    /// published states.
    /// </summary>
    public const string NotCommitted = "not-committed";

    public const string Unknown = "unknown";

    public const string NoDocuments = "no-documents";

    public const string Waiting = "waiting";

    public const string Exported = "exported";

    public const string LearningEvidence = "learning-evidence";
}
