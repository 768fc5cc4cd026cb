/*
 * Bundles a filing plan with its selection, model, prompt contract and repaired flag.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record FilingAdvisorResult(
    FilingPlan Plan,
    FilingAdvisorSelection Selection,
    string Model,
    string PromptContract,
    bool Repaired);
