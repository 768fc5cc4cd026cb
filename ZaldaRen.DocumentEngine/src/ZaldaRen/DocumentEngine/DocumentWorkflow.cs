namespace ZaldaRen.DocumentEngine;

/// <summary>The workflow states a stored document row takes (batch_documents.workflow_state).</summary>
internal static class DocumentWorkflow
{
    /// <summary>In its batch's active set: read, reviewed and exported from here.</summary>
    internal const string Active = "active";
}
