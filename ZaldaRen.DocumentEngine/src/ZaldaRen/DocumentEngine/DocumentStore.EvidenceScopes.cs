/*
 * Holds the state and small helpers behind the lambdas used by DocumentStore's review,
 * layout-evidence, learning, boundary-replay and offline-tally code. Each scope class gets its
 * fields set by the caller and then hands out predicates, projections or readers. Some of them
 * read several things inside one caller-supplied SQLite transaction, so job, names and stamps come
 * from the same snapshot. Others carry cached delegate fields so that one delegate instance can be
 * reused across calls. Several helpers only work once another has filtered the input or a field
 * has been filled, as noted at each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace ZaldaRen.DocumentEngine;
internal sealed partial class DocumentStore : IDisposable
{
/// <summary>
/// State for review-impact checks: candidate thresholds, the profile whose Boundary counts are
/// summed, and the total those sums are measured against.
/// </summary>
private sealed class ReviewImpactScope {
 public double[] candidates;
 public bool touched;
 public ReviewImpactProfile profile;
 public int boundaryTotal;
 public System.Func<JobFieldDefinition, JobFieldDefinition> keepFieldSelector;
 public ReviewImpactScope() { }
 internal JobDocumentTypeDefinition CopyType(JobDocumentTypeDefinition type) {
  
			// Builds a fresh Fields collection with the same elements, so the copy does not share
			// the original's list instance. The KeepField delegate is created on first use and
			// kept in keepFieldSelector for later copies.
			return type with { Fields = [.. type.Fields.Select(keepFieldSelector ?? (keepFieldSelector = KeepField))] };
  
 }
 internal JobFieldDefinition KeepField(JobFieldDefinition field) {
  
				return field;
  
 }
 /// <summary>
 /// Sums the first round(candidate × 100) boundary counts and accepts the candidate when that sum
 /// is at most 1.5% of boundaryTotal. For candidate 0.42 and boundaryTotal 2000, the first 42
 /// entries must add up to 30 or less. A count larger than the list just sums every entry.
 /// </summary>
 internal bool FitsBoundaryBudget(double candidate) {
  return profile.Boundary.Take((int)Math.Round(candidate * 100)).Sum() <= boundaryTotal * .015;
 }
}
private sealed class HistogramScope {
 public System.Collections.Generic.IReadOnlyList<int> histogram;
 public int total;
 public HistogramScope() { }
 /// <summary>
 /// Uses the same 1.5% rule as FitsBoundaryBudget, but applies it to an arbitrary histogram and
 /// total. For candidate 0.1 and total 400, the first 10 buckets may hold at most 6.
 /// </summary>
 internal bool FitsHistogramBudget(double candidate) {
	  return histogram.Take((int)Math.Round(candidate * 100)).Sum() <= total * .015;
 }
}
private sealed class LayoutEvidenceScope {
 public DocumentStore store;
 public DocumentParts<LayoutEvidencePart> parts;
 public System.Collections.Generic.Dictionary<string, int> pageNumberOf;
 public System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> retiredFields;
 public System.Collections.Generic.HashSet<(string, string)> removedFields;
 public System.Func<string, (string, LayoutEvidencePart)> pairWithPart;
 public System.Func<(string, LayoutEvidencePart), bool> isReadMember;
 public System.Func<(string, LayoutEvidencePart), int> pageNumberSelector;
 public LayoutEvidenceScope() { }
 internal System.IDisposable EnterStoreRead() {
  return store.EnterRead();
 }
 /// <summary>
 /// GetValueOrDefault gives a null part for a document that has no evidence part, so the pair must
 /// pass IsReadMember before its part is used.
 /// </summary>
 internal (string, LayoutEvidencePart) PairWithPart(string documentId) {
  return (documentId, parts.Parts.GetValueOrDefault(documentId));
 }
 /// <summary>
 /// Keeps only parts that exist and are marked Read, and whose document has a page number. Because
 /// of this filter, PageNumberOfMember's indexer cannot miss when it runs after it.
 /// </summary>
 internal bool IsReadMember((string documentId, LayoutEvidencePart part) member) {
  return member.part is { Read: true } && pageNumberOf.ContainsKey(member.documentId);
 }
 internal int PageNumberOfMember((string documentId, LayoutEvidencePart part) member) {
  return pageNumberOf[member.documentId];
 }
}
private sealed class LayoutFieldScope {
 public System.Collections.Generic.Dictionary<string, int> firstPageNumbers;
 public LayoutEvidenceScope evidence;
 public LayoutFieldScope() { }
 /// <summary>
 /// Where is lazy, so the retired and removed sets are read when the result is enumerated, not when
 /// this is called. firstPageNumbers must contain every member's document id, or the indexer
 /// throws.
 /// </summary>
 internal System.Collections.Generic.IEnumerable<LayoutEvidenceField> TeachingFields((string documentId, LayoutEvidencePart part) member) {
  return member.part.Fields.Where(field =>
	        TeachesLayoutField(member.documentId, member.part.DocumentTypeId, firstPageNumbers[member.documentId], field.Verified, field.Name, field.FieldId, field.FieldKind,
		        field.HasValue, field.EvidencePageNumber, evidence.retiredFields, evidence.removedFields));
 }
}
/// <summary>
/// Interning state: names maps each text to its first-seen instance, and stored is keyed by file
/// length.
/// </summary>
private sealed class EvidenceNameScope {
 public System.Collections.Generic.Dictionary<string, string> names;
 public System.Collections.Generic.Dictionary<long, string> stored;
 public System.Func<(string sha256, long length, bool saved), bool> isStoredRow;
 public EvidenceNameScope() { }
 /// <summary>
 /// Returns the first instance seen for equal text, so repeated field names and kinds share one
 /// string object. Null passes through without being added.
 /// </summary>
 internal string Intern(string text) {
	 return text == null ? null : names.TryGetValue(text, out var existing) ? existing : names[text] = text;
 }
 /// <summary>
 /// A row counts as stored only when it was saved and its length is a key in stored. The hash is
 /// not compared.
 /// </summary>
 internal bool IsStoredRow((string sha256, long length, bool saved) row) {
  return row.saved && stored.ContainsKey(row.length);
 }
 internal LayoutEvidenceField ToEvidenceField(FieldResult field) {
  // HasValue is true only when the value has a non-whitespace character, so "  " counts as empty
  // evidence.
  return new(Intern(field.Name), Intern(field.FieldId), Intern(field.FieldKind), !string.IsNullOrWhiteSpace(field.Value), field.Verified, field.EvidencePageNumber);
 }
}
private sealed class ListAgreementScope {
 public DocumentStore store;
 public string jobId;
 public ListAgreementScope() { }
 /// <summary>
 /// Tuple elements are evaluated left to right, so the job, the agreement rows and the list stamp
 /// all come from the same transaction.
 /// </summary>
 internal (JobDefinition, Dictionary<(string, string), ListAgreementRow>, string) ReadAgreementState(SqliteConnection connection, SqliteTransaction transaction) {
  return (store.ReadJob(transaction, jobId), ListAgreementRows(connection, transaction, jobId), OwnNameListStamp(connection, transaction, jobId));
 }
}
private sealed class LearningSliceScope {
 public System.Collections.Generic.IReadOnlyDictionary<string, LearningSlice> slices;
 public System.Func<SearchExample, bool> hasSlice;
 public LearningSliceScope() { }
 /// <summary>
 /// Slices are keyed by the example's Original text, and ToAnswer relies on this key existing.
 /// </summary>
 internal bool HasSlice(SearchExample example) {
  return slices.ContainsKey(example.Original);
 }
}
private sealed class FieldExampleScope {
 public string type;
 public string field;
 public LearningSliceScope sliceScope;
 public FieldExampleScope() { }
 /// <summary>
 /// Matches on type and field with ordinal equality and ignores the kind element.
 /// </summary>
 internal bool IsSameField((string type, string field, string kind) item) {
  return item.type == type && item.field == field;
 }
}
private sealed class OwnNameAnswerScope {
 public AdoptedFieldRules inForce;
 public string kind;
 public System.Func<string, string> deliver;
 public FieldExampleScope fieldScope;
 public OwnNameAnswerScope() { }
 internal OwnNameAnswer ToAnswer(SearchExample example) {
  // Indexes slices directly, so only examples that passed HasSlice may reach this. The answer is
  // trimmed. Fixed examples get a null delivered value; otherwise it is the first item from
  // RuleSearch.Delivers under the rules in force.
  return new(example.Original, fieldScope.sliceScope.slices[example.Original], example.Answer.Trim(),
				        example.Fixed ? null : RuleSearch.Delivers(inForce, example, kind, deliver).Item1,
				        CasePages.Of(example.Page).Lines);
 }
 internal bool Matches(string value, string truth) {
  // An empty truth matches only a value that is null or whitespace. Any other truth needs a
  // non-null value that AnswerComparison.SameValue accepts for this kind.
  return truth.Length == 0
			        ? (value ?? "").Trim().Length == 0
			        : value != null && AnswerComparison.SameValue(value, truth, kind, true);
 }
}
private sealed class ListOnPageScope {
 public string jobId;
 public DocumentStore store;
 public ListOnPageScope() { }
 internal Dictionary<(string, string), ListOnPageRow> LoadListOnPageRows(SqliteConnection connection, SqliteTransaction transaction) {
  return ListOnPageRows(connection, transaction, jobId);
 }
 /// <summary>
 /// Reads the job, the confirmed names and the list stamp in one transaction, so all three describe
 /// the same moment.
 /// </summary>
 internal (JobDefinition, Dictionary<(string, string), List<string>>, string) LoadConfirmedState(SqliteConnection connection, SqliteTransaction transaction) {
  return (store.ReadJob(transaction, jobId), ReadConfirmedNames(connection, transaction, jobId), OwnNameListStamp(connection, transaction, jobId));
 }
}
private sealed class DocumentSnapshotScope {
 public DocumentStore store;
 public string jobId;
 public string batchId;
 public string documentId;
 public DocumentSnapshotScope() { }
 internal (JobDefinition, DocumentResult, string, DocumentCapture)? Read() {
  return store.ReadSnapshot(ReadDocument);
 }
 /// <summary>
 /// Uses the caller's snapshot transaction when one is given; otherwise it opens and disposes its
 /// own. Every read below goes through readTransaction.
 /// </summary>
 internal (JobDefinition, DocumentResult, string, DocumentCapture)? ReadDocument(SqliteConnection connection, SqliteTransaction? snapshot) {
	  using var transaction = snapshot == null ? connection.BeginTransaction() : null;
	  var readTransaction = snapshot ?? transaction;
	  using var command = connection.CreateCommand();
	  command.Transaction = readTransaction;
	  command.CommandText = """
		SELECT document_json
		FROM batch_documents
		WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId
		  AND workflow_state = 'active'
		LIMIT 1;
		""";
	  command.Parameters.AddWithValue("$jobId", jobId);
	  command.Parameters.AddWithValue("$batchId", batchId);
	  command.Parameters.AddWithValue("$documentId", documentId);
	  // Non-string results also become null through the as-cast, and the method then returns null.
	  var json = command.ExecuteScalar() as string;
	  // Only an active row counts, so a document in any other workflow state reads as absent, as
	  // does one whose JSON deserializes to null.
	  if (json == null || JsonSerializer.Deserialize<DocumentResult>(json, store._json) is not { } result)
	  {
		  return null;
	  }
	  var job = store.ReadJob(readTransaction, jobId);
	  if (job == null)
	  {
		  return null;
	  }
	  // The fingerprint and the capture are read in the same transaction as the document, so they
	  // match the returned result.
	  var confirmation = store.ReadDocumentConfirmationFingerprint(readTransaction, jobId, batchId, documentId);
	  var capture = store.CaptureOf(connection, readTransaction, job, batchId, result);
	  // Nothing is written: end this reader's point-in-time view now rather than waiting for disposal.
	  transaction?.Rollback();
	  return (job, result, confirmation, capture);
  }
}
private sealed class BoundaryReplayScope {
 public DocumentStore store;
 public string jobId;
 public string batchId;
 public System.Threading.CancellationToken token;
 public BoundaryReplayStream stream;
 public BoundaryReplayScope() { }
 internal (BoundaryReplayStream, int) ReadStream(SqliteConnection connection, SqliteTransaction transaction) {
  return store.ReadBoundaryReplayStream(connection, transaction, jobId, batchId, token);
 }
 /// <summary>
 /// Reads stream.ConfirmedStarts, so stream must already hold the value returned by ReadStream
 /// before this is called.
 /// </summary>
 internal RetainedOriginalMissingException MissingOriginals(int files) {
  return new(batchId, stream.ConfirmedStarts.Count, $"{files} original file(s) of this saved import are no longer on this computer.");
 }
 internal HashSet<int> ReadDeletedPages(SqliteConnection connection, SqliteTransaction transaction) {
	  return store.DeletedPageNumbers(connection, transaction, batchId);
 }
}
private sealed class DataTableScope {
 public System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<string>> byTable;
 public DataTableScope() { }
 internal DataTableSummary WithRuleNames(DataTableSummary table) {
  // Tables that no rule uses get an empty list instead of null.
  return table with { UsedByRuleNames = byTable.TryGetValue(table.Id, out var names) ? names : [] };
 }
}
private sealed class ValidationKeyScope {
 public System.Collections.Generic.HashSet<string> validationKeys;
 public ValidationKeyScope() { }
 /// <summary>
 /// IsNotValidation and IsValidation are exact complements, so together they split verdicts into
 /// two disjoint sets by key.
 /// </summary>
 internal bool IsNotValidation(BoundaryVerdict verdict) {
  return !validationKeys.Contains(verdict.Key);
 }
 internal bool IsValidation(BoundaryVerdict verdict) {
  return validationKeys.Contains(verdict.Key);
 }
}
private sealed class SourceStartScope {
 public System.Collections.Generic.HashSet<int> sourceStarts;
 public SourceStartScope() { }
 /// <summary>
 /// Groups are never empty, so First is safe. The first page starts a document with confidence 1
 /// and one reason only when a source file begins on it. Otherwise its start flag, confidence and
 /// reasons are all cleared.
 /// </summary>
 internal PageResult FirstPageOf(System.Linq.IGrouping<int, PageResult> group) {
	var first = group.First();
	var isSourceStart = sourceStarts.Contains(first.Number);
	return first with
	{
		StartsNewDocument = isSourceStart,
		BoundaryConfidence = isSourceStart ? 1 : 0,
		BoundaryReasons = isSourceStart ? ["Source file begins here"] : []
	};
  }
}
private sealed class UnsettledTypeScope {
 public string jobId;
 public DocumentStore store;
 public UnsettledTypeScope() { }
 /// <summary>
 /// True when at least one document in the job needs review, has an unverified type, and has no
 /// observation that carries a verified type. EXISTS yields 0 or 1, which is converted through
 /// Int64.
 /// </summary>
 internal bool HasUnsettledTypes(SqliteConnection connection, SqliteTransaction transaction) {
	 using var command = connection.CreateCommand();
	 command.Transaction = transaction;
	 command.CommandText = """
		SELECT EXISTS(SELECT 1 FROM batch_documents AS document
		WHERE document.job_id = $jobId AND document.needs_review = 1
		  AND document.document_type_verified = 0
		  AND NOT EXISTS(SELECT 1 FROM document_type_observations AS observation
		    WHERE observation.job_id = $jobId
		      AND observation.document_id = document.document_id
		      AND observation.verified_type IS NOT NULL));
		""";
	 command.Parameters.AddWithValue("$jobId", jobId);
	 return Convert.ToInt64(command.ExecuteScalar()) != 0;
 }
}
private sealed class SettleTypesScope {
 public RescoreSlices slices;
 public UnsettledTypeScope unsettled;
 public System.Func<Guard> enterGuard;
 public SettleTypesScope() { }
 /// <summary>
 /// Takes the job and store from the unsettled scope and the waits from slices, and labels the
 /// guard with the settling operation's name.
 /// </summary>
 internal Guard EnterGuard() {
  return unsettled.store.EnterBesideConfirmations(unsettled.jobId, slices.Waits, "SettleTypesFromLearning");
 }
}
private sealed class OfflineTallyScope {
 /// <summary>
 /// Per variant v: tallies[v] holds at least ten counters, releases[v][b] three counts per bar,
 /// causes[v][b] per bar, and bands[v] eleven reliability bands.
 /// </summary>
 public double[] bars;
 public int[][] tallies;
 public System.Collections.Generic.Dictionary<string, int>[] holdReasons;
 public int[][][] releases;
 public System.Collections.Generic.Dictionary<string, int>[][] causes;
 public (int, int, double)[][] bands;
 public OfflineTallyScope() { }
 internal int[][] NewReleaseTallies(string a) {
  // Gives one three-slot counter array per bar, in bar order, to match releases[v][b].
  return bars.Select(static _ => new int[3]).ToArray();
 }
 internal System.Collections.Generic.Dictionary<string, int>[] NewCauseCounts(string a) {
  return bars.Select(static _ => new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal)).ToArray();
 }
 internal OfflineVariant ToVariant(string name, int v) {
  var t=tallies[v];
				// Ratio is (t[2] − t[3]) / t[2], rounded to four places, or 0 when t[2] is 0. For
				// t[2] = 50 and t[3] = 8 it gives 0.84. t[9] becomes TurnedWrong.
				return new(name,t[0],t[1],t[2],t[3],t[2]==0?0:Math.Round(1d*(t[2]-t[3])/t[2],4),t[4],t[5],t[6],t[7],t[8]){TurnedWrong=t[9],
					HoldReasons=holdReasons[v],
					Releases=[.. bars.Select((bar,b)=>new OfflineRelease(bar,releases[v][b][0],releases[v][b][1],releases[v][b][2]){
						WrongCauses=causes[v][b]})],Reliability=[.. bands[v].Select((band,b)=>new OfflineBand(b==10?0:b/10.0,b==10?0:(b+1)/10.0,band.Item1,band.Item2,band.Item1==0?0:Math.Round(band.Item3/band.Item1,4),b==10)).Where(band=>band.Values>0)]};
 }
}
private sealed class FieldNameScope {
 public SqliteDataReader reader;
 public System.Func<JobFieldDefinition, bool> matchesReaderName;
 public FieldNameScope() { }
 internal bool MatchesReaderName(JobFieldDefinition item) {
  // Reads column 1 of whichever row the reader is on when the predicate runs, so it must be
  // evaluated before the reader advances.
  return item.Name.Equals(reader.GetString(1), StringComparison.OrdinalIgnoreCase);
 }
}
private sealed class VerifiedTypeScope {
 public string verifiedType;
 public VerifiedTypeScope() { }
 internal bool IsVerifiedType(JobDocumentTypeDefinition item) {
  return item.Name.Equals(verifiedType, StringComparison.OrdinalIgnoreCase);
 }
}
private sealed class OfflineDocumentScope {
 public OfflineDocument document;
 public (List<string> original, bool cataloged) baseline;
 public System.Func<string, bool> isNewName;
 public OfflineDocumentScope() { }
 internal bool IsDocumentType(JobDocumentTypeDefinition item) {
  return item.Name.Equals(document.Type, StringComparison.OrdinalIgnoreCase);
 }
 internal bool IsNewName(string name) {
  // List.Contains is ordinal and case-sensitive, unlike the case-insensitive name matches around
  // it.
  return !baseline.original.Contains(name);
 }
}
private sealed class ResultNameScope {
 public string name;
 public ResultNameScope() { }
 internal bool HasName(FieldResult item) {
  return item.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
 }
}
private sealed class ResultFieldScope {
 public FieldResult field;
 public ResultFieldScope() { }
 internal bool IsVerifiedMatch(OfflineField item) {
  // Besides a case-insensitive name match, the offline field must carry a Verified value.
  return item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase) && item.Verified != null;
 }
}
private sealed class OfflineFieldScope {
 public OfflineField field;
 public OfflineFieldScope() { }
 internal bool HasFieldName(FieldResult item) {
  return item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase);
 }
}
private sealed class OfflineReleaseScope {
 public int variant;
 public OfflineTallyScope tallyScope;
 public OfflineReleaseScope() { }
 internal OfflineRelease ToRelease(double bar, int b) {
	// Produces the same release that ToVariant builds inline, for one fixed variant.
	return new(bar, tallyScope.releases[variant][b][0], tallyScope.releases[variant][b][1], tallyScope.releases[variant][b][2]) { WrongCauses = tallyScope.causes[variant][b] };
 }
}
private sealed class OfflineSchemaScope {
 public JobDocumentTypeDefinition schema;
 public OfflineSchemaScope() { }
 internal FieldResult ToFieldResult(OfflineField field) {
	// A set-aside field keeps an empty value, a warning status and a message that quotes the
	// set-aside text. Other fields keep their predicted value with status valid. The id comes from
	// a case-insensitive schema match and is null when there is no schema or no match.
	return new(
		field.Name,
		field.SetAside == null ? field.Predicted : "",
		field.Confidence, field.Source ?? "Local document evidence", false, 1,
		null, null,
		field.SetAside == null ? "valid" : "warning",
		field.SetAside == null ? null : $"\"{field.SetAside}\" is printed on this page where a different field's label points, so it was not captured here.",
		false,
		null,
		schema?.Fields.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))?.Id, field.Kind,
		ReaderEvidence: field.Reader == null ? null : new FieldReaderEvidence("", field.Reader)) { ReaderCheck = field.ReaderCheck };
  }
}
private sealed class SchemaFieldScope {
 public OfflineField field;
 public SchemaFieldScope() { }
 internal bool HasFieldName(JobFieldDefinition item) {
  return item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase);
 }
}
private sealed class OwnNameScope {
 public string jobId;
 public DocumentStore store;
 public System.Func<SqliteConnection, SqliteTransaction, System.Collections.Generic.List<string>> loadCaseLists;
 public OwnNameScope() { }
 internal Dictionary<(string, string), OwnNameRow> LoadOwnNameRows(SqliteConnection connection, SqliteTransaction transaction) {
  return OwnNameRows(connection, transaction, jobId);
 }
 internal (JobDefinition, Dictionary<(string, string), List<string>>, string) LoadConfirmedState(SqliteConnection connection, SqliteTransaction transaction) {
  return (store.ReadJob(transaction, jobId), ReadConfirmedNames(connection, transaction, jobId), OwnNameListStamp(connection, transaction, jobId));
 }
 internal List<string> LoadCaseLists(SqliteConnection connection, SqliteTransaction transaction) {
  return ReadCaseLists(connection, transaction, jobId);
 }
}
private sealed class TypeFieldNameScope {
 public string type;
 public string field;
 public TypeFieldNameScope() { }
 internal bool IsLiveType(JobDocumentTypeDefinition item) {
  // Matching is exact and case-sensitive, and types whose status is removed never match.
  return item.Status != "removed" && item.Name == type;
 }
 internal bool IsField(JobFieldDefinition item) {
  return item.Name == field;
 }
}
private sealed partial class PageFingerprintScope {
 public System.Collections.Generic.IReadOnlyList<string> fingerprints;
 public BoundaryReplayStream stream;
 public System.Collections.Generic.IReadOnlySet<int> deletedPages;
 public System.Func<(PageResult Page, int Index), string> fingerprintOf;
 public System.Func<(PageResult Page, int Index), bool> isConfirmedStart;
 public System.Func<(PageResult Page, int Index), bool> isKept;
 public PageFingerprintScope() { }
 /// <summary>
 /// Looks up by the pair's Index, so fingerprints must follow the same page order as the indexed
 /// sequence.
 /// </summary>
 internal string FingerprintOf((PageResult Page, int Index) item) {
  return fingerprints[item.Index];
 }
 /// <summary>
 /// Confirmed starts and deleted pages are keyed by page number, not by position.
 /// </summary>
 internal bool IsConfirmedStart((PageResult Page, int Index) item) {
  return stream.ConfirmedStarts.ContainsKey(item.Page.Number);
 }
 internal bool IsKept((PageResult Page, int Index) item) {
  return !deletedPages.Contains(item.Page.Number);
 }
}
}
