namespace ZaldaRen.DocumentEngine;

/// <summary>The two sides one boundary save carries as a single unit.
/// The boundaries are scored in both directions, so deleting one to
/// add another in the same pass leaves its neighbours unscored. Nothing
/// here is persisted: the storage adapter writes the removals, the
/// derivations, the correction and the supersessions as one save or not
/// at all.</summary>
/// <param name="RemovedDocumentIds">Derived documents nothing supports any
/// more — every page of a removed boundary belongs to exactly one operator
/// document.</param>
/// <param name="Documents">One re-derivation per changed region, from its
/// untouched page runs.</param>
/// <param name="Correction">The committed decision behind the change.</param>
/// <param name="Superseded">The corrections a multi-select boundary delete
/// removed; retired in the same save as the change, their MoveAfter operations
/// unwound by the ground-truth re-pull-apply.</param>
public sealed record GroundTruthBoundaryChange(
    IReadOnlyList<string> RemovedDocumentIds,
    IReadOnlyList<DocumentResult> Documents,
    CorrectionInput Correction,
    IReadOnlyList<CorrectionInput>? Superseded = null);
