using System;
using System.Collections.Generic;
using System.Text.Json;
using ZaldaRen.DocumentEngine;

namespace ZaldaRen.DocumentEngine;

/// <summary>The immutable scope authority, successor production selection, revision guard, and trained visual identity owned by one narrow scalar-lesson proof.</summary>
internal sealed record ScalarRecipePublication(
    ScalarRecipePlan Plan,
    string ScopeKey,
    string FieldContract,
    string ProductionContext,
    long TruthRevision,
    string ModelIdentity,
    int VisualPagesReviewed,
    string OcrIdentity)
{
    /// <summary>Additive reasoning records are appended only on the defining publication; projected successor topologies are never emitted.</summary>
    public IReadOnlyList<LearningRuleRound> ReasoningRounds { get; init; } = Array.Empty<LearningRuleRound>();
    /// <summary>Visual round identity was reused rather than reviewed by this exact Gemma model.</summary>
    public int VisualPagesReused { get; init; }
    /// <summary>
    /// Both counts must be non-negative, and at least one page must have been reviewed or reused; a
    /// negative count voids the evidence even when the other count is positive. For example,
    /// reviewed 0 with reused 2 counts as evidence, while reviewed 3 with reused -1 does not, and 0
    /// with 0 does not either.
    /// </summary>
    internal bool HasVisualEvidence => VisualPagesReviewed >= 0 && VisualPagesReused >= 0 &&
        (VisualPagesReviewed > 0 || VisualPagesReused > 0);
}

/// <summary>Immutable candidate-owned identity inputs that authorize one scalar lesson observation.</summary>
internal sealed record ScalarRecipeScopeBinding(
    string JobId,
    string TypeId,
    string FieldId,
    string LayoutId,
    string ScopeKey,
    string FieldContract,
    string OcrIdentity,
    string Algorithm);

/// <summary>The complete local prove/publish/construct/promote lifecycle owned by the admitted scalar-recipe candidate.</summary>
internal sealed record ScalarRecipeLessonProof(
    ScalarRecipePublication Publication,
    ScalarRecipeReservation Construction,
    ScalarRecipeFinalReceipt Final);

/// <summary>Target-gated reading identity: only an accepted tested-algorithm projection may supply dependent scalar values.</summary>
internal sealed record ScalarRecipeProjectedReading(
    DocumentResult Document,
    ScalarRecipeResult Execution,
    bool TargetAccepted,
    bool AdverseDependentChange);
