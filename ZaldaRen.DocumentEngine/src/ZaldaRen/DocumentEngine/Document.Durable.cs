/*
 * Checks a client's corrected copy of a document against the batch stored in SQLite before it is
 * saved. Batches are read either with their documents embedded in the header or as skeleton rows
 * plus full reads of only the requested documents, and a SHA-256 shape token is derived from what
 * was read. A submitted document must match the stored source identity, page order and page
 * content; only the opening page's boundary evidence may change, and only under a boundary
 * confirmation. Document-type fields are then settled: the stored decision usually wins, type
 * corrections and confirmations set the verified flag, and boundary splits, merges or undos reset
 * trust to provisional and force review. Large stored bodies can also be read ahead in one
 * snapshot into t_preread, behind a disposable scope.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The private journaled database adapter. The public DocumentEngine surface remains file-path first;
/// this adapter stages managed files beside the database and exposes only resulting records, diagnostics,
/// cancellation, and managed processing exceptions.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Reads, in one snapshot, the stored bodies of the named documents that are large by line-item
    /// count or page count, together with each body's journal stamp, and keeps them for the current
    /// thread. A body without a stamp, or one whose parse fails, is skipped. Returns null when nothing
    /// was kept; otherwise a scope that clears the kept bodies on Dispose.
    /// </summary>
    private IDisposable? PrereadLargeDocuments(string jobId, string batchId, IReadOnlyCollection<string> documentIds)
    {
        // An empty id list returns null before any database work, the same result as a call that
        // keeps nothing.
        if (documentIds.Count == 0)
        {
            return null;
        }

        // The ids travel as one JSON array parameter that json_each expands inside the query, so
        // the SQL text stays the same for any number of ids.
        string ids = JsonSerializer.Serialize(documentIds, _json);
        // Bodies and their stamps are read through one snapshot delegate, so every stamp belongs
        // to the same database state as the body read with it.
        var rows = ReadSnapshot(
            delegate (SqliteConnection connection, SqliteTransaction transaction)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Only active rows of this job and batch are returned; an id listed twice
                    // still yields one row, because IN tests membership rather than joining.
                    command.CommandText = """
                                SELECT document_id, document_json FROM batch_documents
                                WHERE job_id = $jobId AND batch_id = $batchId AND workflow_state = 'active'
                                  AND document_id IN (SELECT value FROM json_each($ids))
                                  AND (line_item_count >= $lines OR page_count >= $pages);
                                """;
                    command.Parameters.AddWithValue("$jobId", jobId);
                    command.Parameters.AddWithValue("$batchId", batchId);
                    command.Parameters.AddWithValue("$ids", ids);
                    // A body qualifies by either its line-item count or its page count.
                    command.Parameters.AddWithValue("$lines", 1000);
                    // Worked example: a body with 1000 line items and 3 pages qualifies, as does
                    // one with 10 line items and 100 pages; one with 999 line items and 99 pages
                    // does not.
                    command.Parameters.AddWithValue("$pages", 100);
                    var bodies = new List<(string DocumentId, string BodyJson)>();
                    // The reader is drained and disposed before any stamp lookup, so the stamp
                    // queries below run on the connection with no reader still open.
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            bodies.Add((reader.GetString(0), reader.GetString(1)));
                        }
                    }

                    // Each stamp lookup reuses the snapshot's connection and transaction; a null
                    // stamp is carried through so the loop below can drop that row.
                    return bodies.Select((row) => (row.DocumentId, row.BodyJson, StampHash: DocumentJournalStamp(connection, transaction, jobId, row.DocumentId))).ToList();
                }
            }
        );

        // A document without a journal stamp is never kept.
        var preread = new Dictionary<(string BatchId, string DocumentId), (string PageSetHash, DocumentResult Body)>();
        foreach ((string documentId, string bodyJson, string? stampHash) in rows)
        {
            if (stampHash == null)
            {
                continue;
            }

            DocumentResult? document;
            try
            {
                // Only JsonException is caught here; any other exception from the parse leaves the
                // method before t_preread is assigned.
                document = JsonSerializer.Deserialize<DocumentResult>(bodyJson, _json);
            }
            catch (JsonException)
            {
                continue;
            }

            // A null body counts as a failed parse and is left out.
            if (document != null)
            {
                // A kept body is prepared with PrepareLineChecks before it is stored, and the key
                // pairs this batch id with the document id, so a repeated document id overwrites
                // the earlier entry.
                ReviewState.PrepareLineChecks([document], default);
                preread[(batchId, documentId)] = (stampHash, document);
            }
        }

        // Returning null here leaves t_preread as this call found it.
        if (preread.Count == 0)
        {
            return null;
        }

        // The field is assigned only after every row has been handled, so a failure part-way
        // through never publishes a partial dictionary.
        t_preread = preread;
        // The caller owns the returned scope and must dispose it to clear the kept bodies.
        return new PrereadScope();
    }

    /// <summary>
    /// Narrows each teaching set to the documents being confirmed whose corresponding teaching flag is set.
    /// Returns the sets unchanged (the same tuple) when none of the documents is being confirmed.
    /// </summary>
    private static (IReadOnlySet<int> Fields, IReadOnlySet<int> Tables, IReadOnlySet<int> Boundaries) KeepConfirmedTeachingRequests(
        IReadOnlyList<DocumentResult> documents, IReadOnlySet<int> fields, IReadOnlySet<int> tables, IReadOnlySet<int> boundaries,
        IReadOnlySet<string> beingConfirmedDocumentIds)
    {
        // The three sets hold positions in documents, so confirmed holds the positions, not the
        // ids, of the documents being confirmed.
        int[] confirmed = Enumerable.Range(0, documents.Count)
            .Where((i) => beingConfirmedDocumentIds.Contains(documents[i].Id))
            .ToArray();
        // Worked example: documents [A, B, C] with only B being confirmed gives confirmed = [1];
        // fields {0, 1}, with B's field flag set, narrows to {1}.
        if (confirmed.Length == 0)
        {
            // Nothing being confirmed returns the caller's original set instances, not copies.
            return (fields, tables, boundaries);
        }

        return (Keep(fields, (document) => document.FieldTeachingRequested),
            Keep(tables, (document) => document.TableTeachingRequested),
            Keep(boundaries, (document) => document.BoundaryTeachingRequested));

        // confirmed.Contains runs first, so documents[i] is read only for positions that came from
        // documents, and a set index outside the list is dropped without an exception.
        IReadOnlySet<int> Keep(IReadOnlySet<int> set, Func<DocumentResult, bool> requested) =>
            set.Where((i) => confirmed.Contains(i) && requested(documents[i])).ToHashSet();
    }

    /// <summary>
    /// Returns null, with usedSkeletons false and an empty shapeToken, when the batch row is
    /// missing or its JSON is null. With embedded documents the token hashes the whole hydrated
    /// batch; otherwise it hashes the header plus skeleton layout, and only requested documents are
    /// replaced by full stored rows, setting usedSkeletons.
    /// </summary>
    private ProcessResult? ReadBatchForCorrections(SqliteTransaction transaction, string jobId, string batchId, IReadOnlySet<string> requestedDocumentIds, out bool usedSkeletons, out byte[] shapeToken)
    {
        usedSkeletons = false;
        // The outputs are set first so every early return hands back defined values.
        shapeToken = [];
        using SqliteCommand command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT result_json FROM batches WHERE job_id=$jobId AND batch_id=$batchId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        // A missing row, or a result_json that is not a string, ends the read with null.
        if (command.ExecuteScalar() is not string json)
        {
            return null;
        }

        // JSON text "null" deserializes to null and is treated like a missing batch.
        if (JsonSerializer.Deserialize<ProcessResult>(json, _json) is not { } header)
        {
            return null;
        }
        GatePhases.MarkCurrent("batch-header");

        if (header.Documents.Count > 0)
        {
            // Embedded path: HydrateBatch runs inside the caller's transaction, and its result is
            // what both the token and the return value use.
            ProcessResult embedded = HydrateBatch(header, _connection, transaction);
            shapeToken = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(embedded, _json));

            return embedded;
        }

        (List<DocumentResult> hydrated, byte[] layoutBytes) = KeptDocumentSkeletons(transaction, jobId, batchId);
        // The skeleton count is checked against the batch's promised count before the token is
        // derived, so a short skeleton list cannot yield a token.
        VerifyPromisedDocumentCount(_connection, transaction, batchId, hydrated.Count);
        GatePhases.MarkCurrent("kept-skeletons");
        byte[] headerBytes = JsonSerializer.SerializeToUtf8Bytes(header, _json);
        // The header's document list is empty on this path, so the layout bytes appended after it
        // carry the per-document shape into the hash.
        byte[] shapeInput = [.. headerBytes, .. layoutBytes];
        shapeToken = SHA256.HashData(shapeInput);
        GatePhases.MarkCurrent("shape-hash");
        // A requested id absent from the skeletons is ignored; a present one with no readable
        // stored row throws rather than leaving a skeleton in place.
        for (int i = 0; i < hydrated.Count; i++)
        {
            if (requestedDocumentIds.Contains(hydrated[i].Id))
            {
                hydrated[i] = ReadSingleStoredDocument(jobId, batchId, hydrated[i].Id, transaction) ?? throw new InvalidDataException("That document has no readable stored row.");
            }
        }
        GatePhases.MarkCurrent("requested-documents");

        usedSkeletons = true;
        // The stored header is kept whole, with only its document list replaced.
        return header with { Documents = hydrated };
    }

    private long ReadCorrectionDataVersion(SqliteTransaction transaction)
    {
        using SqliteCommand command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA data_version;";

        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A single-document variant that runs without a transaction and derives no shape token;
    /// usedSkeletons is true only when skeleton rows were read.
    /// </summary>
    private ProcessResult? ReadBatchForSingleCorrection(string jobId, string batchId, string documentId, out bool usedSkeletons)
    {
        usedSkeletons = false;
        using SqliteCommand command = _connection.CreateCommand();
        command.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId AND batch_id = $batchId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);

        if (command.ExecuteScalar() is not string json ||
            JsonSerializer.Deserialize<ProcessResult>(json, _json) is not { } header)
        {
            return null;
        }

        if (header.Documents.Count > 0)
        {
            // Embedded documents are hydrated without a transaction here, unlike the
            // correction-batch path.
            return HydrateBatch(header, _connection, null);
        }

        List<DocumentResult> documents = ReadDocumentSkeletons(_connection, null, batchId);
        VerifyPromisedDocumentCount(_connection, null, batchId, documents.Count);
        // The target is found by ordinal, case-sensitive id comparison.
        int documentIndex = documents.FindIndex((document) => document.Id.Equals(documentId, StringComparison.Ordinal));
        if (documentIndex < 0)
        {
            // A missing batch returns null, but a missing document in a present batch throws.
            throw new InvalidDataException("That document no longer exists in the batch.");
        }

        // One member's correction loads ONE member, never the batch.
        documents[documentIndex] = ReadSingleStoredDocument(jobId, batchId, documentId, null) ?? throw new InvalidDataException("That document has no readable stored row.");
        usedSkeletons = true;

        return header with { Documents = documents };
    }

    // A correction submits a structured DocumentResult computed from the client's copy of the document. The
    // engine's page data (page geometry/OCR, images, and the source identity the client never
    // knew) must come from the stored record, never the client. Source identity is compared rather
    // than silently overwritten: the client can echo it verbatim, so a mismatch means the copy belongs to a
    // different file and saving it would misdirect provenance.
    private DocumentResult PreserveAuthoritativePageContent(DocumentResult stored, DocumentResult submitted, bool allowOpeningBoundaryReview)
    {
        // Names and paths compare ordinally, and a null path list equals only another null path
        // list.
        if (!string.Equals(stored.SourceName, submitted.SourceName, StringComparison.Ordinal) ||
            !string.Equals(stored.SourcePath, submitted.SourcePath, StringComparison.Ordinal) ||
            !NullableStringSequenceEqual(stored.SourcePaths, submitted.SourcePaths))
        {
            throw new InvalidDataException("The document's stored source identity changed. Reload the document before saving this correction.");
        }

        // The counts must match first, because the loop below pairs stored and submitted pages by
        // position.
        if (stored.Pages.Count != submitted.Pages.Count)
        {
            throw new InvalidDataException("The document's stored page set changed. Reload the document before saving this correction.");
        }

        // Both lists must be free of repeated page numbers and in the same order; stored [1, 2, 3]
        // against submitted [1, 3, 2] throws.
        if (stored.Pages.Select((page) => page.Number).Distinct().Count() != stored.Pages.Count ||
            submitted.Pages.Select((page) => page.Number).Distinct().Count() != submitted.Pages.Count ||
            !stored.Pages.Select((page) => page.Number).SequenceEqual(submitted.Pages.Select((page) => page.Number)))
        {
            throw new InvalidDataException("The document's stored pages were lost, duplicated, or reordered. Reload the document before saving this correction.");
        }

        var preservedPages = new List<PageResult>(stored.Pages.Count);
        for (int i = 0; i < stored.Pages.Count; i++)
        {
            PageResult persisted = stored.Pages[i];
            PageResult edited = submitted.Pages[i];
            // Only the page at position 0 may carry an edited boundary review, and only when the
            // caller allows it.
            bool allowsOpeningBoundaryReview = allowOpeningBoundaryReview && i == 0;
            // Worked example: 0.5 passes; 1.2, -0.1, NaN or infinity throws.
            if (allowsOpeningBoundaryReview && (
                double.IsNaN(edited.BoundaryConfidence) ||
                double.IsInfinity(edited.BoundaryConfidence) ||
                edited.BoundaryConfidence < 0 ||
                edited.BoundaryConfidence > 1))
            {
                throw new InvalidDataException("A boundary confidence must be a number from zero through one.");
            }

            // On every other page the boundary fields must match exactly; null reasons and an
            // empty reason list compare as equal.
            if (!allowsOpeningBoundaryReview &&
                (persisted.BoundaryConfidence != edited.BoundaryConfidence ||
                !(persisted.BoundaryReasons ?? []).SequenceEqual(
                    edited.BoundaryReasons ?? [],
                    StringComparer.Ordinal)))
            {
                throw new InvalidDataException($"Page {persisted.Number}'s boundary review changed outside a boundary confirmation.");
            }

            // The stored boundary fields are copied onto the edit so that the text comparison
            // below ignores them and catches every other difference.
            PageResult comparableEdit = edited with
            {
                BoundaryConfidence = persisted.BoundaryConfidence,
                BoundaryReasons = persisted.BoundaryReasons
            };
            bool unchanged;
            try
            {
                // The whole page is compared as serialized JSON under the store's options, so any
                // differing property, including OCR, images or geometry, fails the check.
                unchanged = JsonSerializer.Serialize(persisted, _json)
                .Equals(JsonSerializer.Serialize(comparableEdit, _json), StringComparison.Ordinal);
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException)
            {
                // These three serializer exception kinds are rethrown as InvalidDataException
                // naming the page.
                throw new InvalidDataException($"Page {persisted.Number} contains an invalid native page value.", exception);
            }

            if (!unchanged)
            {
                throw new InvalidDataException($"Page {persisted.Number}'s stored OCR, image, geometry, or source content changed. Reload the document before saving this correction.");
            }

            // The stored page is kept and only its boundary fields may take the edited values.
            preservedPages.Add(persisted with
            {
                // The client may review the opening per-page boundary evidence; no other write
                // path may introduce a boundary review that the document gate can then accept.
                BoundaryConfidence = allowsOpeningBoundaryReview ? edited.BoundaryConfidence : persisted.BoundaryConfidence,
                BoundaryReasons = allowsOpeningBoundaryReview ? (edited.BoundaryReasons ?? []) : (persisted.BoundaryReasons ?? [])
            });
        }

        // Source identity and pages always come from the stored record, and Capture is cleared on
        // every corrected document.
        return submitted with
        {
            SourceName = stored.SourceName,
            SourcePath = stored.SourcePath,
            SourcePaths = stored.SourcePaths,
            Pages = preservedPages,
            Capture = null
        };
    }

    /// <summary>
    /// Null equals only null; otherwise both lists must hold the same strings in the same order,
    /// compared ordinally.
    /// </summary>
    private static bool NullableStringSequenceEqual(IReadOnlyList<string>? left, IReadOnlyList<string>? right) =>
        left is null ? right is null : right is not null && left.SequenceEqual(right, StringComparer.Ordinal);

    /// <summary>
    /// Matches each submitted document by id to the stored batch. Matched ones take the
    /// stored-versus-submitted path; unmatched ones take the no-stored-row path. A document counts
    /// as structurally changed only when the correction is a split, merge or undo and its id is in
    /// changedDocumentIds; a null list marks none.
    /// </summary>
    private ProcessResult ReconcileSubmittedDocumentTypeAuthority(
        string jobId, ProcessResult submitted, CorrectionInput correction, IReadOnlyCollection<string>? changedDocumentIds, ProcessResult? durableBatch = null)
    {
        // Use the caller's batch snapshot when given; otherwise load the stored batch.
        ProcessResult? current = durableBatch ?? GetBatch(jobId, submitted.BatchId);
        if (current is null)
        {
            // Without a stored batch, every submitted document is handled as having no stored row.
            return submitted with { Documents = [.. submitted.Documents.Select((document) => ReconcileUnownedDocumentTypeAuthority(document, [correction]))] };
        }
        // ToDictionary throws if the stored batch holds two documents with the same id.
        var storedById = current.Documents.ToDictionary((document) => document.Id, StringComparer.Ordinal);
        bool structural = IsStructuralBoundaryCorrection(correction);
        var structuralTargetIds = structural && changedDocumentIds is not null
            ? changedDocumentIds.ToHashSet(StringComparer.Ordinal)
            : null;
        // The type-identity lookup is passed as a function and is invoked only when a confirmation
        // meets a changed type name.
        Func<LearnedTypeNames> typeIdentities = TypeIdentitiesOf(jobId);
        return submitted with
        {
            Documents = [.. submitted.Documents.Select((document) =>
            {
                DocumentResult reconciled = storedById.TryGetValue(document.Id, out DocumentResult? stored)
                    ? ReconcileSubmittedDocumentTypeAuthority(stored, document, [correction], structural && structuralTargetIds is not null && structuralTargetIds.Contains(document.Id), typeIdentities)
                    : ReconcileUnownedDocumentTypeAuthority(document, [correction]);
                return reconciled;
            })]
        };
    }

    // A document without a stored row: any learned table use it carries is cleared, and its type
    // is taken as verified only when a correction names its type.
    private static DocumentResult ReconcileUnownedDocumentTypeAuthority(DocumentResult submitted, IReadOnlyList<CorrectionInput> corrections)
    {
        // With no stored body, every line item loses its learning experiment and export reader
        // identity.
        submitted = ReconcileTableLearningUse(null, submitted);
        // For a document without a stored row, either a type correction or a type confirmation
        // aimed at its id marks the type verified and clears its learned type evidence.
        if (corrections.Any((correction) => correction.TargetId.Equals(submitted.Id, StringComparison.Ordinal) &&
            (correction.Kind.Equals("document-type-correction", StringComparison.OrdinalIgnoreCase) ||
            correction.Kind.Equals("document-type-verified", StringComparison.OrdinalIgnoreCase))))
        {
            return submitted with { DocumentTypeVerified = true, DocumentTypeSource = null, ReaderTypeName = null, DocumentTypeExampleSupport = 0, DocumentTypeMatchingCues = null, DocumentTypeTrust = DocumentTypeTrustLevel.Unspecified };
        }

        // Otherwise any claimed example support or trust is only provisional and sends the document to review.
        bool consultation = submitted.DocumentTypeExampleSupport > 0 || submitted.DocumentTypeTrust != DocumentTypeTrustLevel.Unspecified;
        // Worked example: example support 3 and trust Unspecified make consultation true, so trust
        // becomes Provisional and NeedsReview is set; a document that merely claimed to be
        // verified is also sent to review.
        return submitted with { DocumentTypeVerified = false, DocumentTypeTrust = consultation ? DocumentTypeTrustLevel.Provisional : DocumentTypeTrustLevel.Unspecified, NeedsReview = submitted.NeedsReview || submitted.DocumentTypeVerified || consultation };
    }

    private static DocumentResult ReconcileSubmittedDocumentTypeAuthority(
        DocumentResult stored, DocumentResult submitted, IReadOnlyList<CorrectionInput> corrections, bool structuralMutation,
        Func<LearnedTypeNames>? typeIdentities = null)
    {
        // Order of cases: a structural change wins over a type correction, a type correction over
        // a confirmation, and with none of them the stored decision is kept.
        if (structuralMutation)
        {
            return ClearDocumentTypeTrustForBoundary(submitted, stored);
        }

        bool correctingType = corrections.Any((correction) => correction.TargetId.Equals(submitted.Id, StringComparison.Ordinal) &&
            correction.Kind.Equals("document-type-correction", StringComparison.OrdinalIgnoreCase));
        // A type correction keeps no learned table use from the stored body.
        submitted = ReconcileTableLearningUse(correctingType ? null : stored, submitted);
        if (correctingType)
        {
            // The original prediction keeps the earliest stored values: a stored type with no
            // recorded original prediction becomes that original prediction.
            DocumentResult record = submitted with
            {
                DocumentTypeVerified = true, DocumentTypeSource = null, ReaderTypeName = null,
                DocumentTypeOriginalPrediction = stored.DocumentTypeOriginalPrediction ?? stored.DocumentType,
                DocumentTypeOriginalConfidence = stored.DocumentTypeOriginalConfidence ?? stored.DocumentTypeConfidence,
                DocumentTypeExampleSupport = 0,
                DocumentTypeMatchingCues = null,
                DocumentTypeTrust = DocumentTypeTrustLevel.Unspecified
            };
            return record;
        }
        bool confirmingVerifiedType = corrections.Any((correction) => correction.TargetId.Equals(submitted.Id, StringComparison.Ordinal) &&
            correction.Kind.Equals("document-type-verified", StringComparison.OrdinalIgnoreCase));
        if (confirmingVerifiedType)
        {
            // A different name is accepted only when it is the current name of the stored type's identity;
            // anything else means the type changed before this confirmation.
            if (!string.Equals((submitted.DocumentType ?? "").Trim(), (stored.DocumentType ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // With no identity lookup, or when it finds nothing for the stored type, the
                // confirmation throws below.
                if (typeIdentities?.Invoke().TypeOf(stored.DocumentType ?? "", stored.DocumentTypeId) is { } narration)
                {
                    (string typeId, string typeName) = narration;
                    // Both the submitted name and the submitted type id must equal the identity's
                    // current values.
                    if (typeName.Trim().Equals((submitted.DocumentType ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(submitted.DocumentTypeId, typeId, StringComparison.Ordinal))
                    {
                        // The stored decision is kept, with only the name and id moved to the
                        // identity's current values and the type marked verified.
                        return PreserveStoredDocumentTypeDecision(stored, submitted) with
                        {
                            DocumentType = typeName,
                            DocumentTypeId = typeId,
                            DocumentTypeVerified = true
                        };
                    }
                }
                throw new InvalidOperationException(
                    $"The document's type changed to \"{stored.DocumentType}\" before \"{submitted.DocumentType}\" was confirmed. Reopen the document and try again.");
            }
        }

        // Without a correction or confirmation, the verified flag is the stored one, never the
        // client's.
        DocumentResult preservedDecision = PreserveStoredDocumentTypeDecision(stored, submitted);
        return confirmingVerifiedType ? preservedDecision with { DocumentTypeVerified = true } : preservedDecision;
    }

    // A submitted line item keeps its learning experiment and export reader identity only when it is
    // otherwise identical to the stored row with the same, unique index; all others lose them.
    private static DocumentResult ReconcileTableLearningUse(DocumentResult? stored, DocumentResult submitted)
    {
        // Only stored rows whose row number appears exactly once can serve as originals; repeated
        // numbers give no original.
        var originals = (stored?.LineItems ?? Array.Empty<LineItemRow>())
            .GroupBy((row) => row.RowNumber).Where((group) => group.Count() == 1)
            .ToDictionary((group) => group.Key, (group) => group.Single());
        // Row numbers repeated in the submission are excluded, so every copy of a repeated number
        // loses its learning fields.
        HashSet<int> unique = submitted.LineItems.GroupBy((row) => row.RowNumber).Where((group) => group.Count() == 1).Select((group) => group.Key).ToHashSet();
        return submitted with
        {
            LineItems = [.. submitted.LineItems.Select((row) =>
                originals.TryGetValue(row.RowNumber, out LineItemRow? original) &&
                row == original with { LearningExperimentId = row.LearningExperimentId, ExportReaderIdentity = row.ExportReaderIdentity } &&
                original.LearningExperimentId == row.LearningExperimentId &&
                original.ExportReaderIdentity == row.ExportReaderIdentity &&
                unique.Contains(row.RowNumber)
                    ? row
                    : row with { LearningExperimentId = null, ExportReaderIdentity = null })]
        };
    }

    /// <summary>
    /// Every type-decision field is copied from the stored body, so a client cannot raise trust,
    /// support or verification through the round trip.
    /// </summary>
    private static DocumentResult PreserveStoredDocumentTypeDecision(DocumentResult stored, DocumentResult submitted)
    {
        // The stored document-type decision wins over whatever the client round trip carried.
        return submitted with
        {
            DocumentType = stored.DocumentType,
            DocumentTypeConfidence = stored.DocumentTypeConfidence,
            DocumentTypeVerified = stored.DocumentTypeVerified,
            DocumentTypeId = stored.DocumentTypeId,
            DocumentTypeSchemaVersion = stored.DocumentTypeSchemaVersion,
            DocumentTypeSource = stored.DocumentTypeSource,
            ReaderTypeName = stored.ReaderTypeName,
            DocumentTypeOriginalPrediction = stored.DocumentTypeOriginalPrediction,
            DocumentTypeOriginalConfidence = stored.DocumentTypeOriginalConfidence,
            DocumentTypeExampleSupport = stored.DocumentTypeExampleSupport,
            DocumentTypeMatchingCues = stored.DocumentTypeMatchingCues,
            DocumentTypeTrust = KnownDocumentTypeTrustOrProvisional(stored.DocumentTypeTrust),
            TypeShapeAgreement = stored.TypeShapeAgreement
        };
    }

    // A stored trust value outside the defined members is treated as provisional.
    private static DocumentTypeTrustLevel KnownDocumentTypeTrustOrProvisional(DocumentTypeTrustLevel trust) =>
        Enum.IsDefined(trust)
            ? trust
            : DocumentTypeTrustLevel.Provisional;

    /// <summary>
    /// A changed member set loses verification, learned cues, example support and per-row learning
    /// fields, and is sent to review with provisional trust.
    /// </summary>
    private static DocumentResult ClearDocumentTypeTrustForBoundary(DocumentResult submitted, DocumentResult? stored)
    {
        var reset = submitted with
        {
            DocumentTypeVerified = false,
            DocumentTypeSource = "operator boundary correction",
            ReaderTypeName = null,
            DocumentTypeOriginalPrediction = stored?.DocumentTypeOriginalPrediction ?? stored?.DocumentType ?? submitted.DocumentTypeOriginalPrediction ?? submitted.DocumentType,
            DocumentTypeOriginalConfidence = stored?.DocumentTypeOriginalConfidence ?? (stored is null ? submitted.DocumentTypeOriginalConfidence ?? submitted.DocumentTypeConfidence : stored.DocumentTypeConfidence),
            DocumentTypeExampleSupport = 0,
            DocumentTypeMatchingCues = null,
            // A changed member set gets a fresh agreement claim, never the stored one.
            TypeShapeAgreement = null,
            DocumentTypeTrust = DocumentTypeTrustLevel.Provisional,
            LineItems = [.. submitted.LineItems.Select((row) => row with { LearningExperimentId = null, ExportReaderIdentity = null })],
            NeedsReview = true
        };
        return reset;
    }

    /// <summary>
    /// Only these three kinds change which pages form a document; the comparison ignores case.
    /// </summary>
    private static bool IsStructuralBoundaryCorrection(CorrectionInput correction) =>
        correction.Kind.Equals("boundary-split", StringComparison.OrdinalIgnoreCase) ||
        correction.Kind.Equals("boundary-merge", StringComparison.OrdinalIgnoreCase) ||
        correction.Kind.Equals("boundary-undo", StringComparison.OrdinalIgnoreCase);

    // Review acceptance is an explicit page confirmation: a correction naming boundary-verified is a
    // review of the opening page's boundary.
    private static bool IsBoundaryReviewCorrection(CorrectionInput correction) =>
        correction.Kind.Equals("boundary-verified", StringComparison.OrdinalIgnoreCase);

}
