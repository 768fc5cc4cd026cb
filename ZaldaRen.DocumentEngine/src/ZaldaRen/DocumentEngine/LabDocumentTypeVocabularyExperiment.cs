/*
 * Immutable positional records with value equality that carry data between steps: type and subtype
 * candidates grouped by batch with document counts and timings, a combined result, and requests
 * for type matching, field discovery and field curation.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record LabDocumentTypeCandidate(string DocumentType,string DocumentSubtype);

internal sealed record LabDocumentTypeBatchResult(int Batch,int DocumentCount,
    IReadOnlyList<LabDocumentTypeCandidate> DocumentTypes,double ElapsedMilliseconds);

/// <summary>
/// The final list holds plain type strings, not type and subtype pairs.
/// </summary>
internal sealed record LabDocumentTypeVocabularyExperimentResult(
    IReadOnlyList<LabDocumentTypeBatchResult> Batches,
    IReadOnlyList<String> FinalDocumentTypes,
    double FinalElapsedMilliseconds,
    double TotalElapsedMilliseconds);

internal sealed record LabKnownOrNewTypeRequest(string Header,IReadOnlyList<string> KnownTypes);

internal sealed record LabUsefulFieldDiscoveryRequest(
    string DocumentType,
    IReadOnlyList<string> Examples);

/// <summary>
/// Document-level fields and repeating table columns are kept in separate lists.
/// </summary>
internal sealed record LabUsefulFieldCurationRequest(
    string DocumentType,
    bool HasRepeatingRows,
    IReadOnlyList<string> CandidateDocumentFields,
    IReadOnlyList<string> CandidateRepeatingTableColumns);
