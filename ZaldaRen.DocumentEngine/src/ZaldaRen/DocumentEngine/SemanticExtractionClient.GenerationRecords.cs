using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// One lifetime of the SemanticReader: its operating-system process, the local
    /// transport that reaches that one process, and whether it was started with native
    /// acceleration. The three belong together and are never recombined by hand — a
    /// transport points at the port one specific process was given, so pairing a fresh
    /// transport with a stale process would be quietly wrong rather than loudly broken.
    /// <para>
    /// This is what lets one generation's death never be mistaken for the next one's
    /// health. The `.NET` HTTP pool is process-global and keys its connections by address
    /// rather than by process, so a process that restarts on the same port is reachable
    /// through the old process's dead connection until something closes it —
    /// <see cref="SemanticExtractionClient.RestartRuntimeAsync"/> closes it, for every
    /// generation at once, and this record is the thing that makes it possible to.
    /// </para>
    /// </summary>
    private sealed partial record RuntimeGeneration(
        long Number,
        Process Process,
        HttpClient Transport,
        bool UsesGpu,
        /// <summary>
        /// How many reading slots this process runs.
        /// </summary>
        int Slots)
    {
        /// <summary>
        /// How fast this process — on the hardware this host found — reads one scraped
        /// document, in characters a second, measured before this process was admitted.
        /// </summary>
        internal ReaderSpeed Speed { get; }
    }

    /// <summary>
    /// The load on a reader process the extraction balance reads: how many reading slots
    /// its process runs, how many asks it still holds (to send or waiting to return), and
    /// how many it has handled, the last ones weighted toward what it is doing now. A
    /// process that is not there — undefined or one that has not answered — is not part of
    /// the balance at all.
    /// </summary>
    internal sealed record ReaderLoad(int SlotsNow, int AsksInHand, int AsksRecent, double SecondsPerAsk);

    /// <summary>
    /// Pairs the gate with the generation it was taken for, so a caller releases that gate and uses
    /// that generation's transport even if a restart swaps in a newer generation meanwhile.
    /// </summary>
    private readonly record struct GatedRuntimeUse(SemaphoreSlim Gate, RuntimeGeneration Generation);

    /// <summary>
    /// Thrown when a document's extraction is built from more candidate document types
    /// than one runtime's structured-output grammar compiles at once — the candidate
    /// roster and every candidate's fields, together — and that document matched no
    /// single candidate. Reading against one candidate's claim alone fixes the roster at
    /// one, and `DocumentTypeSchema` then asks that claim its fields alone.
    /// </summary>
    internal sealed class SchemaTooLargeException(int types, int fields)
        : Exception(
            $"This job configures {types} document types with {fields} fields between them, " +
            $"which is more than can be read in one pass, and this document did not match any single one of them. " +
            $"Setting its type by hand lets it be read against that type alone.");

    /// <summary>
    /// The reply shape for a single document's classification, bound by System.Text.Json.
    /// </summary>
    private sealed record RawClassification(string DocumentType);

    /// <summary>
    /// The reply shape for classifying several documents in one ask; each entry carries its own
    /// number instead of relying on position.
    /// </summary>
    private sealed record RawDocumentTypeList(IReadOnlyList<RawNumberedClassification> Documents);

    /// <summary>
    /// DocumentNumber ties each reply entry back to the document it classifies, so entries can be
    /// matched regardless of the order the list comes back in.
    /// </summary>
    private sealed record RawNumberedClassification(int DocumentNumber, string DocumentType);

    /// <summary>
    /// The reply shape when the reader is asked for the list of document types it sees, not for one
    /// document's type.
    /// </summary>
    private sealed record RawDocumentTypeVocabulary(IReadOnlyList<string> DocumentTypes);

    /// <summary>
    /// A type with its subtype, for replies that classify at two levels rather than one.
    /// </summary>
    private sealed record RawDetailedClassification(string DocumentType, string DocumentSubtype);

    /// <summary>
    /// Either party may come back null, so callers must handle a reply that names a sender without
    /// a recipient, or neither.
    /// </summary>
    private sealed record RawDocumentParties(string? Sender, string? Recipient);

    private sealed partial record RawDetailedVocabulary(IReadOnlyList<RawDetailedClassification> DocumentTypes);
}
