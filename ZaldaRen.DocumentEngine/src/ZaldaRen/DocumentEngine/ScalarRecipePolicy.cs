
namespace ZaldaRen.DocumentEngine;

// The runtime meaning of a persisted scalar lesson. Headline paths were
// demonstrated line matches and label channels were observed independent
// sources. When the activating-lesson identity fields are populated, semantic
// review scopes match that identity, not the fields' full inherited contexts:
// attached lookups and parent hierarchies are still independent runtime facts.
internal static class ScalarRecipeProjection
{
    internal static ScalarRecipeProjectedReading Compare(
        ScalarReadingRecipe recipe,
        DocumentResult document,
        JobDocumentTypeDefinition schema,
        string fieldId,
        ReviewPolicy policy,
        LookupPlan? lookups = null)
    {
        var page = document.Pages.First();
        return CompareExecution(
            ScalarRecipeExecutor.Execute(recipe, page),
            document,
            schema,
            fieldId,
            policy,
            lookups);
    }

    internal static ScalarRecipeProjectedReading CompareExecution(
        ScalarRecipeResult executed,
        DocumentResult document,
        JobDocumentTypeDefinition schema,
        string fieldId,
        ReviewPolicy policy,
        LookupPlan? lookups = null)
    {
        // An empty page list is rejected here; Compare reads the first page before reaching this
        // check and needs at least one page.
        if (document.DocumentTypeId != schema.Id || document.Pages.Count == 0)
            throw new InvalidDataException(
                "Recipe projection requires the exact configured type and source page.");
        var field = schema.Fields.Single(f => f.Id == fieldId);
        if (field.Multiple || field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Scalar recipes cannot project tables or multiple-value fields.");
        // Once any field in the schema carries lookup assignments, a plan is required; otherwise
        // dependent fields would keep values derived from the old reading.
        if (schema.Fields.Any(f => LookupApplication.Assignments(f).Count > 0) &&
            lookups is null)
            throw new InvalidDataException(
                "Recipe comparison must execute the job's dependent lookups.");
        var existing = document.Fields.Single(f => f.FieldId == fieldId);
        // A verified field would only compare the recipe against the operator's own answer, so the
        // comparison needs an unconfirmed reading.
        if (existing.Verified)
            throw new InvalidDataException(
                "Recipe comparison requires an independent reading, not the operator's answer.");
        // An unanswered recipe leaves the document untouched; acceptance is judged on the existing
        // reading and review is reported as unchanged.
        if (!executed.Answered)
            return new(document, executed, Accepted(existing, field, schema, policy), false);
        var schemaField = new FieldSchema(
            field.Name,
            field.Kind,
            field.Required,
            field.ReadText,
            field.ReadBarcode,
            field.Description,
            field.Multiple,
            field.Id,
            field.SemanticId,
            ValuePattern: field.ValuePattern,
            FormatExample: field.FormatExample);
        var interpretation = DocumentPipeline.ApplyExpectedFormat(
            FieldValueInterpreter.Interpret(field.Kind, executed.Value), executed.Value,
            schemaField);
        // An absence reading counts as expected when interpretation finds the value empty, so a
        // recipe may legitimately report a blank field.
        var expected = interpretation.Status == "valid" ||
            (executed.IsAbsence && interpretation.Status == "empty");
        // Expected readings get confidence 0.97 and no review flag. Anything else gets 0.45 and is
        // flagged, so review settlement sees it as doubtful.
        var answer = new FieldResult(
            field.Name,
            executed.Value,
            expected ? 0.97 : 0.45,
            "recipe experiment",
            !expected,
            document.Pages[0].Number,
            executed.Spans.Concat(executed.ContextSpans).Concat(executed.AbsenceSpans)
                .Select(s => s.LineIndex).Distinct().Order().ToArray(),
            interpretation.CanonicalValue,
            interpretation.Status,
            interpretation.Message,
            FieldId: field.Id,
            FieldKind: field.Kind);
        IReadOnlyList<FieldResult> candidateFields = document.Fields.Select(f => f.FieldId == fieldId ? answer : f)
            .ToArray();
        if (lookups is not null)
            candidateFields = LookupApplication.Apply(
                lookups, schema.Id, schema.Name, candidateFields);
        // Operator-verified fields are put back after lookups run, so a lookup triggered by the
        // recipe's answer can never overwrite a confirmed value in the projection.
        candidateFields = candidateFields.Select(f =>
            document.Fields.FirstOrDefault(old => old.FieldId == f.FieldId && old.Verified) ?? f)
            .ToArray();
        // Review is settled with the document's teaching requests carried over unchanged.
        var projected = ReviewState.Settle(
            document with { Fields = candidateFields },
            opensTheBatch: false,
            schema,
            policy: policy,
            fieldCheckpoint: document.FieldTeachingRequested,
            tableCheckpoint: document.TableTeachingRequested,
            boundaryCheckpoint: document.BoundaryTeachingRequested);
        // Only warning or error findings absent from the current document count as new. Other
        // fields are compared by their serialized JSON form, so any change to value, confidence,
        // status or spans, or a dropped field, marks review as changed.
        var reviewChanged = projected.ValidationFindings.Where(f =>
                f.Severity is "warning" or "error")
            .Except(document.ValidationFindings).Any()
            || document.Fields.Where(f => f.FieldId != fieldId).Any(old =>
            {
                var now = projected.Fields.SingleOrDefault(f => f.FieldId == old.FieldId);
                return now is null || System.Text.Json.JsonSerializer.Serialize(old) !=
                    System.Text.Json.JsonSerializer.Serialize(now);
            });
        var projectedField = projected.Fields.Single(f => f.FieldId == fieldId);
        return new(
            projected,
            executed,
            Accepted(projectedField, field, schema, policy),
            reviewChanged);
    }

    /// <summary>
    /// A required field is accepted only with non-blank text, even when review raises no request.
    /// </summary>
    internal static bool Accepted(
        FieldResult value,
        JobFieldDefinition field,
        JobDocumentTypeDefinition schema,
        ReviewPolicy policy) =>
        !ReviewState.FieldRequestsReview(value, schema, policy) &&
            (!field.Required || !string.IsNullOrWhiteSpace(value.Value));
}

internal sealed record ScalarRecipeReservation(
    string Kind,
    ScalarReadingRecipe Recipe,
    ScalarRecipeTrialMeasurement Training,
    ScalarRecipeTrialMeasurement Selection,
    IReadOnlyList<BarcodeFinalSource> Final)
{
    // The governing trial controls must transfer intact to the disjoint final
    // source. These vary with source pixels, not repetitions of one source.
    public IReadOnlyDictionary<string, ScalarRecipeSourceProof> SourceControls { get; init; } =
        new Dictionary<string, ScalarRecipeSourceProof>();
    // Activation is scoped to the source conditions proven during holdout. Fields may
    // be repeated across schemas, so this is an observation envelope, not a private
    // identity for a field name.
    public ScalarRecipeScopeBinding? Scope { get; init; }
}

internal sealed record ScalarRecipeFinalReceipt(
    ScalarRecipeTrialMeasurement Final,
    ScalarRecipeTrialMeasurement ApplicableTruth,
    ScalarRecipeAdmission Comparison);

// Runtime identity excludes calibration order/review provenance. The proof
// layer checks that these are the same immutable pipeline-output object.
internal sealed record ScalarRecipeRuntimeLesson(
    string Id,
    ScalarReadingRecipe Recipe,
    ScalarRecipeScopeBinding? Scope);

internal sealed record ScalarRecipeRuntimeUse(
    string LessonId, string FieldId, string RecipeHash, string PageSnapshot, string Branch,
    FieldResult Before, FieldResult After);
