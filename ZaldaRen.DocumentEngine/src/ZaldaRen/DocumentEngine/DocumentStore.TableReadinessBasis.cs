/*
 * Builds the per-job table readiness basis and keeps its working state between calls so that, when
 * nothing structural changed, only documents whose truth, source or page parts moved are
 * reweighed. The incremental path is taken only when the types-and-spent key, the layouts list
 * instance and the withdrawn-invalidations string all match the saved state, and every part set
 * can report what changed since its saved revision. Otherwise cohort counts are rebuilt from
 * scratch. The file also reads confirmed page keys and kept document skeletons through
 * per-document derivations, and lists named cache drops for tests.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore:IDisposable{
DocumentStore.TableReadiness TableReadinessBasis(string jobId,IReadOnlyList<JobDocumentTypeDefinition> types,IReadOnlyList<DocumentStore.LayoutSnapshotEntry>layouts,Dictionary<string,HashSet<string>>spent,SqliteTransaction transaction){
// The cohort plan and table rows, kept separately per
// document and reassembled by revision: an edit rebuilds only
// the edited document's parts.
var truth=ConfirmedTableTruthParts(jobId,transaction);
var replay=ConfirmedTableTruthWithRevision(jobId,transaction,truth).Item1;
var sources=TableSourceRowsWithParts(jobId,transaction);
var rows=sources.Item1;
var sourceParts=sources.Item2;
var pages=TeachingSourcePageParts(jobId,transaction);
// Sorting by ordinal key and sorting each value set keeps the key independent of dictionary order:
// spent {"L2":{"b","a"},"L1":{"c"}} gives "<hash>/L1=c;L2=a,b".
var fixedKey=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(types,_json)))+"/"+string.Join(";",spent.OrderBy(pair=>pair.Key,StringComparer.Ordinal).Select(pair=>pair.Key+"="+string.Join(",",pair.Value.Order(StringComparer.Ordinal))));
// Each invalidation becomes "item1@At#Row", and the list is sorted so the same set always yields
// the same string.
var withdrawn=string.Join(";",truth.Parts.Values.SelectMany(part=>part.Invalidations).Select(item=>item.Item1+"@"+item.Item2.At+"#"+item.Item2.Row).Order(StringComparer.Ordinal));
var sourcesByDocument=new Dictionary<string,DocumentStore.TableSourceShape>(StringComparer.Ordinal);
var duplicated=new HashSet<string>(StringComparer.Ordinal);
var pageOwners=new List<string>();
// Rows whose owner has no confirmed truth are skipped. The first shape seen for a document wins,
// and a later row only marks that document duplicated, so pageOwners holds each owner once, in row
// order.
foreach(var row in rows){var owner=row.Order.Item2;if(!replay.RowsByDocument.ContainsKey(owner))continue;if(!sourcesByDocument.TryAdd(owner,row.Shape))duplicated.Add(owner);else pageOwners.Add(owner);}
// If any ChangedSince returns null, invalidated stays null and the state is rebuilt. Otherwise
// invalidated is the union of changed document ids from the truth, source and page parts.
lock(_tableReadiness){var state=IncrementalDerivations?_tableReadiness.GetValueOrDefault(jobId):null;IReadOnlySet<string>invalidated=null;if(state!=null&&state.Fixed==fixedKey&&ReferenceEquals(state.Layouts,layouts)&&state.Withdrawn==withdrawn){var truthChanged=truth.ChangedSince(state.Truth);if(truthChanged!=null){var sourcesChanged=sourceParts.ChangedSince(state.Sources);if(sourcesChanged!=null){var pagesChanged=pages.ChangedSince(state.Pages);if(pagesChanged!=null)invalidated=truthChanged.Concat(sourcesChanged).Concat(pagesChanged).ToHashSet(StringComparer.Ordinal);}}}
if(state==null||invalidated==null){
// A fresh state drops all prior counts, cohorts and layout links.
state=new(){Fixed=fixedKey,Layouts=layouts,Withdrawn=withdrawn};
// Distinct keeps a document listed twice in one layout from linking that layout twice.
foreach(var layout in layouts??Array.Empty<DocumentStore.LayoutSnapshotEntry>())foreach(var document in(layout.Members??new List<string>()).Distinct(StringComparer.Ordinal)){if(!state.LayoutsOf.TryGetValue(document,out var list))state.LayoutsOf[document]=list=[];list.Add(layout);}
// Each spent document counts once under the cohort name "spent" for its layout.
foreach(var(layoutIdentity,documents)in spent){foreach(var document in documents)NoteCohortCount(state,layoutIdentity,"spent",document,1);}}
// On the incremental path only layouts containing an invalidated document are reweighed, each
// once. After a rebuild every layout is.
IEnumerable<DocumentStore.LayoutSnapshotEntry> reweigh=invalidated!=null?invalidated.SelectMany(document=>state.LayoutsOf.GetValueOrDefault(document)??Enumerable.Empty<DocumentStore.LayoutSnapshotEntry>()).Distinct():(layouts??Array.Empty<DocumentStore.LayoutSnapshotEntry>());
// Subtracting the prior cohort's documents before adding the new ones keeps every count net, so a
// document moving between cohorts ends at 1 in the new cohort and 0 in the old.
foreach(var layout in reweigh){var layoutIdentity=layout.Id;var dedicated=DedicatedTableCohorts([layout],types,replay,sourcesByDocument,duplicated,pageOwners).SingleOrDefault();
// Moving a layout's wins between cohorts without touching
// the source documents.
var prior=state.ByLayout.GetValueOrDefault(layout.Id);if(prior!=null)foreach(var document in prior.Documents)NoteCohortCount(state,prior.Type.Name,layoutIdentity,document,-1);state.ByLayout[layout.Id]=dedicated;if(dedicated!=null)foreach(var document in dedicated.Documents)NoteCohortCount(state,dedicated.Type.Name,layoutIdentity,document,1);}
foreach(var document in invalidated??(IReadOnlyCollection<string>)[]){
// Counted keys hold cohort, layout and document separated by U+001F, and a key belongs to a
// document when it ends with the separator plus that id. Each key is noted out and back in, so its
// net count is unchanged while NoteCohortCount sees it again.
foreach(var page in state.CountedPages.Keys.Where(key=>key.EndsWith("\u001F"+document,StringComparison.Ordinal)).ToList()){var fields=page.Split('\u001F');NoteCohortCount(state,fields[0],fields[1],document,-1);NoteCohortCount(state,fields[0],fields[1],document,1);}}
// Saving the revisions gives the next call's ChangedSince its starting point. kept pins this state
// for the UsedPages lambda.
state.Truth=truth.Revision;state.Sources=sourceParts.Revision;state.Pages=pages.Revision;var kept=state;
var built=new DocumentStore.TableReadiness(){Sources=sourcesByDocument,Duplicates=duplicated,Pages=pages.Parts,
// Cohorts are recomputed for every layout rather than read from state.ByLayout; a layout whose
// type reads no single table has no cohort.
Cohorts=[..DedicatedTableCohorts(layouts??Array.Empty<DocumentStore.LayoutSnapshotEntry>(),types,replay,sourcesByDocument,duplicated,pageOwners)],
UsedPages=documentId=>kept.CountedPages.Keys.Where(key=>key.EndsWith("\u001F"+documentId,StringComparison.Ordinal)).Select(key=>key.Split('\u001F',3)[1]).ToHashSet(StringComparer.Ordinal)};
state.Basis=built;
// Without IncrementalDerivations the state is never stored, so every call starts fresh.
if(IncrementalDerivations)_tableReadiness[jobId]=state;return state.Basis;}}
/// <summary>
/// Selects pages of type-verified documents confirmed as whole, in the listed workflow states, that
/// have a teaching source hash. Rows are ordered by batch, document and page position, so each
/// document's list comes out in page order. A null document set binds $documents to DBNull.
/// </summary>
IReadOnlyDictionary<string,IReadOnlyList<(string Batch,string Source,int Page)>> ConfirmedPageKeys(string jobId,SqliteTransaction transaction)=>DeriveByDocument<IReadOnlyList<(string,string,int)>>(transaction,jobId,"confirmed-page-keys","",documents=>{
var keys=new Dictionary<string,List<(string,string,int)>>(StringComparer.Ordinal);
using(var command=_connection.CreateCommand()){command.Transaction=transaction;command.CommandText=$"SELECT p.document_id, p.batch_id, p.teaching_source_hash, p.source_page_number\nFROM {DrivenBy(documents)} batch_documents d {IndexedBy(documents,"ix_batch_documents_document_key")}\n{DrivenJoin(documents)}JOIN batch_pages p ON p.batch_id=d.batch_id AND p.document_id=d.document_id\nWHERE d.job_id=$job AND d.workflow_state IN ('active','frozen','exported','deleted','training') AND d.document_type_verified=1\n  AND {TeachesType("d","$job")}\n  AND p.teaching_source_hash IS NOT NULL\n  AND {DrivenMatch(documents,"d.document_id")}\n  AND COALESCE(json_extract(d.document_json,'$.confirmedAsWhole'),0)=1\nORDER BY p.batch_id, p.document_id, p.page_position;";command.Parameters.AddWithValue("$job",jobId);command.Parameters.AddWithValue("$documents",DocumentFilter(documents)??(object)DBNull.Value);using var reader=command.ExecuteReader();while(reader.Read()){if(!keys.TryGetValue(reader.GetString(0),out var list))keys[reader.GetString(0)]=list=[];list.Add((reader.GetString(1),reader.GetString(2),reader.GetInt32(3)));}return keys.ToDictionary(pair=>pair.Key,pair=>(IReadOnlyList<(string,string,int)>)pair.Value,StringComparer.Ordinal);}},null,false).Parts;
(List<DocumentResult>,byte[])KeptDocumentSkeletons(SqliteTransaction transaction,string jobId,string batchId){
// Ordering parts by stored position reassembles the batch order no matter which parts were carried
// over.
var parts=KeptSkeletonParts(transaction,jobId,batchId).Parts.Values.OrderBy(part=>part.Position).ToList();
// Shape bytes are concatenated in the same order as the skeletons, so both results line up.
return(parts.Select(part=>part.Skeleton).ToList(),parts.SelectMany(part=>part.Shape).ToArray());}
DocumentStore.DocumentParts<DocumentStore.SkeletonPart> KeptSkeletonParts(SqliteTransaction transaction,string jobId,string batchId)=>DeriveByDocument<DocumentStore.SkeletonPart>(transaction,jobId,"skeletons:"+batchId,"",documents=>{
// Only the edited documents are read at all; the rest of
// the batch's parts carry over, position and all.
if(documents==null)GatePhases.NoteCurrent("skeletons_full_reload",1);
var rows=ReadDocumentSkeletonRows(_connection,transaction,batchId,documents);
// Each part's hash covers only the document id and pages, serialized with the store's JSON
// options.
return rows.ToDictionary(row=>row.Document.Id,row=>new DocumentStore.SkeletonPart(row.Position,row.Document,SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{row.Document.Id,row.Document.Pages},_json)),row.AnalysePages),StringComparer.Ordinal);},null,true);
/// <summary>
/// Returns one tuple per kept document, in stored position order, with the page count and position
/// narrowed to int.
/// </summary>
List<(string DocumentId,string Key,bool TypeConfirmed,int PageCount,int Position)>KeptStoredOrder(SqliteTransaction transaction,string jobId,string batchId)=>KeptSkeletonParts(transaction,jobId,batchId).Parts.Values.OrderBy(part=>part.Position).Select(part=>(part.Skeleton.Id,part.Skeleton.DocumentType,part.Skeleton.DocumentTypeVerified,(int)part.PageCount,(int)part.Position)).ToList();
/// <summary>
/// Returns labelled actions, each able to drop one cached entry, so tests can drop them one at a
/// time.
/// </summary>
internal IReadOnlyList<(string Name,Action Drop)> KeptReadingsForTests(){
var drops=new List<(string,Action)>();
// Each readings dictionary sweeps alone.
foreach(var(dictionary,kind)in(IEnumerable<(Dictionary<(string,string),DocumentDerivation> Dictionary,string Kind)>)[(_documentDerivations,"writer"),(_otherDerivations,"read")]){
List<string>names;
// Names are copied under the lock so the actions can run later without holding it.
lock(dictionary)names=dictionary.Keys.Select(key=>key.Item2).Distinct().Order(StringComparer.Ordinal).ToList();
// Each action forgets every derivation in that dictionary carrying the name.
foreach(var name in names)drops.Add(($"derivation {name} ({kind})",()=>ForgetDerivations(dictionary,key=>key.Name==name)));}
// Keys are snapshotted under the lock. Each action then works from that list.
void CacheDrop<TKey,TValue>(string kind,Dictionary<TKey,TValue>cache)where TKey:notnull{List<TKey>keys;lock(cache)keys=[.. cache.Keys];
// Under the lock the drop does nothing if the key is gone, or if it holds an empty derivations map
// or an empty string map. Otherwise it removes the entry.
foreach(var key in keys)drops.Add(($"{kind} {key}",()=>{lock(cache){if(!cache.TryGetValue(key,out var held))return;if(held is Dictionary<string,DocumentStore.DocumentDerivation>derivations&&derivations.Count==0)return;if(held is System.Collections.Generic.IReadOnlyDictionary<string,string>again&&again.Count==0)return;cache.Remove(key);}}));}
CacheDrop("table truths",_tableTruths);CacheDrop("table truths (read)",_readTableTruths);
CacheDrop("answer indexes",_answerIndexes);CacheDrop("teaching layouts",_teachingLayouts);CacheDrop("teaching memberships",_teachingMemberships);CacheDrop("scalar field layouts",_scalarFieldLayouts);
CacheDrop("dedicated teaching",_dedicatedTeaching);CacheDrop("layout members",_layoutMemberSets);CacheDrop("table sources",_tableSources);CacheDrop("table readiness",_tableReadiness);CacheDrop("ledger proofs",_ledgerProofs);CacheDrop("field proofs",_fieldProofs);CacheDrop("table proofs",_tableProofs);CacheDrop("correction rules",_correctionRules);CacheDrop("field rule groups",_fieldRuleGroups);CacheDrop("fast reader records",_fastReaderRecords);CacheDrop("peer anchors",_anchors);CacheDrop("peer weighed",_peerWeighed);
// This cache is cleared as a whole rather than per key.
drops.Add(("runtime layout memos",_runtimeLayoutMemos.Clear));
CacheDrop("applied learning",_appliedLearning);
// Prepared table pages are also cleared whole.
drops.Add(("prepared table pages",_preparedTablePages.Clear));
CacheDrop("searched rules",_searchedRules);
CacheDrop("table rule cache",_tableRuleCache);
CacheDrop("held work judged",_heldWorkJudged);CacheDrop("held work repaired",_heldWorkRepaired);CacheDrop("held work owed",_heldWorkOwed);CacheDrop("deferred open documents",_deferredOpen);CacheDrop("published layout members",_publishedLayoutMembers);
// The static clears reset state shared across stores.
CacheDrop("doubted layouts",_doubtedLayouts);drops.Add(("shared layout learns",CloseSharedLayoutLearns));CacheDrop("filing use",_filingUse);CacheDrop("nothing ready",_nothingReady);drops.Add(("static teaching candidates",TeachingSelection.ClearForTests));drops.Add(("static names and plain values",()=>{TeachingProof.ClearForTests();CorrectionRules.ClearForTests();}));
// The list holds a drop for each cache key and derivation name, plus the whole-cache and static
// clears.
return drops;}
}
