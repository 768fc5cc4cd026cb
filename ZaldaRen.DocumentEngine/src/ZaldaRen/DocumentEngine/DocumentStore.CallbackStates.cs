/*
 * Small state holders nested in the document store, each capturing values that its methods use as
 * lambdas, predicates or steps of a larger operation. They cover tracing suggestion-refresh
 * phases, saving a wave into a new or existing batch, restoring rule-corrected line item values,
 * loading table evidence, caching file checks, shifting page numbers by an offset, and guarding a
 * barcode learning run against cancellation or changed reading context. The rest are filters over
 * training marks, truth rows, answers and removed document types. Callers must assign the fields
 * before calling, since most methods dereference them with null-forgiving operators. Several
 * classes also cache the delegates they create in fields on first use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
private sealed class SuggestionRefreshTrace {
public bool trace;
public Stopwatch? clock;
public string? traceId;
public long previous;
/// <summary>
/// Logs the time since the previous phase and the total elapsed time, then moves previous forward;
/// with previous 120 and the clock at 200 it logs duration_ms=80 elapsed_ms=200 and stores 200.
/// When trace is false it returns before reading clock, so clock may then be null.
/// </summary>
internal void Phase(string phase) { if (!trace) { return; } long milliseconds=clock!.ElapsedMilliseconds; EngineLog.Write($"Suggestion refresh trace={EngineLogTerm.Word(traceId!)} phase={EngineLogTerm.Word(phase)} duration_ms={milliseconds-previous} elapsed_ms={milliseconds}"); previous=milliseconds; }
}


private sealed class WaveSave {
public DocumentStore store;
public string? jobId;
public int? sessionBatchDocuments;
public string? acquisitionId;
public int wholeDocumentThreshold;
public HeldWaveCommit? held;
internal Guard EnterSaveOrAppendWave() { return store.Enter("SaveOrAppendWave"); }
/// <summary>
/// Takes the most recently completed batch of the job, skipping ids that start with "training-". A
/// new batch is saved when none exists, or when sessionBatchDocuments is set and the latest batch
/// already holds at least that many documents; otherwise the wave is appended. With a limit of 50,
/// a latest batch of 50 documents starts a new batch and one of 49 is appended to. With no limit,
/// any existing batch is appended to.
/// </summary>
internal ProcessResult SaveOrAppendWave(ProcessResult wave) { using SqliteCommand current=store._connection.CreateCommand(); current.CommandText="SELECT batch_id FROM batches WHERE job_id = $jobId AND batch_id NOT LIKE $training ORDER BY completed_at DESC LIMIT 1;"; current.Parameters.AddWithValue("$jobId",jobId); current.Parameters.AddWithValue("$training","training-%"); string? latest=current.ExecuteScalar() as string; if (latest is null||(sessionBatchDocuments is int session&&store.BatchDocumentCount(jobId!,latest)>=session)) return store.SaveBatch(jobId!,wave,acquisitionId,null,null,null,answerWholeBatch:true); return store.AppendToBatchLatestCore(jobId!,latest,wave,acquisitionId,wholeDocumentThreshold,answerWholeBatch:true); }
/// <summary>
/// held must be assigned; its Committed result goes through the same new-or-append choice.
/// </summary>
internal ProcessResult SaveHeldWave() { return SaveOrAppendWave(held!.Committed); }
}


private sealed class RuleRowRestores {
public Dictionary<string, DocumentStore.RuleRowRestore>? byRow;
/// <summary>
/// Restores are keyed "documentId:rowNumber", so row 3 of document "d1" looks up "d1:3". A matched
/// row gets Quantity, UnitPrice, Amount and ArithmeticValidated from the restore, and unmatched
/// rows pass through unchanged.
/// </summary>
internal DocumentResult RestoreRows(DocumentResult document) { return document with { LineItems=document.LineItems.Select(row=> byRow!.TryGetValue($"{document.Id}:{row.RowNumber}", out DocumentStore.RuleRowRestore? restore) ? (row with { Quantity=restore.Quantity, UnitPrice=restore.UnitPrice, Amount=restore.Amount, ArithmeticValidated=restore.ArithmeticValidated }) : row).ToList() }; }
}


private sealed class RuleRowRestoreDocument {
public DocumentResult? document;
public DocumentStore.RuleRowRestores? outer;
/// <summary>
/// Per-row form of RestoreRows, using the outer dictionary and this document's Id to build the same
/// key.
/// </summary>
internal LineItemRow RestoreRow(LineItemRow row) { return !outer!.byRow!.TryGetValue($"{document!.Id}:{row.RowNumber}", out DocumentStore.RuleRowRestore? restore) ? row : (row with { Quantity=restore.Quantity, UnitPrice=restore.UnitPrice, Amount=restore.Amount, ArithmeticValidated=restore.ArithmeticValidated }); }
}


private sealed class TableEvidenceLoad {
public DocumentStore.DocumentParts<DocumentStore.TableTruthPart>? truthParts;
public DocumentStore.DocumentParts<DocumentStore.TableEvidencePart>? evidence;
public JobDefinition? job;
public DocumentStore? store;
public string? jobId;
public IReadOnlyList<(string Id, JobDocumentTypeDefinition? Type)>? types;
public Func<JobDefinition, IReadOnlyList<string>> typeIds;
/// <summary>
/// Returns true with both results null when the job is missing or no listed type is eligible. It
/// returns false when truth parts or evidence could not be read, and true once both are loaded.
/// </summary>
internal bool Load(SqliteTransaction transaction, DocumentStore.ColdLoad cold)
{
    SqliteConnection connection = transaction.Connection!;
    // Clearing the results first means a repeated call never returns parts from an earlier call.
    truthParts = null; evidence = null;
    job = store!.ReadJob(transaction, jobId!);
    if (job is null) return true;
    JobDefinition activeJob = job;
    // Each id from typeIds is paired with its definition only when TableEvidenceEligible accepts
    // it, otherwise with null. Both lookups throw if more than one definition has that id.
    types = typeIds(activeJob).Select(id => (id, Type: TableEvidenceEligible(activeJob, activeJob.DocumentTypes.SingleOrDefault(x => x.Id == id)) ? activeJob.DocumentTypes.Single(x => x.Id == id) : null)).ToList();
    if (!types.Any(item => item.Type is not null)) return true;
    truthParts = store.ReadSideTableTruthParts(connection, transaction, jobId!, cold);
    if (truthParts is null) return false;
    // LoadEvidenceParts is passed as the loader that DeriveKept calls with a collection of
    // document ids, under the key "read:table-evidence" and the listed table names.
    evidence = store.DeriveKept<DocumentStore.TableEvidencePart>(connection, transaction, jobId!,
        "read:table-evidence", "", LoadEvidenceParts,
        cold, new[] { "batch_documents", "document_type_observations", "field_value_observations",
            "learning_retired_observations", "correction_events", "table_prediction_observations" },
        false);
    return evidence is not null;
}
internal Dictionary<string, DocumentStore.TableEvidencePart> LoadEvidenceParts(SqliteConnection connection, SqliteTransaction loadTransaction, IReadOnlyCollection<string> documents)
{
    // The connection argument is not used; the read goes through the transaction.
    return store!.LoadTableEvidenceParts(loadTransaction, jobId!, documents);
}
}


private sealed class TableEvidenceTypes {
public JobDefinition? read;
/// <summary>
/// Same eligibility pairing as in TableEvidenceLoad.Load, for a single id.
/// </summary>
internal (string Id, JobDocumentTypeDefinition? Type) EligibleType(string id) { return (id, TableEvidenceEligible(read!, read!.DocumentTypes.SingleOrDefault(x=>x.Id==id)) ? read!.DocumentTypes.Single(x=>x.Id==id) : null); }
}


private sealed class FileExistsCache {
public Dictionary<string, bool>? exists;
public DocumentStore? store;
public Func<string, bool>? isMissing;
/// <summary>
/// The first query for a path calls File.Exists and stores the answer. Later queries return the
/// stored value even if the file has since appeared or gone.
/// </summary>
internal bool Exists(string path) { return exists!.TryGetValue(path,out bool known) ? known : exists[path]=File.Exists(path); }
internal bool IsMissing(string path) { return !Exists(path); }
}


private sealed class TableTruthText {
public IReadOnlyList<LineItemRow>? table;
public DocumentStore.FileExistsCache? outer;
/// <summary>
/// The argument is ignored; null descriptions become empty strings before the rows are turned into
/// truth JSON.
/// </summary>
internal string TruthJson(string a) { return outer!.store!.TableTruthJson(table!.Select(row=>row with { Description=row.Description??"" })); }
}


private sealed class PageOffsetRenumbering {
public int pageOffset;
public Func<PageResult, PageResult>? renumberPage;
public Func<FieldResult, FieldResult>? renumberField;
public Func<LineItemRow, LineItemRow>? renumberRow;
public Func<int, int?>? shiftNumber;
public Func<ValidationFinding, ValidationFinding>? renumberFinding;
/// <summary>
/// Pages are renumbered first because WithNotReadSentencesFor receives them. Fields and findings
/// come from its result, while line items come from the input document. Each renumbering delegate
/// is created once and kept in its field.
/// </summary>
internal DocumentResult Renumber(DocumentResult document)
{
    var pages = document.Pages.Select(renumberPage ?? (renumberPage = new Func<PageResult, PageResult>(RenumberPage))).ToList();
    var fieldDocument = DocumentPipeline.WithNotReadSentencesFor(document, pages);
    return fieldDocument with
    {
        Pages = pages,
        Fields = fieldDocument.Fields.Select(renumberField ?? (renumberField = new Func<FieldResult, FieldResult>(RenumberField))).ToList(),
        LineItems = document.LineItems.Select(renumberRow ?? (renumberRow = new Func<LineItemRow, LineItemRow>(RenumberRow))).ToList(),
        ValidationFindings = [.. fieldDocument.ValidationFindings.Select(renumberFinding ?? (renumberFinding = new Func<ValidationFinding, ValidationFinding>(RenumberFinding)))]
    };
}
/// <summary>
/// The input's page 1 is forced to start a new document with confidence 1.0, and "New acquisition"
/// is put in front of its reasons. With offset 4, page 1 becomes 5 and is marked; page 2 becomes 6
/// with its flags kept.
/// </summary>
internal PageResult RenumberPage(PageResult page) { return page with { Number=page.Number+pageOffset, StartsNewDocument=page.Number==1||page.StartsNewDocument, BoundaryConfidence=page.Number==1?1.0:page.BoundaryConfidence, BoundaryReasons=page.Number==1 ? new[]{"New acquisition"}.Concat(page.BoundaryReasons??Array.Empty<string>()).ToArray() : page.BoundaryReasons }; }
internal FieldResult RenumberField(FieldResult field) {
    var use=field.LearnedScalarRouteUse;
    // The learned route's page is shifted only when it is above 0, so a 0 page stays 0; the
    // evidence page is always shifted.
    return field with {EvidencePageNumber=field.EvidencePageNumber+pageOffset, LearnedScalarRouteUse=use is not null&&use.PageNumber>0?use with{PageNumber=use.PageNumber+pageOffset}:field.LearnedScalarRouteUse};
}
/// <summary>
/// Cell evidence, when present, moves with its row so both keep the same page.
/// </summary>
internal LineItemRow RenumberRow(LineItemRow row) { return row with { PageNumber=row.PageNumber+pageOffset, CellEvidence=row.CellEvidence is null?null:row.CellEvidence with { PageNumber=row.CellEvidence.PageNumber+pageOffset } }; }
/// <summary>
/// Findings shift their pages through ShiftNumber, which always returns number plus offset.
/// </summary>
internal ValidationFinding RenumberFinding(ValidationFinding finding) { return finding.WithPagesRenumbered(shiftNumber ?? (shiftNumber = new Func<int, int?>(ShiftNumber))); }
internal int? ShiftNumber(int number) { return number+pageOffset; }
/// <summary>
/// Warning text is renumbered by NotReadWarningRenumbered with the same offset.
/// </summary>
internal string RenumberWarning(string warning) { return DocumentStore.NotReadWarningRenumbered(warning,pageOffset); }
/// <summary>
/// Unlike RenumberPage, this variant leaves StartsNewDocument and BoundaryConfidence unchanged and uses
/// checked addition, so an offset that overflows int throws OverflowException instead of wrapping
/// to a negative page number.
/// </summary>
internal PageResult RenumberPageChecked(PageResult page) { return page with { Number=checked(page.Number+pageOffset), BoundaryReasons=page.Number==1 ? new[]{"New acquisition"}.Concat(page.BoundaryReasons??Array.Empty<string>()).ToArray() : page.BoundaryReasons }; }
}


private sealed class BarcodeLearningRun {
public CancellationToken token;
public Func<bool>? busy;
public string? readerStamp;
public Func<string>? readerIdentity;
public string? productionContext;
public DocumentStore? store;
public string? jobId;
public DedicatedFieldPlan requested;
public Dictionary<string, DocumentResult>? originals;
public Dictionary<string, string>? fingerprints;
public Action<string>? report;
public Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<BarcodeBlindReading>>? read;
public DocumentTypeSchema schema;
public Dictionary<string, IReadOnlyDictionary<string, string>>? truth;
public ProductionTableTrial? tableTrial;
public string? sessionId;
public JobFieldDefinition? target;
public string? evidenceKey;
public Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>>? readProduction;
public MeasuredReadingEvidence? measured;
public JobDocumentTypeDefinition? type;
public string? openingJob;
public BarcodeExperimentResult? result;
public Func<string, BarcodeFinalSource>? finalSourceOf;
/// <summary>
/// Cancellation is checked before busy; when busy reports true, the run stops with
/// DedicatedLearningYieldException.
/// </summary>
internal void ThrowIfStopped() { token.ThrowIfCancellationRequested(); if (busy!()) { throw new DedicatedLearningYieldException(); } }
/// <summary>
/// Also fails when the reader identity no longer equals the stamp taken earlier. A null
/// readerIdentity yields null, which fails unless the stamp is also null. The production context is
/// compared only when one was captured.
/// </summary>
internal void ThrowIfReadingChanged() { ThrowIfStopped(); if (readerStamp!=readerIdentity?.Invoke()) { throw new InvalidOperationException("The reading configuration changed during barcode learning."); } if (productionContext is not null&&store!.ProductionLearningContextKey(jobId!,null)!=productionContext) { throw new InvalidOperationException("The production reading context changed during barcode learning."); } }
/// <summary>
/// A plan counts as the requested one only when both its evidence key and its schema key match.
/// </summary>
internal bool IsRequestedPlan(DedicatedFieldPlan plan) { return plan.EvidenceKey==requested.EvidenceKey&&plan.SchemaKey==requested.SchemaKey; }
/// <summary>
/// Name comparison is exact and case-sensitive; IsRequestedTarget applies the same test.
/// </summary>
internal bool IsRequestedField(JobFieldDefinition field) { return field.Name==requested.Field; }
internal bool IsRequestedTarget(JobFieldDefinition field) { return field.Name==requested.Field; }
/// <summary>
/// Barcodes from every page of the document's original reading whose value has the same instruction
/// content as the verified value for the requested kind.
/// </summary>
internal IEnumerable<BarcodeResult> VerifiedBarcodes(FieldValueExample example) { return originals![example.DocumentId].Pages.SelectMany(page=>page.Barcodes).Where(barcode=>FieldRules.SameInstructionContent(barcode.Value,example.VerifiedValue,requested.Kind)); }
internal string FingerprintOf(FieldValueExample row) { return fingerprints![row.DocumentId]; }
/// <summary>
/// Reads the original pages blind and pairs the result with the truth for that id; a missing id in
/// originals or truth throws KeyNotFoundException.
/// </summary>
internal async Task<BarcodeReplayDocument> ReadBlindAsync(string id, CancellationToken cancellation)
{
    ThrowIfStopped(); report!("Checking a reading improvement for "+requested.Field);
    var blind=await read!(originals![id].Pages,schema,cancellation);
    return new BarcodeReplayDocument(id,blind.Pages,blind.Answer,truth![id],blind.SourceFingerprint);
}
/// <summary>
/// The reservation runs synchronously while the store guard is held, after rechecking the reading
/// context and that the table trial is still current. The result is wrapped in a completed task,
/// and the guard is released when the method returns.
/// </summary>
internal Task<bool> ReserveValidationAsync(BarcodeReadingCandidate winner, IReadOnlyList<string> ids, CancellationToken cancellation)
{
    using Guard guard=store!.Enter("RunBarcodeLearningExperimentAsync");
    ThrowIfReadingChanged(); store.RequireProductionTableTrialCurrent(jobId!,tableTrial);
    return Task.FromResult(store.ReserveBarcodeValidation(sessionId!,jobId!,target!.Id,evidenceKey!,winner,ids.Select(finalSourceOf ?? (finalSourceOf = new Func<string, BarcodeFinalSource>(FinalSourceOf))).ToArray(),cancellation,tableTrial?.FinalPages(ids)));
}
internal BarcodeFinalSource FinalSourceOf(string id) { return new BarcodeFinalSource(id,fingerprints![id]); }
/// <summary>
/// The context is checked before and after the await because configuration can change during the
/// read. A reading whose ContextKey differs from the captured productionContext is rejected.
/// </summary>
internal async Task<ProductionLearningReading> ReadProductionAsync(string id, DocumentTypeSchema settings, CancellationToken cancellation)
{
    ThrowIfReadingChanged(); report!("Comparing complete reading for "+requested.Field);
    var reading=await readProduction!(originals![id].Pages,settings,cancellation);
    ThrowIfReadingChanged(); if (reading.ContextKey!=productionContext) { throw new InvalidDataException("The reader returned another job context."); }
    return reading;
}
}


private sealed class BarcodeRulePublish {
public bool measuredChanged;
public DocumentStore.BarcodeLearningRun? outer;
/// <summary>
/// When the measured evidence no longer matches inside the transaction, nothing is published,
/// measuredChanged is set and false is returned.
/// </summary>
internal bool Publish(SqliteTransaction transaction)
{
    if (!outer!.store!.MeasuredEvidenceUnchanged(transaction,outer.jobId!,outer.measured!)) { measuredChanged=true; return false; }
    outer.store.PublishBarcodeRule(transaction,outer.jobId!,outer.type!.Id,outer.target!.Id,outer.openingJob!,outer.evidenceKey!,outer.result!,outer.productionContext,outer.tableTrial);
    return true;
}
}


private sealed class TrainingDocumentMarks {
public DocumentStore? store;
public Dictionary<string, string>? states;
public string? from;
public Dictionary<string, long>? positions;
internal Guard EnterMarkTrainingDocuments() { return store!.Enter("MarkTrainingDocuments"); }
/// <summary>
/// An id with no recorded state compares a null state with from.
/// </summary>
internal bool HasFromState(string id) { return states!.GetValueOrDefault(id)==from; }
internal bool IsFromState(KeyValuePair<string, string> row) { return row.Value==from; }
/// <summary>
/// Throws KeyNotFoundException for an id with no recorded position.
/// </summary>
internal long PositionOf(string id) { return positions![id]; }
/// <summary>
/// Documents not in "active" state, including ones with no recorded state, fall in this group; IsActive
/// picks the others.
/// </summary>
internal bool IsNotActive(KeyValuePair<string, long> row) { return states!.GetValueOrDefault(row.Key)!="active"; }
internal bool IsActive(KeyValuePair<string, long> row) { return states!.GetValueOrDefault(row.Key)=="active"; }
}


private sealed class ReturnedDocuments {
public HashSet<string>? back;
public Func<DocumentResult, bool> isNotReturned;
/// <summary>
/// IsNotReturned and IsReturned are exact complements over the same id set.
/// </summary>
internal bool IsNotReturned(DocumentResult item) { return !back!.Contains(item.Id); }
internal bool IsReturned(DocumentResult item) { return back!.Contains(item.Id); }
}


private sealed class LaterThanFirstPage {
public int first;
/// <summary>
/// The comparison is strict, so a document starting on page first itself is excluded.
/// </summary>
internal bool StartsAfterFirst(DocumentResult other) { return FirstPageNumber(other)>first; }
}


private sealed class TruthRowCheck {
public string? key;
public string? typeName;
public List<JobFieldDefinition>? scalar;
public IReadOnlyList<string>? empty;
public IReadOnlyDictionary<string, string>? fields;
public TruthRowDocument? document;
/// <summary>
/// Types with status "removed" never match, and the name comparison ignores case but not
/// surrounding spaces.
/// </summary>
internal bool IsActiveTypeNamed(JobDocumentTypeDefinition item) { return item.Status!="removed" && item.Name.Equals(typeName,StringComparison.OrdinalIgnoreCase); }
/// <summary>
/// Only the queried name is trimmed; the definition names are compared as stored.
/// </summary>
internal bool IsNotScalarField(string name) { return !scalar!.Any(field=>field.Name.Equals(name.Trim(),StringComparison.OrdinalIgnoreCase)); }
internal bool IsListedEmpty(string name) { return empty!.Any(blank=>blank.Trim().Equals(name.Trim(),StringComparison.OrdinalIgnoreCase)); }
/// <summary>
/// Answered names and the queried name are both trimmed and compared without case.
/// </summary>
internal bool IsNotAnswered(string name) { return !fields!.Keys.Any(field=>field.Trim().Equals(name.Trim(),StringComparison.OrdinalIgnoreCase)); }
/// <summary>
/// Valid pages run from 1 to PageCount; with 3 pages, 0 and 4 are out of range.
/// </summary>
internal bool IsPageOutOfRange(KeyValuePair<string, int> pair) { return pair.Value<1 || pair.Value>document!.PageCount; }
}


private sealed class DefinitionNameMatch {
public JobFieldDefinition? definition;
internal bool IsDefinitionField(FieldResult field) { return field.Name.Equals(definition!.Name,StringComparison.OrdinalIgnoreCase); }
internal bool IsDefinitionName(string name) { return name.Equals(definition!.Name,StringComparison.OrdinalIgnoreCase); }
}


private sealed class TrainingSetAnswers {
public DocumentResult? stored;
public JobDocumentTypeDefinition? type;
public List<JobTrainingSetAnswer>? answers;
internal string? CurrentValue(string name) { return stored!.Fields.FirstOrDefault(field=>field.Name.Equals(name,StringComparison.OrdinalIgnoreCase))?.Value; }
/// <summary>
/// Throws when the type has no field with the trimmed name. The source is "field-value-verified"
/// when the trimmed current value equals the trimmed answer, so " 12 " against "12" counts as
/// verified. A missing current value counts as empty, so a blank answer then is verified too.
/// </summary>
internal JobTrainingSetAnswer Answer(string name, string value)
{
    var description=type!.Fields.First(field=>field.Name.Equals(name.Trim(),StringComparison.OrdinalIgnoreCase));
    var current=CurrentValue(description.Name);
    var source=(current??"").Trim()==value.Trim() ? "field-value-verified" : "field-value-correction";
    var interpretation=FieldValueInterpreter.Interpret(description.Kind,value);
    return new(description.Name,value,interpretation.CanonicalValue,interpretation.Status,"person",source,null,current,null,null);
}
/// <summary>
/// A null value is answered as an empty string.
/// </summary>
internal JobTrainingSetAnswer AnswerPair(KeyValuePair<string, string> pair) { return Answer(pair.Key,pair.Value??""); }
internal JobTrainingSetAnswer BlankAnswer(string name) { return Answer(name,""); }
internal bool IsAnswered(JobFieldDefinition field) { return answers!.Any(answer=>answer.Field.Equals(field.Name,StringComparison.OrdinalIgnoreCase)); }
}


private sealed class TypeRemoval {
public DocumentStore? store;
public Stopwatch? clock;
public DocumentTypeRemovalRequest request;
/// <summary>
/// Reports the phase name and elapsed milliseconds only when TypeRemovalPhaseForTests is set.
/// </summary>
internal void Phase(string name) { store!.TypeRemovalPhaseForTests?.Invoke(name,clock!.ElapsedMilliseconds); }
internal bool IsRemovedType(JobDocumentTypeDefinition value) { return value.Id == request.TypeId; }
}


private sealed class RemovedTypeFilter {
public JobDocumentTypeDefinition? type;
/// <summary>
/// Entries sharing the removed type's id, or a name that SameTypeName matches, are dropped.
/// </summary>
internal bool KeepsEntry(RemovedDocumentType entry) { return entry.Id != type!.Id && !SameTypeName(entry.Name,type.Name); }
internal bool IsOtherType(JobDocumentTypeDefinition value) { return value.Id != type!.Id; }
}


private sealed partial class ActivityWork {
public DocumentStore? store;
public string? jobId;
public Func<Task>? work;
public string? what;
public IDisposable? updateActivity;
}
}
