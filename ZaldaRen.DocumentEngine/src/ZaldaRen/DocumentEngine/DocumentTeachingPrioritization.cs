/*
 * Declares two data records: an opportunity with counts, flags and candidate document ids, and a
 * document paired with opportunity ids.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

internal sealed record TeachingOpportunity(
    string Id,
    int Confirmed,
    int Required,
    int AffectedDocuments,
    bool RemovesSharedBlocker,
    bool BasicCoverage,
    IReadOnlySet<string> CandidateDocumentIds);

public sealed record TeachingRecommendation(
    string DocumentId,
    IReadOnlyList<string> OpportunityIds);
