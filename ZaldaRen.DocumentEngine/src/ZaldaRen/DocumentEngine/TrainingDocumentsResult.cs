namespace ZaldaRen.DocumentEngine;

// The training set is a property OF the document's records, not a membership list of the engine's: committing a
// document to it dates every one of them and inserts the document's own truth rows into the NULL corpus, so the
// immutable flag that makes ordinary truth strict is set with no file of any job copied. Committing IS correcting
// (Facts 1 and 2) - the one act is the whole statement that the captures are right and the record should stand.
// Rows already in the NULL corpus for the document stay as they are: the corpus is append-only by design, each
// row's Superseded flag is the one thing that may change, and these rows are the job's own truth, not new ones asserted.
// Uncommitting dates the corresponding NULL-corpus rows so promoted answers stop being used for comparisons, records, and rules.
public sealed record TrainingDocumentsResult(
    IReadOnlyList<string> Moved,                 // source keys committed or uncommitted by this call
    IReadOnlyList<DocumentDeletionRefusal> Refused, // sources whose job was cancelled or has no finished run
    int TrainingInBatch);                          // the whole set is this box's working copies until the batch closes
