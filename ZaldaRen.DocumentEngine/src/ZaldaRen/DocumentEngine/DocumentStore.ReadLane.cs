using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The standing server's record of work (Doctrine 21, ZaldaRen's serving
/// shape — serve only what decides): the batch, the training occurrences and
/// lanes their evidence stands on, each document's staged validator barrier,
/// and the confirmation/correction audit. One SQLite file under
/// <c>server/standing/</c>, owned by the standing server. Time is always the
/// caller's supplied instant (deterministic tests; honest ordering anywhere).
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial record OfflineDocument;

    /// <summary>A publishable own-name member: its state, what the verifier offers
    /// it as (empty unless it is doubtful), and the typed name pairs it shows.</summary>
    private sealed record OwnNameRow(string State, string NextBest, double NextConfidence, string PairsJson);
    /// <summary>
    /// Pairs one SQLite connection with its own gate object. Sqlite connections are not meant for
    /// use by several threads at once, so a lane's connection is only as safe to share as the
    /// locking on its Gate.
    /// </summary>
    private sealed class ReadLane(Microsoft.Data.Sqlite.SqliteConnection connection)
    {
        /// <summary>
        /// The lane does not create this connection, and nothing here disposes it; the store that
        /// built the lane must close it.
        /// </summary>
        public Microsoft.Data.Sqlite.SqliteConnection Connection { get; } = connection;
        /// <summary>
        /// A fresh object per lane, so holding one lane's gate never blocks another lane. It is
        /// never exposed as anything but a lock target.
        /// </summary>
        public object Gate { get; } = new();
    }

    /// <summary>The inputs one brain pass is computed from, read together —
    /// the job, the user's current verified values, the evidence revision they
    /// stand on, and the captured go/no-go decisions awaiting answers (plus the
    /// degree-2 stranger rows). <c>Mine</c> reads this from the live store;
    /// the legibility proof builds it from values it already holds — one brain (Doctrine 23),
    /// two places the honest facts live.</summary>
    private sealed record SuggestionMiningSnapshot(
        JobDefinition Job,
        IReadOnlyList<VerifiedFieldValueRow> FieldValues,
        IReadOnlyList<BatchResultRow> BatchResults,
        IReadOnlyList<BoundaryObservationRow> BoundaryObservations,
        IReadOnlyList<LineItemCorrectionRow> LineItemCorrections,
        long EvidenceRevision,
        IReadOnlyList<LayoutTypeAnswerRow> LayoutTypeAnswers,
        IReadOnlyDictionary<string, (string RegionText, string Label)> DoubtedLayoutMembers,
        IReadOnlyDictionary<string, (string Headword, int Frequency, string Source)> NewFieldDecisions,
        // Named degree-2 strangers OUTSIDE the current batch (Doctrine 17): the
        // job's readers whose head later settled/added a routed type — so a
        // stranger who arrives minutes later learns without anyone re-running
        // mining by hand. Only strangers that ever named a type (<c>HasBeen</c>).
        IReadOnlyList<NamedStrangerRow> NamedStrangersOutsideBatches = null);

    /// <summary>A named degree-2 stranger to re-present elsewhere (Doctrine 17).</summary>
    private sealed record NamedStrangerRow(string DocumentId, string ReaderTypeName, string HeadText, bool Deleted);

    /// <summary>A completion answer for a mixed cue, scoped to member documents.
    /// Types are per-document in DocBooks, so neither LayoutKey alone NOR a cue
    /// key alone is an evidence identity: the same offline body could carry a
    /// person with a cue in one document and not another. The remembered
    /// correction stands only while EVERY document that carried the cue at
    /// answer time still carries it with the same parse (MemberDocumentIds);
    /// a changed member tally forgets the answer for its members.</summary>
    private sealed record LayoutTypeAnswerRow(
        string LayoutKey, string AnsweredName, IReadOnlyList<string> MemberDocumentIds);
}
