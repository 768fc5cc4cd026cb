using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The document corpus: every document the engine has read, with which type, the page text, and
/// what each field taught.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// The anchoring evidence sidecar: one row per (page, occurrence, field) learning event, with
    /// the counts the anchoring pass recorded and the printed Words/Labels/Occurrence that name
    /// the box the learner teaches.
    /// </summary>
    internal sealed partial record FieldPageEvidenceRow;

    /// <summary>What one document's anchoring discovery was based on: its identity stamp, the
    /// anchors, the printed labels per page, and the fields that stayed unlabelled.</summary>
    private sealed record DocumentAnchors(string Stamp, Dictionary<string, string> Anchor,
        Dictionary<int, IReadOnlyList<FieldPlacement.PrintedLabel>> Labels, HashSet<string> Unlabelled);

    /// <summary>One page's OCR, reduced: the OCR page number, the page text and its lines.</summary>
    private sealed record AnchorPageView(int Number, string Text, IReadOnlyList<OcrLine> Lines);

    /// <summary>The whole read document, reduced for anchoring and identity stamping.</summary>
    private sealed record AnchorDocumentView(IReadOnlyList<AnchorPageView> Pages);

    /// <summary>
    /// A second reader's finding on one field: the label of the other box it came from and the
    /// answer it gives.
    /// </summary>
    internal sealed record OtherBoxFinding(string PeerLabel, FieldPlacement.LabelAnswer Answer);

    /// <summary>One corpus document, as the training read saw it: the id, the batch it came in,
    /// the engine type it was filed under, the page text, the answers it taught, and the fields it
    /// yielded. `JoinedPrinted` carries the space-joined printings recorded for the entry,
    /// `RangeStarts` maps range starts to their ends, and `DocumentTypeId` is the id the document
    /// was stored under.
    /// </summary>
    private sealed partial record PeerCorpusEntry(
        string DocumentId, string BatchId, string Type, byte[] TextUtf8,
        Dictionary<string, string> Answers, IReadOnlyList<FieldResult> Fields,
        bool ConfirmedAsWhole, bool NeedsReview = true, DocumentAnchors? Anchors = null,
        IReadOnlySet<string>? JoinedPrinted = null, IReadOnlyDictionary<string, string>? RangeStarts = null,
        string? DocumentTypeId = null)
    {
        /// <summary>
        /// True when this entry's text prints the value, or the value is one of the space-joined
        /// printings recorded for this entry.
        /// </summary>
        public bool PrintsValue(string value) =>
            PrintedIn(Text, value) || JoinedPrinted?.Contains(value) == true;

        /// <summary>The page text, decoded from UTF-8.</summary>
        public string Text => Encoding.UTF8.GetString(TextUtf8);

        /// <summary>Raw-bytes check that needs no decoding: does the page print these exact bytes?</summary>
        public bool Prints(byte[] utf8) =>
            TextUtf8.AsSpan().IndexOf(utf8) >= 0;
    }
}
