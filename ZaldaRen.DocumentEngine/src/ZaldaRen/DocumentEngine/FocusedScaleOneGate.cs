/*
 * Declares what a scalar recipe is scored on and which kind of work a helper does.
 */
namespace ZaldaRen.DocumentEngine;

internal enum ScalarRecipeObjective
{
    Accuracy,
    AcceptedCoverage
}

internal enum HelperWorkKind
{
    Extract,
    Ocr,
    Boundary
}
