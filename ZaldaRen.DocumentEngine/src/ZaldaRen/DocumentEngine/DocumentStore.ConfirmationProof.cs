using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private sealed partial record FreezeReadSet(
        JobDefinition Job,
        ExportJobSettings Settings,
        JobDestinationBinding? DestinationBinding,
        DestinationConnection DestinationConnection,
        string BatchId,
        IReadOnlyList<FreezeDocumentRead> Documents,
        IReadOnlyList<string> Blockers,
        string StateToken);

    private sealed partial record ConfirmationCandidateRead;

    /// <summary>
    ///     A document type as confirmation sees it, with its fields ordered by identity so a renamed or retyped field is
    ///     a different meaning whatever order the definition happens to be written in.
    /// </summary>
    private sealed record SealedTypeMeaning(
        string Id,
        string Name,
        string SemanticId,
        IReadOnlyList<SealedFieldMeaning> Fields)
    {
        /// <summary>
        /// Fields are sorted by ordinal Id, so the same fields written in a different order give an
        /// equal meaning. Any change to a field's id, name, semantic id, kind, required or multiple
        /// flag gives a different one.
        /// </summary>
        public static SealedTypeMeaning Of(JobDocumentTypeDefinition type) =>
            new(
                type.Id,
                type.Name,
                type.SemanticId,
                [
                    .. type.Fields.OrderBy(static field => field.Id, StringComparer.Ordinal)
                        .Select(static field => new SealedFieldMeaning(field.Id, field.Name, field.SemanticId, field.Kind,
                            field.Required, field.Multiple))
                ]);
    }

    private sealed record SealedFieldMeaning(
        string Id,
        string Name,
        string SemanticId,
        string Kind,
        bool Required,
        bool Multiple);

    /// <summary>
    ///     The meaning a document confirmation seals: the seal version, the document's type, the document itself and its
    ///     captured page files.
    /// </summary>
    private sealed record DocumentConfirmationMeaning(
        int SealVersion,
        SealedTypeMeaning DocumentType,
        DocumentResult Document,
        IReadOnlyList<DocumentConfirmationPageAsset> PageAssets);

    /// <summary>
    ///     A document confirmation with its captured page files held open for as long as the caller keeps the proof.
    /// </summary>
    private sealed class DocumentConfirmationProof : IDisposable
    {
        /// <summary>
        /// This form is never exposed. It is only used by Seals to recognise a confirmation
        /// recorded without page paths.
        /// </summary>
        private readonly string _fingerprintPathFree;
        /// <summary>
        /// The proof owns these streams and closes them in Dispose. While they are open the
        /// measured page files stay reachable through the same handles.
        /// </summary>
        private readonly IReadOnlyList<FileStream> _pins;

        public DocumentConfirmationProof(string documentId, string fingerprint, string fingerprintPathFree,
            string fingerprintWithPaths, IReadOnlyList<DocumentConfirmationPageAsset> pageAssets,
            IReadOnlyList<FileStream> pins)
        {
            _fingerprintPathFree = fingerprintPathFree;
            _pins = pins;
            DocumentId = documentId;
            Fingerprint = fingerprint;
            FingerprintWithPaths = fingerprintWithPaths;
            PageAssets = pageAssets;
        }

        public string DocumentId { get; }

        public string Fingerprint { get; }

        public string FingerprintWithPaths { get; }

        public IReadOnlyList<DocumentConfirmationPageAsset> PageAssets { get; }

        /// <summary>
        ///     Whether a confirmation recorded with <paramref name="sealedFingerprint" /> is this document, met under any
        ///     of its fingerprint forms.
        /// </summary>
        public bool Seals(string? sealedFingerprint) => SameConfirmationFingerprint(sealedFingerprint, Fingerprint)
                                                        || SameConfirmationFingerprint(sealedFingerprint,
                                                            _fingerprintPathFree)
                                                        || SameConfirmationFingerprint(sealedFingerprint,
                                                            FingerprintWithPaths);

        /// <summary>
        ///     Whether this document is the one the proof measured: the same identity, the same confirmation fingerprint,
        ///     and every pinned page file back to its measured length and content.
        /// </summary>
        public bool Matches(JobDefinition job, DocumentResult document, JsonSerializerOptions json)
        {
            // A proof is only ever valid for the document it was measured from. An id mismatch
            // fails before any hashing or file access.
            if (!DocumentId.Equals(document.Id, StringComparison.Ordinal))
            {
                return false;
            }

            // Runs three checks in order: the fingerprint is recomputed in its meaning form, it
            // must equal the stored Fingerprint, and the pinned page files must still hold their
            // measured length and SHA-256. A failed recompute returns false before any page file
            // is read.
            return TryComputeDocumentConfirmationFingerprint(job, document, PageAssets, json, out var fingerprint,
                       ConfirmationSealForm.Meaning) &&
                   SameConfirmationFingerprint(Fingerprint, fingerprint) &&
                   PinnedPagesUnchanged(_pins,
                       [.. PageAssets.Select(static asset => (asset.Bytes, asset.Sha256))]);
        }

        public void Dispose()
        {
            // Releases the pins in reverse order of acquisition. Disposing twice relies on
            // FileStream allowing repeated Dispose.
            for (var index = _pins.Count - 1; index >= 0; index--)
            {
                _pins[index].Dispose();
            }
        }
    }

    /// <summary>
    ///     Any number of confirmation proofs paired with the documents they came from, each held over the captured files
    ///     it measured. Every consumer pairs a proof with its document through <see cref="Proofs" />, so the bytes behind
    ///     a document are matched against that document's own proof. <see cref="Unavailable" /> reports how many input
    ///     documents had no proof.
    /// </summary>
    private sealed class DocumentConfirmationProofSet : IDisposable
    {
        private readonly IReadOnlyList<DocumentConfirmationProof> _proofs;

        public DocumentConfirmationProofSet(IReadOnlyList<DocumentConfirmationProof> proofs)
        {
            // The list is kept alongside the dictionary so disposal covers every proof in input
            // order, even when construction fails part-way.
            _proofs = proofs;
            var keyed = new Dictionary<string, DocumentConfirmationProof>(proofs.Count, StringComparer.Ordinal);
            foreach (var proof in proofs)
            {
                // Document identities are compared ordinally, so ids that differ only in case
                // count as distinct and do not collide.
                if (!keyed.TryAdd(proof.DocumentId, proof))
                {
                    // Disposes every proof passed in, not just those already keyed, so the page
                    // files they hold are released before the exception leaves the constructor.
                    // The caller gets no set to dispose.
                    DisposeAll();
                    throw new InvalidDataException(
                        "Two active documents share one identity, so their confirmation proofs cannot be matched safely.");
                }
            }

            // Assigned only after every id proved unique, so a set that is constructed always has
            // one proof per document id.
            Proofs = keyed;
        }

        /// <summary>Read-only document-identity index of the proofs.</summary>
        public IReadOnlyDictionary<string, DocumentConfirmationProof> Proofs { get; }

        /// <summary>Active documents for which no confirmation proof could be captured.</summary>
        public int Unavailable { get; init; }

        public void Dispose() => DisposeAll();

        private void DisposeAll()
        {
            // Disposes proofs last to first, mirroring the pin order inside each proof.
            for (var index = _proofs.Count - 1; index >= 0; index--)
            {
                _proofs[index].Dispose();
            }
        }
    }
}
