namespace ZaldaRen.DocumentEngine;

// A proven job's evidence in one value: the job's name, the production context it is measured
// against, its table trial if there is one, the compiled type, the fields with an example, and the
// truth the score counts.
internal sealed record MeasuredReadingEvidence(
    string Job,
    string ProductionContext,
    ProductionTableTrial? TableTrial,
    JobDocumentTypeDefinition Type,
    IReadOnlyList<FieldValueExample> Examples,
    string ScoredTruth
);
