namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>The names of a job's document types, in the job's order; none for a job that is not stored.</summary>
    public IReadOnlyList<string> DocumentTypeNames(string jobId) =>
        ReadJob(jobId)?.DocumentTypes.Select(type => type.Name).ToArray() ?? [];
}
