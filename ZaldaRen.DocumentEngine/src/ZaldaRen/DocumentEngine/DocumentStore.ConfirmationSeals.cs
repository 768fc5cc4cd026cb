/*
 * Decides whether a reviewed document may be confirmed, seals a confirmation by hashing each page
 * image and fingerprinting the document in three forms, records the artifact hashes a filesystem
 * delivery has written, and checks local export readiness. ConfirmationSealRefusal is a pure gate
 * that returns the first refusal sentence. TryCaptureDocumentConfirmationProof opens and hashes
 * the page files, feeds the resulting page assets to TryComputeDocumentConfirmationFingerprint,
 * and hands the still-open streams to the proof. Delivered hashes live in an effect's receipt JSON
 * under DeliveredArtifactsProperty: RecordFilesystemArtifactDelivered writes them inside a
 * transaction, and ParseDeliveredArtifacts reads them back. InspectLocalExportEligibility repeats
 * one inspection up to three times while the store keeps changing.
 */
using System.Data;
using System.Dynamic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics;
using SkiaSharp;
namespace ZaldaRen.DocumentEngine;
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns the first failing check as a sentence for the user, or null when all checks pass, so
    /// the order of the checks decides which problem is reported.
    /// </summary>
    private static string? ConfirmationSealRefusal(DocumentResult document, JobDocumentTypeDefinition schema)
    {
        if (!document.DocumentTypeVerified)
        {
            return "Confirm the document type before confirming the document.";
        }
        // A field counts as captured when CanonicalValue, or Value when CanonicalValue is null, is
        // non-blank. A CanonicalValue of "" with a Value of "12" therefore counts as blank and
        // needs no confirmation. The Document type field is exempt because DocumentTypeVerified
        // was already checked above.
        if (document.Fields.Any(field =>
                !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(field.CanonicalValue ?? field.Value) &&
                !field.Verified))
        {
            return "Confirm every captured value before confirming the document.";
        }
        if (ReviewState.HasMissingRequiredValue(document, schema))
        {
            return "Fill every required value before confirming the document.";
        }
        if (ReviewState.HasUnresolvedArithmetic(document))
        {
            return "Resolve the line-item arithmetic before confirming the document.";
        }
        if (document.LineItems.Any(row => !row.Verified))
        {
            return "Confirm every visible line item with the document.";
        }
        // A NotReadReason on the document itself or on any single page blocks confirmation.
        if (!string.IsNullOrWhiteSpace(document.NotReadReason) ||
            document.Pages.Any(page => !string.IsNullOrWhiteSpace(page.NotReadReason)))
        {
            return "A page that was not read cannot be confirmed for export.";
        }
        return null;
    }
    /// <summary>
    /// Returns null only when failIfUnavailable is false and either the type is unknown or an IO or
    /// access failure occurred. With failIfUnavailable true, both cases throw InvalidDataException
    /// instead.
    /// </summary>
    private DocumentConfirmationProof? TryCaptureDocumentConfirmationProof(
        JobDefinition job,
        DocumentResult document,
        bool failIfUnavailable)
    {
        if (TypeOf(job, document) is null)
        {
            if (failIfUnavailable)
            {
                throw new InvalidDataException("Choose a document type before confirming the document.");
            }
            return null;
        }
        // Streams opened so far. Every failing exit disposes them, while a successful one passes
        // them into the proof still open.
        var pageLeaves = new List<FileStream>(document.Pages.Count);
        try
        {
            var pageAssets = new List<DocumentConfirmationPageAsset>(document.Pages.Count);
            // Pages are hashed in page-number order, which is the order
            // TryComputeDocumentConfirmationFingerprint requires of the assets.
            foreach (var page in document.Pages.OrderBy(item => item.Number))
            {
                // A missing preview path is raised as FileNotFoundException so it takes the IO
                // route below. On the no-fail route that route returns null without logging.
                if (string.IsNullOrWhiteSpace(page.PreviewPath))
                {
                    throw new FileNotFoundException();
                }
                FileStream leaf;
                try
                {
                    // Each page file is opened with a 536870912-byte bound, and a callback that
                    // hands the preview path to the test hook.
                    leaf = FileSystemExportAdapter.OpenBoundedPhysicalFileForRead(
                        page.PreviewPath,
                        536870912L,
                        () => BeforeConfirmationPageLeafOpenForTests?.Invoke(page.PreviewPath));
                }
                catch (InvalidDataException invalid)
                {
                    // Rewrapping as IOException sends this failure to the refusal-or-null handler.
                    // Left as InvalidDataException, it would reach the bare catch and propagate.
                    throw new IOException("A page image could not be opened to seal its confirmation.", invalid);
                }
                pageLeaves.Add(leaf);
                // The length is compared before and after hashing, so a file that grows or shrinks
                // during the hash is rejected.
                var before = leaf.Length;
                // The stream was just opened, so HashData reads the whole file, giving 64
                // lowercase hex characters.
                var sha256 = Convert.ToHexString(SHA256.HashData(leaf)).ToLowerInvariant();
                if (leaf.Length != before)
                {
                    throw new IOException($"Page {page.Number} changed while its confirmation was being proved.");
                }
                pageAssets.Add(new(page.Number, before, sha256));
            }
            // All three forms hash the same page assets. A false from any of them means no type
            // was found or the assets do not line up with the pages.
            if (!TryComputeDocumentConfirmationFingerprint(
                    job,
                    document,
                    pageAssets,
                    _json,
                    out var fingerprint,
                    ConfirmationSealForm.Meaning) ||
                !TryComputeDocumentConfirmationFingerprint(
                    job,
                    document,
                    pageAssets,
                    _json,
                    out var compatibilityFingerprint,
                    ConfirmationSealForm.PathFree) ||
                !TryComputeDocumentConfirmationFingerprint(
                    job,
                    document,
                    pageAssets,
                    _json,
                    out var pathFingerprint,
                    ConfirmationSealForm.WithPaths))
            {
                throw new InvalidDataException("Choose a document type before confirming the document.");
            }
            return new DocumentConfirmationProof(
                document.Id,
                fingerprint,
                compatibilityFingerprint,
                pathFingerprint,
                pageAssets,
                pageLeaves);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            foreach (var leaf in pageLeaves)
            {
                leaf.Dispose();
            }
            // Stop-line diagnosis: leave the original cause's class and
            // native error trail in the log.
            if (failIfUnavailable || error is not (FileNotFoundException or DirectoryNotFoundException))
            {
                LogSealCause(failIfUnavailable ? "confirm-refused" : "no-seal", error);
            }
            if (failIfUnavailable)
            {
                // Keep the cause inside the refusal now that it is logged:
                // the class and native code say why this page was refused,
                // which the fixed sentence alone cannot.
                throw new InvalidDataException(DocumentConfirmationRefusal, error);
            }
            return null;
        }
        catch
        {
            foreach (var leaf in pageLeaves)
            {
                leaf.Dispose();
            }

            throw;
        }
    }

    // Writes the cause chain of one declined proof to the diagnostic log,
    // from the failing exception outward. outcome names which place left no
    // seal (no-seal: the list route) / which seal request refused the
    // document (confirm-refused). Nothing else is written.
    private static void LogSealCause(string outcome, Exception error)
    {
        var depth = 0;
        // At most four levels are logged, depths 0 to 3. An IOException wrapping an
        // InvalidDataException writes two lines: cause 0 and cause 1.
        for (Exception? cause = error; cause is not null && depth < 4; cause = cause.InnerException, depth++)
        {
            // A Win32Exception contributes its native error code, and any other exception its
            // HResult.
            var code = cause is System.ComponentModel.Win32Exception native
                ? native.NativeErrorCode
                : cause.HResult;
            string? site = null;
            // When TargetSite is null, site stays null and is passed as such.
            if (cause.TargetSite is { } method)
            {
                site = $"{method.DeclaringType?.Name}.{method.Name}";
            }
            // HResult stays a signed decimal.
            EngineLog.Write(
                $"Confirmation seal unavailable ({EngineLogTerm.Word(outcome)}): cause {depth} {EngineLogTerm.Kind(cause)} at {EngineLogTerm.Method(site, null)} code={code}.");
        }
    }

    /// <summary>
    /// On false the fingerprint is empty. The page numbers of the assets must equal the document's
    /// sorted page numbers in order, so pages 1, 2, 3 need assets 1, 2, 3, and assets 1, 3 or 2, 1,
    /// 3 fail.
    /// </summary>
    private static bool TryComputeDocumentConfirmationFingerprint(
        JobDefinition job,
        DocumentResult document,
        IReadOnlyList<DocumentConfirmationPageAsset> pageAssets,
        JsonSerializerOptions json,
        out string fingerprint,
        ConfirmationSealForm form = ConfirmationSealForm.Meaning)
    {
        fingerprint = string.Empty;
        var schema = TypeOf(job, document);
        if (schema is null
            || pageAssets.Count != document.Pages.Count
            || !pageAssets.Select(value => value.PageNumber).SequenceEqual(document.Pages.OrderBy(page => page.Number).Select(page => page.Number)))
        {
            return false;
        }

        // Only the WithPaths form keeps file paths. Every form clears ConfirmedAsWhole,
        // FlaggedAfterExport and the evidence word indexes, so changes to those never change a
        // fingerprint.
        var semanticMeaning = (form == ConfirmationSealForm.WithPaths ? document : WithoutPaths(document))
            with
            {
                ConfirmedAsWhole = false,
                FlaggedAfterExport = null,
                Fields = [.. document.Fields.Select(field => field.EvidenceWordIndexes is null ? field : field with { EvidenceWordIndexes = null })]
            };
        // Zeroing DocumentTypeSchemaVersion means a schema version change alone leaves the Meaning
        // fingerprint unchanged. The literal 2 is written as the record's first member.
        if (form == ConfirmationSealForm.Meaning)
        {
            // What the hash covers is the sealed type's meaning, the
            // corrected document model without the review receipt, and the
            // page assets.
            fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                new DocumentConfirmationMeaning(
                    2,
                    SealedTypeMeaning.Of(schema),
                    semanticMeaning with { DocumentTypeSchemaVersion = 0 },
                    pageAssets),
                json))).ToLowerInvariant();
            return true;
        }
        // The PathFree and WithPaths forms also cover the job schema version, the sealed review
        // policy and the full schema, and they differ from each other only in the paths.
        var revision = JsonSerializer.Serialize(
            new DocumentConfirmationRevision(
                job.SchemaVersion,
                SealedReviewPolicy(job.ReviewPolicy, json),
                schema,
                semanticMeaning,
                pageAssets),
            json);
        fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(revision))).ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Only two strings of exactly 64 characters can match. The bytes are compared in fixed time
    /// and case-sensitively, so both sides must be lowercase, as the hashes produced above are.
    /// </summary>
    private static bool SameConfirmationFingerprint(string left, string right)
    {
        if (left.Length != 64 || right.Length != 64)
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(left), Encoding.ASCII.GetBytes(right));
    }

    /// <summary>
    /// Copies the serialized policy member by member, keeping their order, and inserts three fixed
    /// members right after LineItemArithmeticEnabled. For example, {a, lineItemArithmeticEnabled,
    /// b} becomes {a, lineItemArithmeticEnabled, errorTolerance: null, calibrationRisk: 0.5,
    /// spotCheckRate: 0.05, b}. Name applies the naming policy, and if that member is absent the
    /// three are never added.
    /// </summary>
    internal static JsonNode? SealedReviewPolicy(ReviewPolicy? policy, JsonSerializerOptions json)
    {
        if (policy is null)
        {
            return null;
        }
        string Name(string property) => json.PropertyNamingPolicy?.ConvertName(property) ?? property;
        // Members that only echo the line-item arithmetic setting seal with
        // fixed values placed right after it, so the settings an operator
        // can author map to the same sealed meaning.
        var node = JsonSerializer.SerializeToNode(policy, json)!.AsObject();
        var sealed_ = new JsonObject();
        foreach (var (property, value) in node.ToList())
        {
            // A JsonNode can have only one parent, so each value is detached from node before it
            // is attached to sealed_.
            node.Remove(property);
            sealed_[property] = value;
            if (property != Name(nameof(ReviewPolicy.LineItemArithmeticEnabled)))
            {
                continue;
            }
            // These members left ReviewPolicy; their sealed values stay so earlier seals still match.
            sealed_[Name("ErrorTolerance")] = null;
            sealed_[Name("CalibrationRisk")] = 0.5;
            sealed_[Name("SpotCheckRate")] = 0.05;
        }
        return sealed_;
    }

    /// <summary>
    /// Blanks the source and preview paths and drops SourcePaths, for the two path-free forms.
    /// </summary>
    private static DocumentResult WithoutPaths(DocumentResult document) => document with
    {
        SourcePath = "",
        SourcePaths = null,
        Pages = [.. document.Pages.Select(page => page with
        {
            PreviewPath = "",
            SourcePath = null
        })]
    };

    // Seals the first page as the confirmed opening of the document.
    private static DocumentResult WithVerifiedOpening(DocumentResult document) => document with
    {
        Pages = [.. document.Pages.Select((page, index) => index != 0
            ? page
            : page with { BoundaryConfidence = 1, BoundaryReasons = ["You confirmed this document starts here"] })]
    };
    /// <summary>
    /// Validates the role and hash before touching the database, then reads and rewrites the
    /// receipt in one transaction. It returns false, leaving the transaction uncommitted, when no
    /// running filesystemDelivery effect with an unknown outcome exists or the update does not
    /// change exactly one row. Recording a role a second time overwrites its hash.
    /// </summary>
    internal bool RecordFilesystemArtifactDelivered(
        string exportId, string role, string sha256)
    {
        if (role is not ("primary-document"
            or "document-metadata"
            or "document-ocr"))
        {
            throw new InvalidDataException("The export artifact role is not deliverable.");
        }
        // Exactly 64 hex digits are accepted, in either case, and they are stored lowercase below.
        if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("The export artifact hash is invalid.");
        }
        using var guard = Enter(nameof(RecordFilesystemArtifactDelivered));
        using var transaction = _connection.BeginTransaction();
        string? journal;
        using (var select = _connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = """
SELECT receipt_json FROM export_effects
WHERE export_id=$exportId AND effect_kind='filesystemDelivery'
  AND state='running' AND outcome_known=0;
""";
            select.Parameters.AddWithValue("$exportId", exportId);
            using var reader = select.ExecuteReader();
            if (!reader.Read())
            {
                return false;
            }
            journal = reader.IsDBNull(0) ? null : reader.GetString(0);
        }

        // Existing valid entries are kept. Entries ParseDeliveredArtifacts rejects are lost on
        // rewrite, and the new receipt holds only the delivered-artifacts object.
        var delivered = ParseDeliveredArtifacts(journal);
        delivered[role] = sha256.ToLowerInvariant();
        using (var update = _connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = """
UPDATE export_effects SET receipt_json=$journal,updated_at=$now
WHERE export_id=$exportId AND effect_kind='filesystemDelivery'
  AND state='running' AND outcome_known=0;
""";
            update.Parameters.AddWithValue("$journal", JsonSerializer.Serialize(
                new Dictionary<string, Dictionary<string, string>>
                {
                    [DeliveredArtifactsProperty] = delivered
                }));
            // Stored as a UTC round-trip timestamp.
            update.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            update.Parameters.AddWithValue("$exportId", exportId);
            // The update repeats the select's conditions, so it matches no row if the effect left
            // the running state in between.
            if (update.ExecuteNonQuery() != 1)
            {
                return false;
            }
        }
        transaction.Commit();
        return true;
    }

    // The delivered-artifact binding recorded for a filesystem delivery
    // effect.
    internal static IReadOnlyDictionary<string, string> FilesystemArtifactsDelivered(
        StoredExportEffect effect) =>
        effect.EffectKind != "filesystemDelivery"
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : ParseDeliveredArtifacts(effect.ReceiptJson);

    /// <summary>
    /// Yields an empty map for blank, non-object or malformed JSON, or for a missing or non-object
    /// property. Within the object, entries whose value is not a 64-digit hex string are skipped.
    /// </summary>
    private static Dictionary<string, string> ParseDeliveredArtifacts(string? journal)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(journal))
        {
            return result;
        }
        try
        {
            using var document = JsonDocument.Parse(journal);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty(
                    DeliveredArtifactsProperty,
                    out var values)
                || values.ValueKind != JsonValueKind.Object)
            {
                return result;
            }
            foreach (var value in values.EnumerateObject())
            {
                if (value.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }
                var hash = value.Value.GetString();
                if (hash is { Length: 64 } && hash.All(Uri.IsHexDigit))
                {
                    result[value.Name] = hash;
                }
            }
        }
        catch (JsonException)
        {
            // A foreign or damaged journal proves nothing delivered.
            result.Clear();
        }
        return result;
    }

    internal Action<string>? AfterExportInspectionSnapshotOpenedForTests { get; set; }

    /// <summary>
    /// reuseNothingReady is accepted only with the continuous trigger, no requested ids,
    /// allowAutomaticRoutes false (its default is true), no expected revision and no
    /// saved-destination holds. Any other combination throws ArgumentException.
    /// </summary>
    internal LocalExportEligibility InspectLocalExportEligibility(
        string jobId,
        string trigger,
        IReadOnlyCollection<string>? requestedDocumentIds,
        bool allowAutomaticRoutes = true,
        string? expectedAuthorizationRevision = null,
        bool applySavedDestinationHolds = false,
        // Lets a continuous poll of the whole batch answer from a remembered
        // "nothing ready" result while the store stamp is unchanged.
        bool reuseNothingReady = false)
    {
        if (reuseNothingReady
            && (trigger != "continuous"
                || requestedDocumentIds is not null
                || allowAutomaticRoutes
                || expectedAuthorizationRevision is not null
                || applySavedDestinationHolds))
        {
            throw new ArgumentException(
                "Only a Continuous poll of the whole batch keeps an answer of nothing ready.",
                nameof(reuseNothingReady));
        }
        // Makes up to three attempts and returns as soon as the store did not change during one of
        // them.
        for (var attempt = 1; ; attempt++)
        {
            string? stamp = null;
            if (reuseNothingReady)
            {
                // The nothing-new decision is logged with the time the stamp
                // read and lookup took.
                var decisionClock = Stopwatch.StartNew();
                // The stamp is read inside a snapshot and looked up. A non-null remembered answer
                // is returned without running an inspection, and both logged timings carry the
                // same elapsed value.
                stamp = ReadSnapshot((connection, snapshot) => NothingReadyStoreStamp(snapshot, jobId));
                var settled = KnownNothingReady(jobId, stamp);
                if (settled is not null)
                {
                    EngineLog.Write(
                        $"@@EXPORT-READINESS-PHASE@@ phase=nothing-new count={settled.Considered} duration_ms={decisionClock.ElapsedMilliseconds} elapsed_ms={decisionClock.ElapsedMilliseconds}");
                    return settled;
                }
            }
            LocalExportEligibility attemptResult;
            bool storeChanged;
            NothingReadyStamp? stampedOn;
            try
            {
                attemptResult = InspectLocalExportEligibilityOnce(
                    jobId,
                    trigger,
                    requestedDocumentIds,
                    allowAutomaticRoutes,
                    expectedAuthorizationRevision,
                    applySavedDestinationHolds,
                    reuseNothingReady,
                    out storeChanged,
                    out stampedOn);
            }
            catch when (reuseNothingReady)
            {
                // A faulted read drops the remembered answer for this job.
                lock (_nothingReady)
                {
                    _nothingReady.Remove(jobId);
                }
                throw;
            }
            if (reuseNothingReady)
            {
                // The inspection's own stamp is passed only when the store stayed unchanged during
                // the attempt, and null otherwise.
                RememberNothingReady(jobId, stamp, storeChanged ? null : stampedOn, attemptResult);
            }
            // && binds tighter than ||. An unchanged store always returns, and with holds a third
            // changed attempt also returns; without holds it throws below.
            if (!storeChanged || applySavedDestinationHolds && attempt >= 3)
            {
                // A settlement re-read returns its last attempt even when the
                // store changed during it.
                return attemptResult;
            }
            if (attempt >= 3)
            {
                throw new InvalidOperationException("The documents changed while export readiness was checked. Try again.");
            }
        }
    }
}
