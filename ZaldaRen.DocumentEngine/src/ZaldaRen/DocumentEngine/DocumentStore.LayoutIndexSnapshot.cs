using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The persistent cross-run archive. Two tiers, each earning
/// its keep:
///
/// <list type="bullet">
///   <item><b>OCR results</b> (<c>ocr_results</c>) survive even when the source file
///   has been <em>moved</em>: the engine makes the document-type folder the
///   source of truth, so dropping a file in a folder produces a name only — the OCR
///   work would otherwise be redone on every run. Keyed by SHA-256 with the full
///   result blob; consumed by <see cref="ProcessingPipeline"/>. Cleared by the
///   <c>RESET_OCR_HASHES</c> startup action.</item>
///   <item><b>Semantic signatures</b> (<c>semantic_signatures</c> + <c>sig_pages</c>)
///   are the remembered evidence of every document ZaldaRen
///   recognized at rest — paths, names, fingerprint families, and the per-page visual
///   signatures. They stay warm across runs precisely because they describe files
///   that may <em>no longer exist</em> (confirmation deleted a template). Cleared
///   by the <c>RESET_SIGNATURES</c> startup action.</item>
/// </list>
///
/// SQLite via Microsoft.Data.Sqlite: the right tool for a local disposable cache —
/// queryable, transactional, and a single file that the startup reset can delete
/// wholly (destructive startup actions). The reset must close the store first
/// (<see cref="Dispose"/>).
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial class LayoutPublicationSignal
    {
        /// <summary>
        /// This lock guards replacing _next. Without it, a waiter could pick up the source just as
        /// a publication completes and swaps in a new one, and then it would wait on a source that
        /// is never completed.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Every wait is tied to a single pending source. Once a publication completes it, a fresh
        /// source has to take its place, or later waiters would get the old outcome at once.
        /// </summary>
        private TaskCompletionSource<LayoutPublicationOutcome> _next = NewSource();
    }

    /// <summary>
    /// The at-rest layout index, serialized as one JSON blob under
    /// a rolling key and revalidated with the rest of the cache. Two fields beyond
    /// the layouts, both bounding the second resolver step that runs on every
    /// untrusted document: the relative noticeability of the page-1 LINK layouts and
    /// of the page-1 TEST layouts. A first sighting of a document shares its page-1
    /// layout with the page-2 most of the time, and only the page-2 TEST actually
    /// contains the content — so a match on a LINK layout signature alone (score 1.0)
    /// says nothing about the document. Matching page 1 as a pair needs something to
    /// refuse when the pair is wrong, and the layouts already hold the information:
    /// a LINK that a TEST also appears on is automatically dropped from the sample
    /// (invariant 33 in ZaldaRenLayoutMemory), so the LINKs that survive are
    /// those no TEST has, and <c>CountsByFile</c> *is* how many TESTs carry them.
    /// The weight IS that count (idf is not used — it suppressed every layout's own
    /// detector); carrying it in the index costs nothing and lets the resolver
    /// require the test it names to contain at least as much of that evidence as there
    /// is.
    /// <para>
    /// PRE-LAUNCH no-migration: a JSON blob read with <c>TryGetValue</c> needs no
    /// schema change, and the cache key already resets on the engine build, so there
    /// is no wire migration to write.
    /// </para>
    /// </summary>
    /// <param name="Layouts">The persisted layouts, one entry per known layout.</param>
    /// <param name="Ink">Per-font AVERAGED ink templates (whole pages), persisted so
    /// a restart keeps recognizing files that are named but not stored. The name is
    /// kept for the wire format; the payload is an average now.</param>
    /// <param name="LinkWeights">Per layout, a count of the TEST layouts that carry it
    /// (missing entry → see <paramref name="UnknownLinkWeight"/>).</param>
    /// <param name="TestWeights">Per TEST layout, a count of the LINK layouts that
    /// carry it (missing entry → see <paramref name="UnknownTestWeight"/>).</param>
    /// <param name="UnknownLinkWeight">A LINK layout entered before the corpus counts
    /// existed, or one that appears on no TEST. Read as TWO TESTS: the share an even
    /// split between them would leave that one test. The name is the
    /// PRE-LAUNCH no-migration compromise — a defaulted field needs the increment to
    /// mean something, so it says what the read does rather than what the field is.</param>
    /// <param name="UnknownTestWeight">The same, for a TEST layout.</param>
    /// <param name="Tuning">The calibrated per-layout-type noticeability constants —
    /// Gaussian σ as pixel spread per lineage. Null alongside
    /// the layouts when the constants were not calibrated on this corpus and the OCR
    /// generation, which is what changes the visual signature the calibration reads.
    /// </param>
    /// <param name="TakenOver">Member document id → the family root that claimed it as
    /// a copy. INSTANCE state, deliberately NOT part of <see cref="Family"/> and not
    /// populated when the snapshot is read back: a later feed of a claimed copy must
    /// be refused after a restart exactly as before one.</param>
    internal sealed record LayoutIndexSnapshot(List<LayoutSnapshotEntry> Layouts, Dictionary<string, List<float[]>>? Ink,
        Dictionary<string, double>? LinkWeights = null, Dictionary<string, double>? TestWeights = null,
        double UnknownLinkWeight = 0, double UnknownTestWeight = 0, LayoutTuning? Tuning = null,
        [property: JsonIgnore] Dictionary<string, string>? TakenOver = null,
        /// <summary>
        /// Id → the document's PRINTED TITLE (page 1, bold ≥ 16 px).
        /// A ground observation carried beside the layouts exactly like
        /// <see cref="Ink"/>: it changes nothing that was persisted before it, so a
        /// snapshot written before the title was learned restores with no titles and
        /// the covering sets keep their filename availability — what the title
        /// backstops is the restart window, never something missing to read.
        /// </summary>
        Dictionary<string, LayoutPrintedTitle>? PrintedTitles = null);

    /// <summary>
    /// A persisted layout, shaped like the JSON file's layout entries: ink rectangles
    /// are <c>[left, top, right, bottom]</c> and cut rectangles append the largest
    /// ink cut's coordinates to those four; <see cref="Confirmed"/> is the
    /// layout's distinct ids by count then first appearance, <see cref="Marks"/> its
    /// parallel (size-descending) anchor sets — the same shape the harness reads.
    /// <see cref="Family"/> / <see cref="Separating"/> /
    /// <see cref="Distinguishing"/> carry family membership across runs.
    /// </summary>
    internal sealed record LayoutSnapshotEntry(string Id, string DocumentType, List<string> Confirmed, List<List<string>> Marks,
        List<string>? Members = null, string? Family = null, List<string>? Separating = null, List<string>? Distinguishing = null,
        /// <summary>
        /// True when the family HAS self-relative evidence: its
        /// layouts carry the hue-free luminance and darkness facts every instance
        /// measures. A family persisted before this field is false and therefore inert, so
        /// deploying the code is not itself a corpus reset and reseeding
        /// never reverses a refusal on evidence that did not exist when it was
        /// written — the evidence arrives only from a feed at the family's identity
        /// size, afterwards.
        /// </summary>
        bool? HasContrast = null,
        /// <summary>
        /// Family id → the document_type its credit seeded, so
        /// a correctly-ontyped refusal of a photograph of that printed document can
        /// deliver it as <c>POSSIBLE_GENERATED_DOCUMENT</c> rather than the generic
        /// off-type outcome. Empty for every family persisted before this field and for
        /// every family no refusal has named: the datum only EXISTS where
        /// a refusal needs it, so adding the field to a pre-existing record is not
        /// itself a migration. Additive web contract while it has no user-visible wire
        /// consumer (same token on both layers); PreLaunch there is no released wire
        /// contract to honor.
        /// </summary>
        string? Credits = null,
        /// <summary>
        /// The family's members that ARE copies, decided by the
        /// instance's own raw graph rather than by where it is listed. This is what
        /// the earlier saves had to learn it from, and could not always: a copy is
        /// <i>listed</i> in <see cref="Members"/> the moment its feed first reads it as
        /// an additional family, and the graph's witness gate refuses to union on the
        /// same evidence later (a ≤5 px band changes the count). Before this field, a
        /// restart therefore produced an engine where the copy's graph still remembered
        /// the agreement while the family did not — the identity read one way, the
        /// metadata the other, and every cross-session instance took TRY_AGAIN.
        /// <para>
        /// Empty (or absent) for a family whose instances the graph has no opinion on —
        /// in which case <see cref="Members"/> IS the whole truth, as it always was.
        /// </para>
        /// </summary>
        List<string>? Copies = null,
        List<string>? LostTo = null)
    {
        /// <summary>
        /// Reads a slot as a copy only when Copies names the member at that slot. A slot at or past
        /// the end of Members, or a null Members, counts as not a copy. This holds even when Copies
        /// is non-empty, so an out-of-range slot never throws.
        /// </summary>
        internal bool IsCopy(int slot)
        {
            // Copies and Members are read into locals once, so each null check and the lookup
            // after it see the same list. This matters because a record's properties can be
            // replaced through a with-expression.
            var copies = Copies;
            // A null or empty Copies means the instance graph has no opinion about the family's
            // members. Every slot is then not a copy, and Members stands as the whole membership.
            if (copies != null && copies.Count > 0)
            {
                // Membership is looked up by position: the slot indexes Members, and the id found
                // there is searched for in Copies. For example, with Members = [a, b, c] and
                // Copies = [c], slot 2 is a copy, slots 0 and 1 are not, and slot 3 is not either.
                var members = Members;
                // There is no check for a negative slot, so a negative value gets past this guard.
                // Callers are expected to pass an index taken from Members itself.
                if (members != null && slot < members.Count)
                    return copies.Contains(members[slot]);
            }
            // This covers three cases: there are no recorded copies, there is no member list, or
            // the slot lies outside that list. All of them read as not a copy, never as an error.
            return false;
        }
    }

    /// <summary>
    /// A versioned SEARCH INDEX over what was actually learned — a cache
    /// you can drop. Restoring snapshots is O(documents): hydrating merges every
    /// layout, re-extracts its anchor sections and rebuilds its anchor index, and
    /// recomputes its ink cuts — then every instance resolution
    /// afterwards searches the rebuilt index.
    /// </summary>
    internal sealed partial record LayoutCacheHeader(string ConfirmationsKey, int DocumentCount, string Mode, string BaseKey,
        string FullBuiltAt, string Algorithm, string ConfirmedJson, string DeferredJson, string MembershipMark, int FullConfirmedCount);
}
