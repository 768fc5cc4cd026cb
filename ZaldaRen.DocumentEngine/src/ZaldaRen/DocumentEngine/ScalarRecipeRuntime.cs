using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// A staged reading. Callers must key the pending answer before any durable work.
internal sealed record ScalarRecipeRuntimeReading(
    DocumentResult Document,
    IReadOnlyList<ScalarRecipeRuntimeUse> Uses);

internal sealed record ScalarRecipePendingReading(
    DocumentResult Before,
    ScalarRecipeRuntimeReading Reading,
    string Context,
    long TruthRevision)
{
    public IReadOnlyList<string> ContradictedLessons { get; init; } = Array.Empty<string>();
    /// Derived from the layout that produced this reading, never from the caller's run context.
    internal string? ObservedScopeKey { get; init; }
}

/// Applies attributable learned scalar recipes. The layout rule, OCR identity, explicit scope,
/// and field contract are verified before a recipe evaluates.
internal static class ScalarRecipeRuntime
{
    internal static ScalarRecipeRuntimeReading Read(
        string jobId,
        DocumentResult document,
        JobDocumentTypeDefinition schema,
        ReviewPolicy policy,
        LayoutIndex layouts,
        IReadOnlyList<ScalarRecipeRuntimeLesson> lessons,
        Func<PageResult, float[]> ink,
        LookupPlan? lookups = null)
    {
        // A document with no pages, one confirmed as a whole, or an inactive or mismatched schema
        // is returned unchanged with no uses.
        if (document.Pages.Count == 0 || document.ConfirmedAsWhole ||
            document.DocumentTypeId != schema.Id || schema.Status != "active")
            return new(document, Array.Empty<ScalarRecipeRuntimeUse>());
        // Layout, OCR identity and evidence snapshot are all taken from the first page only.
        var page = document.Pages[0];
        var layout = layouts.Match(page, ink);
        var ruleLayout = layout?.RuleLayoutId;
        // Without a rule layout there is no scope key to match lessons against, and a layout for a
        // different document type must not apply this schema's lessons.
        if (ruleLayout is null || !string.Equals(layout!.DocumentType, schema.Name, StringComparison.OrdinalIgnoreCase))
            return new(document, Array.Empty<ScalarRecipeRuntimeUse>());
        var scopeKey = layouts.RuleScopeKey(ruleLayout);
        var ocr = DocumentStore.ScalarRecipeOcrIdentity(page);
        var uses = new List<ScalarRecipeRuntimeUse>();
        foreach (var group in lessons.Where(l => l.Scope is not null).GroupBy(l => l.Scope!.FieldId, StringComparer.Ordinal))
        {
            var field = schema.Fields.SingleOrDefault(f => f.Id == group.Key);
            var after = document.Fields.SingleOrDefault(f => f.FieldId == group.Key);
            // Verified, non-text, multi-value and line-item fields are never filled by a recipe.
            if (field is null || after is null || after.Verified || !field.ReadText ||
                field.Multiple || field.Kind == "line-items") continue;
            // Scope matching is deliberately conjunctive. A mismatch is non-application,
            // not a falsification of the learned recipe.
            var applicable = group.Where(l =>
                l.Scope.JobId == jobId &&
                l.Scope.TypeId == schema.Id &&
                l.Scope.ScopeKey == scopeKey &&
                l.Scope.OcrIdentity == ocr &&
                l.Scope.Algorithm == DocumentStore.ScalarRecipeAlgorithm &&
                l.Scope.FieldContract == DocumentStore.ScalarRecipeFieldContract(field)).ToArray();
            // Zero or several matching lessons both leave the field untouched; when two lessons
            // compete, neither is applied.
            if (applicable.Length != 1) continue;
            var lesson = applicable[0];
            var projected = ScalarRecipeProjection.Compare(lesson.Recipe, document, schema, field.Id, policy, lookups);
            // A recipe is used only when it produces an answer, the target accepts it, and no
            // dependent field is harmed; failing any one skips the field without falsifying the
            // lesson.
            if (!projected.Execution.Answered || !projected.TargetAccepted || projected.AdverseDependentChange)
                continue;
            // The value comes from the projected document, which may also have changed dependent
            // fields, so the whole projected document replaces the current one below.
            var projectedAfter = projected.Document.Fields.Single(f => f.FieldId == field.Id) with
            {
                Source = "learned recipe"
            };
            // Later field groups project against this updated document, so an earlier recipe's
            // output is visible to them.
            document = projected.Document with
            {
                Fields = projected.Document.Fields.Select(f => f.FieldId == field.Id ? projectedAfter : f).ToArray()
            };
            uses.Add(new ScalarRecipeRuntimeUse(
                lesson.Id,
                field.Id,
                ScalarRecipeTrial.Hash(lesson.Recipe),
                ScalarRecipeExecutor.Evidence(page).Snapshot,
                projected.Execution.Branch,
                after,
                projectedAfter));
        }
        return new(document, uses);
    }
}

internal sealed record ScalarRecipeSourceControl(string Kind, bool Passed, string Detail);

/// Proof of candidate dependence on the governed source microband, not on incidental geometry.
/// A scalar value requires an absent microband, a cross-polarity substitute, and a competing source.
/// A lesson whose source is a source-backed nothing instead proves that its own band is empty and
/// the adjacent band carries a value. These disjoint negative controls cannot certify each other.
internal sealed record ScalarRecipeSourceProof(
    string RecipeHash,
    string PageSnapshot,
    string Branch,
    IReadOnlyList<ScalarRecipeSourceControl> Checks)
{
    public string Revision { get; init; } = "source-dependence-v2";
    public string Disposition { get; init; } = "source-text";
    public int Executions { get; init; }
    /// <summary>
    /// Passes only when the checks appear in exactly this order and kind, with every check passed.
    /// A source-backed absence must carry "substituted-marker" in the middle slot and a text
    /// disposition "substituted-value", so a proof built for one disposition can never satisfy the
    /// other.
    /// </summary>
    internal bool Passed => Revision == "source-dependence-v2" && Branch is not null &&
        Disposition is "source-text" or "source-backed-absence" &&
        Checks.Select(c => c.Kind).SequenceEqual([
            "absent-source",
            Disposition == "source-backed-absence" ? "substituted-marker" : "substituted-value",
            "competing-source"]) &&
        Checks.All(c => c.Passed);
}
