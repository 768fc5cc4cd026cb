using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

/// <summary>Settles each document's review flag with its trust, which rules still hold now, and any review policy.</summary>
public static class ReviewState
{
    public const string UnclassifiedDocument = "Unclassified document";

    /// <summary>The verification method of a type taken from confirmed examples.</summary>
    public const string TypeFromConfirmedExamples = "confirmed-examples";

    /// <summary>The verification method of a type kept after a boundary re-evaluation.</summary>
    public const string TypeFromBoundaryReEvaluation = "boundary re-evaluation";

    /// <summary>The verification method of a type taken on an operator's boundary correction.</summary>
    public const string TypeFromOperatorSplit = "operator boundary correction";

    /// <summary>The verification method of a document whose type was removed.</summary>
    public const string TypeFromRemovedType = "document type removed";

    /// <summary>The same as <see cref="TypeFromRemovedType"/>, with the answers already given kept.</summary>
    public const string TypeFromRemovedTypeAnswersKept = "document type removed, answers kept";

    /// <summary>The same as <see cref="TypeFromRemovedType"/>, with the document read again.</summary>
    public const string TypeFromRemovedTypeReread = "document type removed, read again";

    /// <summary>The default boundary confidence below which a document's start is questioned.</summary>
    public const double ConfidentStart = 0.9;

    internal const string MissingRequiredValuesSentence = "One or more required values are missing.";

    internal const string UnresolvedArithmeticSentence = "One or more line-item amounts still need review.";

    private const string LineItemsUncheckedMessage = "Line items: taken from the AI reviewer's reading and not checked; the table has no money column to check.";

    /// <summary>The source a field read only by the fast reader carries until it is confirmed.</summary>
    public const string ProvisionalFastReaderSource = "GLiNER 2.5 Multi · confirm this initial reading";

    public const string ProvisionalFastReaderSourceCode = "provisional-fast-reader";

    public const string ProvisionalLayoutReaderSourceCode = "provisional-layout-reader";

    public const string NotReadSourceCode = "not-read-reader-unreachable";

    /// <summary>Ends the note on a field read from the same printed date as another field.</summary>
    internal const string SharedDateEnding = " Only one of them is that date on the page.";

    /// <summary>How many candidate steps the line-to-row matcher may take before it stops; a table that runs past it waits as differing from its page.</summary>
    internal const long LineMatchingStepBudget = 2 * 10_000_000L;

    /// <summary>Whether the document starts on the page a join questioned, and neither the document nor that page's start has been confirmed.</summary>
    public static bool QuestionedByJoin(DocumentResult document) => document.StartQuestionedPage is { } number
        && !document.ConfirmedAsWhole
        && document.Pages.Count > 0
        && document.Pages[0].Number == number
        && !(document.Pages[0].BoundaryReasons ?? []).Any(reason => reason.Contains("You confirmed", StringComparison.OrdinalIgnoreCase));

    /// <summary>The document with its review state and exception route settled.</summary>
    public static DocumentResult Settle(
        DocumentResult document,
        bool opensTheBatch = false,
        JobDocumentTypeDefinition? schema = null,
        bool typeCheckpoint = true,
        ReviewPolicy? policy = null,
        bool fieldCheckpoint = false,
        bool tableCheckpoint = false,
        bool boundaryCheckpoint = false,
        bool stampMissingReasons = true,
        JobFilingUse? filing = null,
        bool typeNotInJob = false) => Assess(document, opensTheBatch, schema, typeCheckpoint, policy, fieldCheckpoint, tableCheckpoint, boundaryCheckpoint, stampMissingReasons, filing, typeNotInJob).Document;

    /// <summary>Whether a document whose fields hold no values and are not all verified waits with the no-values reason.</summary>
    public static bool HoldsDocumentsWithNoValues { get; set; }

    internal static bool ReadWithNoValues(DocumentResult document)
    {
        // A confirmed document, or one with line items, has something to export and is never held
        // as having no values.
        if (document.ConfirmedAsWhole || document.LineItems.Count > 0)
        {
            return false;
        }

        var consulted = false;
        var settled = true;
        foreach (var field in document.Fields)
        {
            if (field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(field.Value))
            {
                return false;
            }

            consulted = true;
            settled &= field.Verified;
        }

        // A document whose only fields are the type field, or none at all, is not held. Nor is one
        // whose empty fields are all verified.
        return consulted && !settled;
    }

    /// <summary>A host's own reasons for still waiting on a document, added unless the document is confirmed as a whole.</summary>
    public static Func<DocumentResult, JobDocumentTypeDefinition?, ReviewPolicy, IEnumerable<string>>? HostWaitReasons { get; set; }

    /// <summary>Whether the document waits only on the engine's own type or field confidence, with no type source recorded.</summary>
    internal static bool HeldOnlyAsUncertain(IReadOnlyCollection<string>? reasons, string? documentTypeSource)
        => reasons is { Count: > 0 } && string.IsNullOrWhiteSpace(documentTypeSource)
            && reasons.All(reason => reason is "type-confidence" or "field-confidence");

    /// <summary>The document with its review state and exception route settled, and the reasons it waits.</summary>
    public static Assessment Assess(
        DocumentResult document,
        bool opensTheBatch = false,
        JobDocumentTypeDefinition? schema = null,
        bool typeCheckpoint = true,
        ReviewPolicy? policy = null,
        bool fieldCheckpoint = false,
        bool tableCheckpoint = false,
        bool boundaryCheckpoint = false,
        bool stampMissingReasons = true,
        JobFilingUse? filing = null,
        bool typeNotInJob = false)
    {
        policy = Bounded(policy);
        var cleared = ClearBlanketProvisionalFlags(document.Fields, schema);
        // Clearing returns the very same list when nothing changed, so reference equality tells
        // whether the document needs rewriting.
        var changed = !ReferenceEquals(cleared, document.Fields);
        if (changed)
        {
            document = document with { Fields = cleared };
        }

        // Stored findings are filtered first, so reasons below see only findings that still hold
        // for the current document.
        var findings = document.ValidationFindings
            .Where(finding => StillHolds(finding, document))
            .ToList();
        // An arithmetic finding is added when rows disagree even if none was recorded, so a row
        // edited into error is still caught.
        if (ArithmeticIsOff(document) && !findings.Any(IsArithmetic))
        {
            findings.Add(new ValidationFinding("line_item_arithmetic", "warning", "One or more line-item amounts do not equal quantity × unit price."));
        }

        var startIsQuestioned = StartInQuestion(document, opensTheBatch, policy);
        // A blank or unclassified type needs a decision unless it is verified. A type not in the
        // job needs one even when verified.
        var typeNeedsDecision = ((string.IsNullOrWhiteSpace(document.DocumentType) || document.DocumentType.Equals(UnclassifiedDocument, StringComparison.OrdinalIgnoreCase)) && !document.DocumentTypeVerified) || typeNotInJob;
        var missingRequiredValue = schema is not null && HasMissingRequiredValue(document, schema);
        var decidedByStrictRules = document.DocumentTypeTrust == DocumentTypeTrustLevel.AuthorizedLearned;
        // A type read by a layout source or decided by strict learned rules is not offered as
        // teachable for its type.
        var markedVerifiable = fieldCheckpoint || tableCheckpoint || boundaryCheckpoint
            || (!document.DocumentTypeVerified && typeCheckpoint && !decidedByStrictRules && !(document.DocumentTypeSource ?? "").StartsWith("layout", StringComparison.Ordinal));
        var sharedDates = MarkSharedDateSpans(document.Fields, schema);
        if (!ReferenceEquals(sharedDates, document.Fields))
        {
            document = document with { Fields = sharedDates };
            changed = true;
        }

        IReadOnlyList<FilingPlanEvaluator.UnsettledFilingValue> unsettledFilingValues = [];
        if (filing is not null)
        {
            // Filing values are not judged while the type is undecided, so no filing stamp is put
            // on fields of an untyped document.
            unsettledFilingValues = !typeNeedsDecision ? filing.Unsettled(schema, document, false) : [];
            var markedFields = MarkFilingValues(document.Fields, unsettledFilingValues);
            if (!ReferenceEquals(markedFields, document.Fields))
            {
                document = document with { Fields = markedFields };
                changed = true;
            }
        }

        var reasons = new List<string>();
        // Unread pages come first and exclude every other content reason, because nothing else
        // about an unread document can be judged; an untyped document likewise skips them.
        if (!string.IsNullOrWhiteSpace(document.NotReadReason) || document.Pages.Any(page => !string.IsNullOrWhiteSpace(page.NotReadReason)))
        {
            reasons.Add(WaitReason.NotRead);
        }
        else if (typeNeedsDecision)
        {
            reasons.Add(WaitReason.NoType);
        }
        else
        {
            if (!document.DocumentTypeVerified && policy.DocumentTypeEnabled && !decidedByStrictRules
                && !(document.DocumentTypeSource ?? "").StartsWith("layout", StringComparison.Ordinal)
                && document.DocumentTypeConfidence < policy.DocumentType)
            {
                reasons.Add(WaitReason.TypeConfidence);
            }

            // A first page beside an unread page questions the start even with boundary checks
            // off, unless the page or the whole document was confirmed.
            if (startIsQuestioned || (policy.BoundaryEnabled && QuestionedByJoin(document)) || (!document.ConfirmedAsWhole && DocumentBoundaryDetector.IsBesideUnreadPage(document.Pages) && !(document.Pages[0].BoundaryReasons ?? []).Any(reason => reason.Contains("You confirmed", StringComparison.OrdinalIgnoreCase))))
            {
                reasons.Add(WaitReason.Start);
            }

            if (AskAi.Waits(document))
            {
                reasons.Add(WaitReason.AskAi);
            }

            if (missingRequiredValue)
            {
                reasons.Add(WaitReason.MissingRequired);
            }

            if (unsettledFilingValues.Count > 0)
            {
                reasons.Add(WaitReason.FilingValueMissing);
            }

            if (HoldsDocumentsWithNoValues && ReadWithNoValues(document))
            {
                reasons.Add(WaitReason.NoValues);
            }

            reasons.AddRange(document.Fields
                .Select(field => FieldReviewReason(field, schema, policy, document))
                .OfType<string>().Distinct());

            if (policy.LineItemArithmeticEnabled && findings.Any(IsArithmetic))
            {
                reasons.Add(WaitReason.Arithmetic);
            }

            if (policy.LineItemArithmeticEnabled && (TableRunsPastItsTotal(document) || TableMissesItsSubtotal(document)))
            {
                reasons.Add(WaitReason.TableTotal);
            }

            if (policy.LineItemArithmeticEnabled && (TableMisreadsAPricePerHundred(document) || TableRewritesACellItsLinePrints(document)))
            {
                reasons.Add(WaitReason.LineDiffersFromPage);
            }

            if (HostWaitReasons is { } hostWaitReasons && !document.ConfirmedAsWhole)
            {
                foreach (var reason in hostWaitReasons(document, schema, policy) ?? [])
                {
                    // A host cannot add the reasons the engine itself decides, which release and
                    // route rules rely on, and cannot add a duplicate.
                    if (!string.IsNullOrWhiteSpace(reason)
                        && reason is not (WaitReason.NotRead or WaitReason.NoType or WaitReason.NoValues or WaitReason.FilingValueMissing)
                        && !reasons.Contains(reason))
                    {
                        reasons.Add(reason);
                    }
                }
            }
        }

        // Reopen, pull-back and unconfirmed-change reasons are added after the branch, so they
        // apply even to unread or untyped documents.
        if (document is { ReopenedForReview: true, ConfirmedAsWhole: false })
        {
            reasons.Add(WaitReason.Reopened);
        }

        if (document.PulledBackForReview is true && !document.ConfirmedAsWhole && !reasons.Contains(WaitReason.AnotherLook))
        {
            reasons.Add(WaitReason.AnotherLook);
        }

        if (document.ChangedInReview is true && !document.ConfirmedAsWhole)
        {
            reasons.Add(WaitReason.ChangeUnconfirmed);
        }

        var flag = reasons.Count > 0;
        // Teaching is asked for on a clean document, or on one held only by the engine's own
        // confidence, with no type source recorded.
        var uncertain = HeldOnlyAsUncertain(reasons, document.DocumentTypeSource);
        var needsTeaching = markedVerifiable && (!flag || uncertain);
        var flagged = flag;
        // needsReview keeps the raw decision before routing or release, and it is what the
        // Assessment reports as Flagged.
        var needsReview = flagged;
        var exceptionRoute = ExceptionsRouteOf(document, reasons, policy);
        if (exceptionRoute is not null)
        {
            needsTeaching = false;
            flagged = false;
        }
        else if (policy.ReleasesWithoutPerson(document) && !document.ConfirmedAsWhole)
        {
            needsTeaching = false;
            // On release without a person only the first reason that blocks export, plus an
            // unconfirmed change, keeps the document held; every other reason is dropped.
            var cannotExport = reasons.FirstOrDefault(reason => reason is WaitReason.NotRead or WaitReason.NoType or WaitReason.NoValues or WaitReason.AskAi);
            var unconfirmedChange = reasons.Contains(WaitReason.ChangeUnconfirmed);
            flagged = cannotExport is not null || unconfirmedChange;
            if (flagged)
            {
                reasons.RemoveAll(reason => reason != cannotExport && reason != WaitReason.ChangeUnconfirmed);
            }
        }

        var settledReasons = flagged ? reasons : null;
        // When nothing differs, the same instance is returned so callers can tell by reference
        // that nothing changed.
        if (!changed
            && findings.SequenceEqual(document.ValidationFindings)
            && flagged == document.NeedsReview
            && needsTeaching == document.NeedsTeaching
            && fieldCheckpoint == document.FieldTeachingRequested
            && tableCheckpoint == document.TableTeachingRequested
            && boundaryCheckpoint == document.BoundaryTeachingRequested
            && (document.WaitReasons is null
                ? settledReasons is null || !stampMissingReasons
                : settledReasons is not null && settledReasons.SequenceEqual(document.WaitReasons, StringComparer.Ordinal))
            && Equals(exceptionRoute, document.ExceptionRoute))
        {
            return new Assessment(document, needsReview, reasons);
        }

        var assessed = document with
        {
            ValidationFindings = findings,
            NeedsReview = flagged,
            NeedsTeaching = needsTeaching,
            FieldTeachingRequested = fieldCheckpoint,
            TableTeachingRequested = tableCheckpoint,
            BoundaryTeachingRequested = boundaryCheckpoint,
            WaitReasons = settledReasons,
            ExceptionRoute = exceptionRoute
        };
        return new Assessment(assessed, needsReview, reasons);
    }

    /// <summary>The exceptions folder route to keep, if it still holds, otherwise the route the current waits deserve.</summary>
    internal static DocumentExceptionRoute? ExceptionsRouteOf(DocumentResult document, IReadOnlyList<string> reasons, ReviewPolicy policy)
    {
        if (!EngineHostDefaults.HasExceptionsFolder)
        {
            return null;
        }

        // Routing applies only on autopilot, and never to a confirmed, reopened or changed
        // document, because those belong to a person.
        if (!policy.OnAutopilot() || document.ConfirmedAsWhole || reasons.Contains(WaitReason.ChangeUnconfirmed) || reasons.Contains(WaitReason.Reopened))
        {
            return null;
        }

        var current = document.ExceptionRoute;
        if (reasons.Contains(WaitReason.NotRead))
        {
            // An unread document keeps an existing not-read route but never gains a new one here.
            return current is { Reason: "not-read" } ? current : null;
        }
        if (!reasons.Contains(WaitReason.NoType))
        {
            return null;
        }

        var removedTypeRepick = DocumentStore.HasRemovedTypeSource(document);
        // A document waiting for a new type after its type was removed keeps its no-type route
        // even when the policy would not release it.
        if (removedTypeRepick && current is { Reason: "no-type" })
        {
            return current;
        }

        if (!policy.ReleasesWithoutPerson(document))
        {
            return null;
        }

        if (current is { Reason: "not-a-document" } && !removedTypeRepick)
        {
            return current;
        }

        if (removedTypeRepick)
        {
            return null;
        }

        var reason = document.AiReviewUnsettled?.Contains("The AI check did not answer in time.") == true ? "ai-check-not-answered" : "no-type";
        // An existing route is kept as the same instance when its reason is unchanged, so the
        // equality check in Assess finds no change.
        return current is { Reason: var held } && Equals(held, reason) ? current : ExceptionReasons.Route(reason);
    }

    /// <summary>The same assessment with the operator's say-so counted for the type and its fields, not just what the models said.</summary>
    public static Assessment AsUnderHumanReview(DocumentResult document, JobDocumentTypeDefinition schema, ReviewPolicy policy, bool opensTheBatch = false, JobFilingUse? filing = null)
        => Assess(document, opensTheBatch, schema, typeCheckpoint: false,
            policy: policy with { ProcessingMode = "human-reviewed" }, filing: filing);

    /// <summary>The notes to export with a document released without a person: why it would otherwise have been held, what the AI reviewer left unsettled, and the problems still found. Empty when none applies.</summary>
    public static IReadOnlyList<string> ExportedWithoutReview(DocumentResult document, JobDocumentTypeDefinition? schema, ReviewPolicy policy, bool opensTheBatch = false, bool confirmedAsWhole = false)
    {
        if (!policy.ReleasesWithoutPerson(document))
        {
            return [];
        }

        var notes = new List<string>();
        // A null AiReviewUnsettled passes this check too; only an empty list skips the reviewer
        // notes.
        if (!confirmedAsWhole && document.AiReviewUnsettled?.Count != 0)
        {
            var assessed = AsUnderHumanReview(document, schema, policy, opensTheBatch).Document;
            var byTheReviewer = string.Equals(document.DocumentTypeSource, "ai-reviewer", StringComparison.Ordinal);
            if (assessed.NeedsReview)
            {
                notes.Add($"Exported without review: {EngineText.ProductName} would have held this document for a check.");
            }

            if (assessed.NeedsReview || byTheReviewer)
            {
                foreach (var unsettled in document.AiReviewUnsettled ?? [])
                {
                    notes.Add($"AI review: {unsettled}");
                }
            }

            if (assessed.NeedsReview)
            {
                notes.AddRange(assessed.ValidationFindings
                    .Where(finding => finding.Severity is "warning" or "error")
                    .Select(finding => finding.Message));
            }

            // The unchecked-line-items note appears only when nothing else holds the document, and
            // only while some row is unverified.
            if (!assessed.NeedsReview && document.AiReviewUnsettled?.Contains(LineItemsUncheckedMessage) == true && document.LineItems.Any(row => !row.Verified))
            {
                notes.Add($"AI review: {LineItemsUncheckedMessage}");
            }
        }

        if (schema is not null && HasMissingRequiredValue(document, schema))
        {
            notes.Add(MissingRequiredValuesSentence);
        }

        if (policy.LineItemArithmeticEnabled && HasUnresolvedArithmetic(document))
        {
            notes.Add(UnresolvedArithmeticSentence);
        }

        // Duplicates are dropped because the missing-value sentence can also arrive among the
        // findings.
        return notes.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>The short code for a provisional or unread field source, or null for any other source.</summary>
    public static string? SourceCodeOf(string source) => source switch
    {
        ProvisionalFastReaderSource => ProvisionalFastReaderSourceCode,
        "Selmetec Extract 3.1 · confirm this initial reading" or "LayoutLM document reader · confirm this initial reading" => ProvisionalLayoutReaderSourceCode,
        "not read - the reading model could not be reached" => NotReadSourceCode,
        _ => null
    };

    /// <summary>Keeps the fast reader's provisional flags as they were read, for measurement runs.</summary>
    internal static bool KeepBlanketProvisionalFlagsForMeasurement { get; set; }

    /// <summary>Takes the fast reader's provisional flag off a field that has no reason left for it: a value grounded on the page, or an empty field the job does not require.</summary>
    internal static IReadOnlyList<FieldResult> ClearBlanketProvisionalFlags(IReadOnlyList<FieldResult> fields, JobDocumentTypeDefinition? schema)
    {
        if (KeepBlanketProvisionalFlagsForMeasurement)
        {
            return fields;
        }

        List<FieldResult>? cleared = null;
        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            // A field keeps its fast-reader flag while it carries a format warning, a filing stamp
            // or a shared-date note, since those are separate reasons to review it.
            if (field.NeedsReview && !field.Verified
                && string.Equals(field.Source, ProvisionalFastReaderSource, StringComparison.Ordinal)
                && field.ValidationStatus != "warning"
                && !FilingPlanEvaluator.IsFilingReason(field.ValidationMessage)
                && !IsSharedDateReason(field.ValidationMessage)
                && !(string.IsNullOrWhiteSpace(field.Value)
                    ? schema is null || schema.Fields.Any(item => item.Required && ((field.FieldId is not null && item.Id == field.FieldId) || item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase)))
                    : field.EvidenceLineIndexes is not { Count: > 0 } && field.BarcodeEvidence is null))
            {
                // The list is copied only at the first change, so an unchanged list is returned as
                // the same instance.
                cleared ??= [.. fields];
                cleared[index] = field with { NeedsReview = false };
            }
        }

        return cleared ?? fields;
    }

    /// <summary>Stamps the job's unsettled filing values and their reasons on their fields, and takes that stamp off fields that are no longer unsettled. A field holding another reason keeps it.</summary>
    internal static IReadOnlyList<FieldResult> MarkFilingValues(IReadOnlyList<FieldResult> fields, IReadOnlyList<FilingPlanEvaluator.UnsettledFilingValue> unsettled)
    {
        List<FieldResult>? changed = null;
        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            var stamped = FilingPlanEvaluator.IsFilingReason(field.ValidationMessage);
            // A field is matched by id when both have one, otherwise by name ignoring case.
            var held = unsettled.FirstOrDefault(item => (field.FieldId is not null && item.FieldId == field.FieldId) || item.FieldName.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            FieldResult updated;
            if (held is null)
            {
                if (!stamped)
                {
                    continue;
                }

                // Clearing a stale filing stamp also clears the review flag it set.
                updated = field with { NeedsReview = false, ValidationMessage = null };
            }
            else
            {
                // A field already flagged or carrying some other note is left alone, so a filing
                // stamp never overwrites another reason; one already stamped with the same reason
                // is also skipped.
                if ((!stamped && (field.NeedsReview || !string.IsNullOrEmpty(field.ValidationMessage)))
                    || (stamped && field.NeedsReview && field.ValidationMessage == held.Reason))
                {
                    continue;
                }

                updated = field with { NeedsReview = true, ValidationMessage = held.Reason };
            }

            (changed ??= [.. fields])[index] = updated;
        }

        return changed ?? fields;
    }

    /// <summary>Whether a field's review note is one the engine wrote about a printed date shared with another field.</summary>
    internal static bool IsSharedDateReason(string? message) => message is not null && message.EndsWith(SharedDateEnding, StringComparison.Ordinal);

    /// <summary>Marks the unverified date fields whose values were read from the same printed date as another date field, so a reviewer is asked which field that date was; the mark is taken off a field it no longer applies to. Only a field that is a date - by the job's schema or its own kind - takes part.</summary>
    internal static IReadOnlyList<FieldResult> MarkSharedDateSpans(IReadOnlyList<FieldResult> fields, JobDocumentTypeDefinition? schema)
    {
        bool IsDate(FieldResult field)
        {
            var definition = schema?.Fields.FirstOrDefault(item => (field.FieldId is not null && item.Id == field.FieldId) || item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            var kind = definition?.Kind ?? field.FieldKind;
            return string.Equals(kind?.Trim(), "date", StringComparison.OrdinalIgnoreCase);
        }

        var dates = fields.Select((field, index) => (field, index))
            .Where(item => !string.IsNullOrWhiteSpace(item.field.Value) && item.field.EvidenceLineIndexes is { Count: > 0 } && IsDate(item.field))
            .ToList();
        List<FieldResult>? changed = null;
        foreach (var (field, index) in fields.Select((field, index) => (field, index)))
        {
            // Only a field that itself has a value, evidence lines and a date kind can share a
            // date; a verified field is never marked and loses any old mark.
            var sharedWith = field.Verified ? null : dates.FirstOrDefault(item => item.index != index && dates.Any(self => self.index == index) && SameDateSpan(field, item.field))
                .field;
            var hasReason = IsSharedDateReason(field.ValidationMessage);
            FieldResult updated;
            if (sharedWith is null)
            {
                if (!hasReason)
                {
                    continue;
                }

                updated = field with { NeedsReview = false, ValidationMessage = null };
            }
            else
            {
                // The note ends with SharedDateEnding, which IsSharedDateReason uses to recognise
                // it later.
                var reason = $"{field.Name} and {sharedWith.Name} were both read from the same printed date ({field.Value.Trim()}).{SharedDateEnding}";
                if ((!hasReason && (field.NeedsReview || !string.IsNullOrEmpty(field.ValidationMessage)))
                    || (hasReason && field.NeedsReview && field.ValidationMessage == reason))
                {
                    continue;
                }

                updated = field with { NeedsReview = true, ValidationMessage = reason };
            }

            (changed ??= [.. fields])[index] = updated;
        }

        return changed ?? fields;
    }

    /// <summary>A field's value collapsed for comparison with another field's.</summary>
    internal static string AgreementValue(FieldResult field) => DocumentPipeline.CollapseForAgreement(field.CanonicalValue ?? field.Value);

    /// <summary>Whether two fields were read from the same printed words and agree in value.</summary>
    internal static bool SameDateSpan(FieldResult left, FieldResult right)
    {
        // Evidence lists are compared as sorted sets of indexes. Both fields here already have
        // evidence lines, because only such fields are in the dates list.
        if (left.EvidencePageNumber != right.EvidencePageNumber
            || !left.EvidenceLineIndexes!.Order().SequenceEqual(right.EvidenceLineIndexes!.Order()))
        {
            return false;
        }

        // Word indexes are compared only when both fields have them, so a field without word
        // evidence is judged on lines and value alone.
        if (left.EvidenceWordIndexes is { Count: > 0 } && right.EvidenceWordIndexes is { Count: > 0 }
            && !left.EvidenceWordIndexes.Order().SequenceEqual(right.EvidenceWordIndexes.Order()))
        {
            return false;
        }

        return AgreementValue(left) == AgreementValue(right);
    }

    internal static bool FieldRequestsReview(FieldResult field, JobDocumentTypeDefinition? schema, ReviewPolicy policy)
    {
        if (field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) || IsLineItemField(field, schema) || field.Verified)
        {
            return false;
        }

        return HasFieldProblem(field, schema, document: null)
            || (policy.FieldsEnabled && !string.IsNullOrWhiteSpace(field.Value) && field.Confidence < FieldBar(field, schema, policy));
    }

    internal static string? FieldReviewReason(FieldResult field, JobDocumentTypeDefinition? schema, ReviewPolicy policy, DocumentResult? document = null)
    {
        if (field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) || IsLineItemField(field, schema) || !policy.FieldsEnabled)
        {
            return null;
        }

        if (IsUnreadTypedDate(field, schema))
        {
            // A typed date that cannot be read holds a document not confirmed as a whole even
            // though the field is verified, unless the field's bar is zero.
            return document?.ConfirmedAsWhole == true || FieldBar(field, schema, policy) <= 0 ? null : WaitReason.FieldProblem;
        }

        if (field.Verified || AskAi.Owns(field))
        {
            return null;
        }

        // A configured default standing in for a field the job marks unread is not held.
        if (field.Source == "Configured default")
        {
            var defined = schema?.Fields.FirstOrDefault(item => (field.FieldId is not null && item.Id == field.FieldId) || item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (defined is not null && UnreadFields.IsUnread(defined))
            {
                return null;
            }
        }

        var bar = FieldBar(field, schema, policy);
        var empty = string.IsNullOrWhiteSpace(field.Value);
        // An empty field counts as a problem only when it was set aside, so empty optional fields
        // never hold the document.
        if (HasFieldProblem(field, schema, document) && (!empty || IsSetAside(field)))
        {
            return bar > 0 ? WaitReason.FieldProblem : null;
        }

        return !empty && field.Confidence < bar ? WaitReason.FieldConfidence : null;
    }

    /// <summary>The lowest confidences still to be checked: the type's, the fields' and the first page's start.</summary>
    internal static (double? Subtotal, double? FieldConfidence, double? PageConfidence) CheckedConfidences(DocumentResult document, bool opensTheBatch, JobDocumentTypeDefinition? schema, ReviewPolicy policy)
    {
        // Despite its name, Subtotal is the type confidence; it is null when the type is verified,
        // learned, read by layout or by the AI reviewer.
        var trustedType = document.DocumentType is { Length: > 0 } documentType
            && !string.IsNullOrWhiteSpace(documentType)
            && !documentType.Equals(UnclassifiedDocument, StringComparison.OrdinalIgnoreCase);
        double? subtotal = !document.DocumentTypeVerified && trustedType && document.DocumentTypeTrust != DocumentTypeTrustLevel.AuthorizedLearned
            && !(document.DocumentTypeSource ?? "").StartsWith("layout", StringComparison.Ordinal) && !string.Equals(document.DocumentTypeSource, "ai-reviewer", StringComparison.Ordinal)
            ? Math.Clamp(document.DocumentTypeConfidence, 0, 1) : null;
        double? fieldConfidence = null;
        foreach (var field in ClearBlanketProvisionalFlags(document.Fields, schema))
        {
            if (field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) || IsLineItemField(field, schema) || AskAi.Owns(field))
            {
                continue;
            }

            var preferred = !document.ConfirmedAsWhole && IsUnreadTypedDate(field, schema);
            if (field.Verified && !preferred)
            {
                continue;
            }

            var holdsIt = string.IsNullOrWhiteSpace(field.Value);
            // Fields that would be held by a problem count as confidence 0, and empty fields are
            // skipped. For example, fields at 0.8, an empty one and one at 0.6 give 0.6.
            double? value = preferred ? 0 : HasFieldProblem(field, schema, document) && (!holdsIt || IsSetAside(field)) ? 0 : holdsIt ? null : Math.Clamp(field.Confidence, 0, 1);
            if (value is { } checkedValue)
            {
                fieldConfidence = Math.Min(fieldConfidence ?? 1, checkedValue);
            }
        }

        double? pageConfidence = StartIsJudged(document, opensTheBatch) && document.Pages.Count > 0
            && !(document.Pages[0].BoundaryReasons ?? []).Any(reason => reason.Contains("You confirmed", StringComparison.OrdinalIgnoreCase))
            ? Math.Clamp(document.Pages[0].BoundaryConfidence, 0, 1)
            : null;
        return (subtotal, fieldConfidence, pageConfidence);
    }

    /// <summary>Whether the document's start was judged by the engine: always, unless it opens the batch, where only a split suggestion not kept by a lesson counts.</summary>
    internal static bool StartIsJudged(DocumentResult document, bool opensTheBatch)
    {
        if (!opensTheBatch)
        {
            return true;
        }

        var suggestion = SourceSeparation.SplitSuggestion(document);
        return suggestion is not null && !suggestion.KeptByLesson;
    }

    internal static ReviewPolicy Bounded(ReviewPolicy? policy)
    {
        // With no policy the defaults are 0.7 for type, 0.5 for fields and 0.9 for the
        // boundary, with every check on.
        policy ??= new ReviewPolicy(ReviewPolicy.DefaultDocumentType, ReviewPolicy.DefaultFields, ReviewPolicy.DefaultBoundary, true, true, true, true, true, null);
        return policy with
        {
            DocumentType = Math.Clamp(policy.DocumentType, 0, 1),
            Fields = Math.Clamp(policy.Fields, 0, 1),
            Boundary = Math.Clamp(policy.Boundary, 0, 1)
        };
    }

    internal static bool StartInQuestion(DocumentResult document, bool opensTheBatch, ReviewPolicy policy)
        => !document.ConfirmedAsWhole
            && policy.BoundaryEnabled
            && StartIsJudged(document, opensTheBatch)
            && document.Pages.Count > 0
            && document.Pages[0].BoundaryConfidence < policy.Boundary
            && !(document.Pages[0].BoundaryReasons ?? []).Any(reason => reason.Contains("You confirmed", StringComparison.OrdinalIgnoreCase));

    /// <summary>The bar a field must exceed before being accepted. A schema-declared field uses its own bar, falling back to the job's field default; a field the schema does not know about uses the default.</summary>
    private static double FieldBar(FieldResult field, JobDocumentTypeDefinition? schema, ReviewPolicy policy)
    {
        var declared = schema?.Fields.FirstOrDefault(item => (field.FieldId is not null && item.Id == field.FieldId) || item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))?.ReviewBelow;
        // A declared bar overrides the job default even when it is lower, and a declared bar of 0
        // turns the field's check off.
        return declared is { } bar ? Math.Clamp(bar, 0, 1) : policy.Fields;
    }

    /// <summary>Whether an operator-entered date field holds a value that cannot be read as a date.</summary>
    internal static bool IsUnreadTypedDate(FieldResult field, JobDocumentTypeDefinition? schema)
    {
        if (!field.Verified
            || string.IsNullOrWhiteSpace(field.Value)
            || !string.IsNullOrWhiteSpace(field.CanonicalValue)
            || field.ValidationStatus != "warning"
            || !(field.Source ?? "").StartsWith("operator", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var kind = schema?.Fields.FirstOrDefault(item => (field.FieldId is not null && item.Id == field.FieldId) || item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))?.Kind ?? field.FieldKind;
        return string.Equals(kind?.Trim(), "date", StringComparison.OrdinalIgnoreCase)
            && FieldValueInterpreter.Interpret("date", field.Value).Status != "valid";
    }

    private static bool IsSetAside(FieldResult field)
        => (field.Source ?? "").Equals("set aside - printed where another field's label points", StringComparison.OrdinalIgnoreCase);

    private static bool HasFieldProblem(FieldResult field, JobDocumentTypeDefinition? schema, DocumentResult? document)
    {
        // A review flag counts as a problem only if it would survive clearing blanket provisional
        // flags and is not a filing stamp.
        if (field.NeedsReview && !FilingPlanEvaluator.IsFilingReason(field.ValidationMessage)
            && ClearBlanketProvisionalFlags([field], schema) is [{ NeedsReview: true }])
        {
            return true;
        }

        if (field.ValidationStatus == "warning" && field.ValidationMessage?.StartsWith("Does not match the expected format", StringComparison.Ordinal) == true)
        {
            return true;
        }

        if (IsSetAside(field))
        {
            return true;
        }

        // An ungrounded value is a problem only while an ungrounded finding is on the document,
        // and never for operator-entered values.
        return document is not null
            && !string.IsNullOrWhiteSpace(field.Value)
            && document.ValidationFindings.Any(finding => finding.Code.Equals("ungrounded_extraction", StringComparison.OrdinalIgnoreCase))
            && field.EvidenceLineIndexes is not { Count: > 0 }
            && field.BarcodeEvidence is null
            && field.LookupEvidence is null
            && !(field.Source ?? "").StartsWith("operator", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLineItemField(FieldResult field, JobDocumentTypeDefinition? schema)
        => string.Equals(field.FieldKind, "line-items", StringComparison.OrdinalIgnoreCase)
            || (schema is not null && schema.Fields.Any(item => item.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)
                && ((field.FieldId is not null && item.Id == field.FieldId) || item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))));

    /// <summary>The line check worked out for each rows list, kept while that list lives.</summary>
    private static readonly ConditionalWeakTable<IReadOnlyList<LineItemRow>, LineCheck> LineChecks = new();

    /// <summary>Whether rows are matched one to one with the printed lines, rather than each only needing some line that prints it.</summary>
    internal static bool MatchRowsToLines = true;

    /// <summary>The rule for each finding code that says whether a stored finding still holds for the document. A finding whose code has no rule is kept as recorded.</summary>
    internal static readonly IReadOnlyDictionary<string, Func<DocumentResult, ValidationFinding, bool>> HoldRules = new Dictionary<string, Func<DocumentResult, ValidationFinding, bool>>(StringComparer.OrdinalIgnoreCase)
    {
        ["line_items_possibly_incomplete"] = (document, _) => !HasConfirmedReplacementTable(document),
        ["partial_semantic_processing"] = (document, finding) =>
        {
            if (!finding.Message.StartsWith("Template extraction was unavailable; product-shape retry used", StringComparison.Ordinal)
                && !string.Equals(finding.Message, "The document reader's answer could not be used; this document's fields were read by the other readers. Check them against the page.", StringComparison.Ordinal)
                && !string.Equals(finding.Message, "The document reader on the processor did not answer in its time limit; this document was read by the fast readers. Check its fields against the page.", StringComparison.Ordinal))
            {
                // Partial-processing messages outside the three reader-fallback ones hold, except
                // the no-mapped-rows message, which gives way to a confirmed replacement table.
                return !string.Equals(finding.Message, "No line-item rows were mapped from explicit table headings. Review the document.", StringComparison.Ordinal) || !HasConfirmedReplacementTable(document);
            }

            // The reader-fallback messages hold until the document is confirmed, typed, has every
            // field verified and no page or document left unread.
            return !(document.ConfirmedAsWhole && document.DocumentTypeVerified && document.Fields.Count > 0 && document.Fields.All(field => field.Verified) && string.IsNullOrWhiteSpace(document.NotReadReason)
                && document.Pages.Count > 0 && document.Pages.All(page => string.IsNullOrWhiteSpace(page.NotReadReason)));
        },
        ["line_item_arithmetic"] = (document, _) => ArithmeticIsOff(document),
        ["line_item_read_issue"] = (document, _) => document.LineItems.Any(row => !row.Verified),
        ["model_unreachable"] = (document, _) => !string.IsNullOrWhiteSpace(document.NotReadReason),
        ["model_partially_unreachable"] = (document, _) => !string.IsNullOrWhiteSpace(document.NotReadReason),
        ["misplaced_value"] = (document, _) => document.Fields.Any(field => (field.Source ?? "").Equals("set aside - printed where another field's label points", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(field.Value) && !field.Verified),
        ["page_not_read"] = (document, _) => document.Pages.Any(page => !string.IsNullOrWhiteSpace(page.NotReadReason)),
        ["ungrounded_extraction"] = (document, _) => document.Fields.Any(field => !string.IsNullOrWhiteSpace(field.Value) && (field.EvidenceLineIndexes is not { Count: > 0 }) && field.BarcodeEvidence is null && field.LookupEvidence is null && !(field.Source ?? "").StartsWith("operator", StringComparison.OrdinalIgnoreCase) && !field.Verified),
        // A second value for one concept waits until a person chooses.
        ["semantic-alias-conflict"] = (document, _) => document.Fields.Any(field => field.NeedsReview && !field.Verified),
        // A guessed page rotation holds until the type is verified.
        ["page_rotation_guessed"] = (document, _) => !document.DocumentTypeVerified,
        ["page_rotation_applied"] = (_, _) => true,
        ["explicit-invoice-field-conflict"] = (document, _) => !document.ConfirmedAsWhole,
        ["explicit-outcome-conflict"] = (document, _) => !document.ConfirmedAsWhole,
        // Holds while any row is unconfirmed, or, with no rows, until the document is confirmed as a whole.
        ["line_item_read_needs_review"] = (document, _) => document.LineItems.Count != 0
            ? document.LineItems.Any(row => !row.Verified)
            : !document.ConfirmedAsWhole,
        // These record where a reading failed rather than a check that can be repeated,
        // so they hold as recorded; the two about line items give way to a confirmed
        // replacement table.
        ["reading-had-no-field"] = (_, _) => true,
        ["semantic_processing_failed"] = (_, _) => true,
        ["pages_not_read_for_fields"] = (_, _) => true,
        ["pages_not_read_for_line_items"] = (document, _) => !HasConfirmedReplacementTable(document),
        ["line_item_processing_failed"] = (document, _) => !HasConfirmedReplacementTable(document)
    };

    /// <summary>A price printed per hundred (C) or per thousand (M).</summary>
    private static readonly System.Text.RegularExpressions.Regex PricePerQuantity = new(@"(?<price>\d[\d,]*\.\d{2})\s*/\s*(?:C|M)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Works out the line check ahead of time for each document whose rows are not all confirmed.</summary>
    internal static void PrepareLineChecks(IEnumerable<DocumentResult> documents, CancellationToken cancellationToken = default)
    {
        foreach (var document in documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (document.LineItems.Count != 0 && !document.LineItems.All(row => row.Verified))
            {
                LineCheckFor(document.LineItems, document.Pages, cancellationToken);
            }
        }
    }

    /// <summary>Gives another document the line check already worked out for one with the same rows and page readings.</summary>
    internal static void CarryLineCheck(DocumentResult from, DocumentResult to)
    {
        if (ReferenceEquals(from.LineItems, to.LineItems))
        {
            return;
        }

        // Only an answer still valid for the source rows is carried; a stale one is not spread to
        // another document.
        if (!LineChecks.TryGetValue(from.LineItems, out var stored) || !ReferenceEquals(stored.Pages, from.Pages) || stored.MatchRowsToLines != MatchRowsToLines || stored.Fingerprint != LineCheckFingerprint(from.LineItems, from.Pages))
        {
            return;
        }

        if (from.LineItems.Count != to.LineItems.Count || from.Pages.Count != to.Pages.Count)
        {
            return;
        }

        for (var page = 0; page < from.Pages.Count; page++)
        {
            var before = from.Pages[page];
            var after = to.Pages[page];
            // The pages must share their word and line lists by reference and have the same pixel
            // size, because the answer depends only on those and on the rows' values compared
            // below.
            if (!ReferenceEquals(before.Words, after.Words) || !ReferenceEquals(before.Lines, after.Lines) || before.PixelWidth != after.PixelWidth || before.PixelHeight != after.PixelHeight)
            {
                return;
            }
        }

        for (var index = 0; index < from.LineItems.Count; index++)
        {
            var before = from.LineItems[index];
            var after = to.LineItems[index];
            // Rows are compared by value here because the target holds different row objects; the
            // carried entry is then stamped with the target's own fingerprint.
            if (before.Amount != after.Amount || before.Quantity != after.Quantity || before.UnitPrice != after.UnitPrice || before.Verified != after.Verified || !string.Equals(before.Description, after.Description, StringComparison.Ordinal))
            {
                return;
            }
        }

        LineChecks.AddOrUpdate(
            to.LineItems,
            new LineCheck(to.Pages, LineCheckFingerprint(to.LineItems, to.Pages), stored.MatchRowsToLines, stored.Answer));
    }

    private static bool LineCheckFor(IReadOnlyList<LineItemRow> rows, IReadOnlyList<PageResult> pages, CancellationToken cancellationToken)
    {
        var fingerprint = LineCheckFingerprint(rows, pages);
        var forRows = MatchRowsToLines;
        // The stored answer is reused only when the same page list object, the same row and page
        // identities and the same matching mode still apply. A change to any of them works the
        // answer out again.
        if (LineChecks.TryGetValue(rows, out var stored) && ReferenceEquals(stored.Pages, pages) && stored.Fingerprint == fingerprint && stored.MatchRowsToLines == forRows)
        {
            return stored.Answer;
        }

        var answer = CellsNotPrintedOnTheirLine(rows, pages, cancellationToken);
        LineChecks.AddOrUpdate(rows, new LineCheck(pages, fingerprint, forRows, answer));
        return answer;
    }

    /// <summary>Identifies the rows and the page readings by reference, never by contents.</summary>
    private static int LineCheckFingerprint(IReadOnlyList<LineItemRow> rows, IReadOnlyList<PageResult> pages)
    {
        var fingerprint = new HashCode();
        fingerprint.Add(rows.Count);
        foreach (var row in rows)
        {
            // Reference hashes make an edited row, which is a new object, invalidate the cached
            // answer even when its values are equal.
            fingerprint.Add(RuntimeHelpers.GetHashCode(row));
        }

        fingerprint.Add(pages.Count);
        foreach (var page in pages)
        {
            fingerprint.Add(RuntimeHelpers.GetHashCode(page));
        }

        return fingerprint.ToHashCode();
    }

    /// <summary>Whether some row's quantity or unit price differs from what its printed line shows. Rows are matched one to one with printed lines that carry their amount and their own values; a row left unmatched is then checked against the free lines printing its amount.</summary>
    internal static bool CellsNotPrintedOnTheirLine(IReadOnlyList<LineItemRow> rows, IReadOnlyList<PageResult> pages, CancellationToken cancellationToken = default)
    {
        // A table where no row has a quantity or unit price has nothing to compare with the page,
        // so it never differs.
        if (!rows.Any(row => row.UnitPrice is not null || row.Quantity is not null))
        {
            return false;
        }

        var bands = pages.Where(page => page.Words.Count > 0).Select(page => TablePage.Prepare(page).Bands).ToList();
        var lines = new List<PrintedLine>();
        var byAmount = new Dictionary<decimal, List<int>>();
        for (var page = 0; page < bands.Count; page++)
        {
            // Cancellation is checked every 64 pages and every 1024 rows, which keeps checks cheap
            // on large tables.
            if (page % 64 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            for (var number = 0; number < bands[page].Count; number++)
            {
                var line = new PrintedLine(bands[page][number], page, number);
                var at = lines.Count;
                lines.Add(line);
                foreach (var amount in line.Amounts)
                {
                    if (!byAmount.TryGetValue(amount, out var onLine))
                    {
                        byAmount[amount] = onLine = [];
                    }

                    onLine.Add(at);
                }
            }
        }

        var suspects = rows.Where(row => row.Amount is not null && (row.UnitPrice is not null || row.Quantity is not null)).ToList();
        var accounts = new List<int>[suspects.Count];
        var groupOf = new int[suspects.Count];
        var amountGroups = new Dictionary<(decimal Amount, decimal? Quantity, decimal? UnitPrice), int>();
        var groupLists = new List<List<int>>();
        for (var row = 0; row < suspects.Count; row++)
        {
            if (row % 1024 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var suspect = suspects[row];
            // The matcher compares absolute amounts, so a credit row of -10.00 matches a line
            // printing 10.00.
            var amount = Math.Abs(suspect.Amount!.Value);
            if (!amountGroups.TryGetValue((amount, suspect.Quantity, suspect.UnitPrice), out var group))
            {
                group = groupLists.Count;
                amountGroups[(amount, suspect.Quantity, suspect.UnitPrice)] = group;
                // Rows sharing an amount, quantity and unit price share one candidate list, so a
                // table of many identical rows builds the list once. For example, ten rows of 2 ×
                // 5.00 = 10.00 all point at the same lines.
                groupLists.Add(byAmount.GetValueOrDefault(amount, [])
                    .Where(at => LinePrintsRow(lines[at], suspect, amount))
                    .ToList());
            }

            groupOf[row] = group;
            accounts[row] = groupLists[group];
        }

        var lineOwner = new int?[lines.Count];
        var seenBy = new int[lines.Count];
        var stamp = 0;
        long steps = 0;
        var overBudget = false;
        var frames = new List<(int Row, int At, int Via)>();
        // The first line of a row's group not yet seen in this take, remembered per group so a take walks each list once.
        var unseenFrom = new int[groupLists.Count];
        var unseenStamp = new int[groupLists.Count];
        var unseenFirst = (int row) =>
        {
            var group = groupOf[row];
            if (unseenStamp[group] != stamp)
            {
                unseenStamp[group] = stamp;
                unseenFrom[group] = 0;
            }

            var list = groupLists[group];
            // Skipping lines already seen in this take is also counted as steps, so a long run of
            // seen lines still uses up the budget.
            while (unseenFrom[group] < list.Count && seenBy[list[unseenFrom[group]]] == stamp)
            {
                unseenFrom[group]++;
                steps++;
            }

            return unseenFrom[group];
        };
        // Iterative Kuhn's algorithm over each row's candidate lines, counting steps against LineMatchingStepBudget.
        bool Match(int start)
        {
            frames.Clear();
            frames.Add((start, unseenFirst(start), -1));
            bool? returning = null;
            while (frames.Count > 0)
            {
                // Each frame is a row, the next candidate index in its list, and the line it is
                // trying to take from another row; Via is -1 until a held line is found.
                var (row, at, via) = frames[^1];
                // A frame being returned to gets the result of the deeper row's attempt. On
                // success it takes the line it asked for and passes success upward; on failure it
                // goes on to its next candidate.
                if (returning is { } settled)
                {
                    returning = null;
                    if (settled)
                    {
                        lineOwner[via] = row;
                        frames.RemoveAt(frames.Count - 1);
                        returning = true;
                        continue;
                    }
                }

                var list = accounts[row];
                var advanced = false;
                while (at < list.Count)
                {
                    var candidate = list[at++];
                    if (++steps > LineMatchingStepBudget)
                    {
                        overBudget = true;
                        return false;
                    }

                    if (seenBy[candidate] == stamp)
                    {
                        continue;
                    }

                    seenBy[candidate] = stamp;
                    int holder;
                    if (lineOwner[candidate] is { } held)
                    {
                        holder = held;
                    }
                    else
                    {
                        // A free line ends the augmenting path at once, and each frame below then
                        // claims the line it asked for, shifting every displaced row onto its new
                        // line.
                        lineOwner[candidate] = row;
                        frames.RemoveAt(frames.Count - 1);
                        returning = true;
                        advanced = true;
                        break;
                    }

                    // The current frame remembers which held line it asked for, then the holder is
                    // pushed to look for another line of its own.
                    frames[^1] = (row, at, candidate);
                    frames.Add((holder, unseenFirst(holder), -1));
                    advanced = true;
                    break;
                }

                if (!advanced)
                {
                    frames.RemoveAt(frames.Count - 1);
                    returning = false;
                }
            }

            return returning.GetValueOrDefault();
        }

        var matched = new bool[suspects.Count];
        for (var row = 0; row < suspects.Count; row++)
        {
            if (row % 1024 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // A new stamp starts each row's take, so lines marked seen by an earlier row count as
            // unseen again without clearing the seenBy array.
            stamp++;
            // With one-to-one matching off, a row only needs some line that prints it, and lines
            // are never owned, so the second pass sees every line as free.
            matched[row] = MatchRowsToLines ? Match(row) : accounts[row].Count > 0;
            if (overBudget)
            {
                // The step budget is shared across every row's take, so once it is spent the whole
                // table is reported as differing from its page rather than risking an unbounded
                // search.
                EngineLog.Write($"@@REVIEW-LINE-MATCH-BOUND@@ rows={suspects.Count} lines={lines.Count} steps={steps}: the rows' printed lines were not matched within the bound; the document waits as differing from its page");
                return true;
            }
        }

        for (var row = 0; row < suspects.Count; row++)
        {
            if (matched[row])
            {
                continue;
            }

            if (row % 1024 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var suspect = suspects[row];
            var amount = Math.Abs(suspect.Amount!.Value);
            foreach (var at in byAmount.GetValueOrDefault(amount, []))
            {
                // Lines already owned by a matched row are left out, so a matched row's line is
                // never used to accuse another row.
                if (lineOwner[at] is not null)
                {
                    continue;
                }

                var line = lines[at];
                // A free line that prints this row's own values agrees with it, so it is no
                // evidence of a rewritten cell.
                if (LinePrintsRow(line, suspect, amount))
                {
                    continue;
                }

                var amountAt = line.LastAmountAt(amount);
                if (amountAt < 0)
                {
                    continue;
                }

                var amountWord = line.Band.Words[amountAt];
                var others = line.Words.Where((word, index) => index != amountAt && word.Number is not null).ToList();
                var band = bands[line.PageIndex];
                // A free line that prints a quantity and a price extending to the row's amount, less any deduction printed beside it, shows the row's own quantity or unit price was rewritten.
                var deductions = new List<decimal> { 0 };
                // Deductions printed on neighbouring bands whose vertical middle lies within 0.03
                // of this line count as printed beside it; the 0 entry lets a line with no
                // deduction match directly.
                for (var near = Math.Max(0, line.Index - 1); near <= Math.Min(band.Count - 1, line.Index + 1); near++)
                {
                    if (Math.Abs(band[near].Mid - line.Band.Mid) <= 0.03)
                    {
                        deductions.AddRange(lines[at - line.Index + near].Words
                            .Where(word => !ReferenceEquals(word.Word, amountWord))
                            .Select(word => word.Deduction)
                            .OfType<decimal>());
                    }
                }

                foreach (var price in others.Where(cell => cell.Word.Text.Contains('.')))
                {
                    foreach (var quantity in others.Where(cell => !ReferenceEquals(cell.Word, price.Word) && cell.Word.Left < price.Word.Left))
                    {
                        // The extension divides by the price's units, so a price read per hundred
                        // works out as, for example, 250 × 4.00/C = 10.00.
                        var extended = Math.Abs(quantity.Number!.Value * price.Number!.Value) / (decimal)TableNumbers.PriceUnits(price.Word.Text);
                        // A line whose extension, less some deduction, lands within a cent of the
                        // amount while the row's quantity or price differs by half a cent or more
                        // shows the row's cell was rewritten.
                        if (deductions.Any(deduction => Math.Abs(extended - deduction - amount) <= 0.011m)
                            && ((suspect.Quantity is { } rowQuantity && Math.Abs(Math.Abs(rowQuantity) - Math.Abs(quantity.Number.Value)) >= 0.005m)
                                || (suspect.UnitPrice is { } rowPrice && Math.Abs(Math.Abs(rowPrice) - Math.Abs(price.Number.Value)) >= 0.005m)))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>Whether a line prints the row's amount and, elsewhere on the line, each of the row's quantity and unit price it has.</summary>
    private static bool LinePrintsRow(PrintedLine line, LineItemRow row, decimal amount)
    {
        var amountAt = line.LastAmountAt(amount);
        bool Printed(decimal value)
        {
            for (var at = 0; at < line.Words.Count; at++)
            {
                if (at != amountAt && line.Words[at].Number is { } number && Math.Abs(Math.Abs(number) - Math.Abs(value)) < 0.005m)
                {
                    return true;
                }
            }

            return false;
        }

        return amountAt >= 0
            && (row.Quantity is not { } quantity || Printed(quantity))
            && (row.UnitPrice is not { } unitPrice || Printed(unitPrice));
    }

    private static bool ArithmeticIsOff(DocumentResult document)
        => document.LineItems.Any(row => row.Quantity is not null && row.UnitPrice is not null && row.Amount is not null && !row.ArithmeticValidated);

    private static bool HasConfirmedReplacementTable(DocumentResult document) => document.ConfirmedAsWhole
        && document.Pages.Count > 0
        && document.LineItems.Count > 0
        && document.LineItems.All(row => row.Verified)
        && string.IsNullOrWhiteSpace(document.NotReadReason)
        && document.Pages.All(page => string.IsNullOrWhiteSpace(page.NotReadReason));

    /// <summary>A finding still holds for a document when it has no rule for its code, or when that rule holds now.</summary>
    internal static bool StillHolds(ValidationFinding finding, DocumentResult document)
        => !IsArithmetic(finding)
            ? !HoldRules.TryGetValue(finding.Code, out var rule) || rule(document, finding)
            : ArithmeticIsOff(document);

    private static bool IsArithmetic(ValidationFinding finding)
        => finding.Code.Equals("line_item_arithmetic", StringComparison.OrdinalIgnoreCase);

    internal static bool HasMissingRequiredValue(DocumentResult document, JobDocumentTypeDefinition schema)
        => schema.Fields.Any(field => field.Required
            && !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)
            && !document.Fields.Any(value => value.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value.Value)));

    internal static bool HasUnresolvedArithmetic(DocumentResult document) => ArithmeticIsOff(document);

    /// <summary>Whether the rows run past a total: the amounts of the rows before the last already add up to one of the document's totals while all of them do not.</summary>
    internal static bool TableRunsPastItsTotal(DocumentResult document)
    {
        if (document.LineItems.All(row => row.Verified))
        {
            return false;
        }

        var amounts = document.LineItems.Where(row => row.Amount.HasValue).ToList();
        if (amounts.Count < 2)
        {
            return false;
        }

        var totals = document.Fields
            .Where(field => string.Equals(field.FieldKind, "currency", StringComparison.OrdinalIgnoreCase) && field.Name.Contains("total", StringComparison.OrdinalIgnoreCase))
            .Select(field => decimal.TryParse(field.CanonicalValue ?? field.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? Math.Abs(value) : (decimal?)null)
            .OfType<decimal>()
            .Where(total => total > 0)
            .ToList();

        bool IsATotal(decimal sum) => totals.Any(total => Math.Abs(Math.Abs(sum) - total) <= 0.01m);

        // With no positive total, or when all the rows already sum to a total within a cent, the
        // table is not held as running past its total.
        if (totals.Count == 0 || IsATotal(amounts.Sum(row => row.Amount!.Value)))
        {
            return false;
        }

        var running = 0m;
        // The last row is left out of the running sum. For example, rows of 40, 60 and 15 against
        // a total of 100 hold, because 40 + 60 reaches the total before the 15.
        for (var index = 0; index < amounts.Count - 1; index++)
        {
            running += amounts[index].Amount!.Value;
            if (IsATotal(running))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the document prints a subtotal but the rows add up to none of its totals or subtotals.</summary>
    internal static bool TableMissesItsSubtotal(DocumentResult document)
    {
        if (document.LineItems.All(row => row.Verified))
        {
            return false;
        }

        var amounts = document.LineItems.Where(row => row.Amount.HasValue).ToList();

        static decimal? Amount(FieldResult field)
            => decimal.TryParse(field.CanonicalValue ?? field.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value != 0 ? Math.Abs(value) : null;

        if (amounts.Count == 0)
        {
            return false;
        }

        var currency = document.Fields.Where(field => string.Equals(field.FieldKind, "currency", StringComparison.OrdinalIgnoreCase)).ToList();
        var totals = currency
            .Where(field => field.Name.Contains("total", StringComparison.OrdinalIgnoreCase))
            .Select(Amount)
            .OfType<decimal>()
            .ToList();
        // Spaces and hyphens are dropped so "Sub Total" and "sub-total" count as subtotals. A
        // subtotal field whose name contains "total" is also among the totals.
        var subtotals = currency
            .Where(field => field.Name.Replace(" ", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal).Contains("subtotal", StringComparison.OrdinalIgnoreCase))
            .Select(Amount)
            .OfType<decimal>()
            .ToList();
        // Without a printed subtotal this check never holds; TableRunsPastItsTotal covers the
        // total-only case.
        if (subtotals.Count == 0)
        {
            return false;
        }

        var sum = Math.Abs(amounts.Sum(row => row.Amount!.Value));
        return !totals.Concat(subtotals).Any(total => Math.Abs(sum - total) <= 0.01m);
    }

    /// <summary>Whether a page prints a price per hundred or per thousand that no row read as its unit price.</summary>
    internal static bool TableMisreadsAPricePerHundred(DocumentResult document)
    {
        var rows = document.LineItems;
        if (rows.Count == 0 || rows.All(row => row.Verified))
        {
            return false;
        }

        var read = rows.Where(row => row.UnitPrice.HasValue).Select(row => Math.Abs(row.UnitPrice!.Value)).Order().ToArray();

        bool ReadsPrice(decimal printed)
        {
            // The search starts half a cent below the printed price and walks past smaller
            // readings, so any unit price within half a cent counts as read.
            var at = Array.BinarySearch(read, printed - 0.005m);
            if (at < 0)
            {
                at = ~at;
            }

            while (at < read.Length && read[at] - printed <= -0.005m)
            {
                at++;
            }

            return at < read.Length && Math.Abs(read[at] - printed) < 0.005m;
        }

        foreach (var page in document.Pages)
        {
            // A page with no text is treated as printing no per-hundred prices.
            foreach (Match match in PricePerQuantity.Matches(page.Text ?? ""))
            {
                if (decimal.TryParse(match.Groups["price"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var printed) && !ReadsPrice(printed))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Whether a row's quantity or unit price differs from what its printed line shows, for a table whose rows are not all confirmed.</summary>
    internal static bool TableRewritesACellItsLinePrints(DocumentResult document)
        => document.LineItems.Count > 0
            && !document.LineItems.All(row => row.Verified)
            && LineCheckFor(document.LineItems, document.Pages, CancellationToken.None);

    /// <summary>The outcome of settling a document's review flag.</summary>
    /// <param name="Document">The document with its review state settled.</param>
    /// <param name="Flagged">Whether the document had reasons to wait, before any exceptions route or release without a person.</param>
    /// <param name="Reasons">Why it waits. Empty when <see cref="Flagged" /> is false.</param>
    public sealed record Assessment(DocumentResult Document, bool Flagged, IReadOnlyList<string> Reasons);

    private sealed record LineCheck(IReadOnlyList<PageResult> Pages, int Fingerprint, bool MatchRowsToLines, bool Answer);

    private sealed record PrintedWord(TableWord Word, decimal? Money, decimal? Number, decimal? Deduction);

    private sealed class PrintedLine
    {
        internal PrintedLine(TableBand band, int pageIndex, int index)
        {
            Band = band;
            PageIndex = pageIndex;
            Index = index;
            Words = band.Words
                .Select(word => new PrintedWord(word, TableNumbers.Read(word.Text, "money", false), TableNumbers.Read(word.Text, "number", false), TableNumbers.PrintedDeduction(word.Text)))
                .ToArray();
            Amounts = Words
                .Where(word => word.Money is not null)
                .Select(word => Math.Abs(word.Money!.Value))
                .ToHashSet();
        }

        internal TableBand Band { get; }

        internal int PageIndex { get; }

        internal int Index { get; }

        internal IReadOnlyList<PrintedWord> Words { get; }

        internal IReadOnlySet<decimal> Amounts { get; }

        internal int LastAmountAt(decimal amount)
        {
            for (var at = Words.Count - 1; at >= 0; at--)
            {
                // The last matching amount on the line is used, so an amount that also appears as
                // a quantity or price further left is not taken for it.
                if (Words[at].Money is { } money && Math.Abs(money) == amount)
                {
                    return at;
                }
            }

            return -1;
        }
    }

    /// <summary>The strings a document puts in its wait reasons.</summary>
    public static class WaitReason
    {
        /// <summary>A page the reader could not read.</summary>
        public const string NotRead = "not-read";

        /// <summary>The document has no type yet.</summary>
        public const string NoType = "no-type";

        /// <summary>The first page is unconfirmed as a document start.</summary>
        public const string Start = "start";

        /// <summary>A required schema field with no value.</summary>
        public const string MissingRequired = "missing-required";

        /// <summary>The document's type is not confirmed.</summary>
        public const string NewType = "type-unconfirmed";

        /// <summary>The type confidence is below its threshold.</summary>
        public const string TypeConfidence = "type-confidence";

        /// <summary>A field confidence is below its bar.</summary>
        public const string FieldConfidence = "field-confidence";

        /// <summary>A field held by set-aside, format or grounding review.</summary>
        public const string FieldProblem = "field-problem";

        /// <summary>A line-item arithmetic finding.</summary>
        public const string Arithmetic = "arithmetic";

        /// <summary>A line-item table whose rows do not agree with the document's totals.</summary>
        public const string TableTotal = "table-total";

        /// <summary>A line-item table whose rows differ from the page they were read from.</summary>
        public const string LineDiffersFromPage = "line-page";

        /// <summary>The AI reviewer's check, still to run or unanswered.</summary>
        public const string AskAi = "ask-ai";

        /// <summary>The generic problems stamp.</summary>
        public const string Problem = "problem";

        /// <summary>A proposed correction or lesson.</summary>
        public const string Teaching = "teaching";

        /// <summary>The document was reopened for review.</summary>
        public const string Reopened = "reopened";

        /// <summary>Pulled back for another look.</summary>
        public const string AnotherLook = "another-look";

        /// <summary>A readable document on which no field holds a value.</summary>
        public const string NoValues = "no-values";

        /// <summary>A value the job files by is still unsettled.</summary>
        public const string FilingValueMissing = "filing-value-missing";

        /// <summary>A change has been made since the document was last confirmed.</summary>
        public const string ChangeUnconfirmed = "change-unconfirmed";
    }
}
