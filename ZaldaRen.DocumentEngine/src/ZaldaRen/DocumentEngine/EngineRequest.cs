using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

public sealed record EngineRequest(
    string Id,
    string Command,
    string? JobId = null,
    string[]? Files = null,
    IReadOnlyList<DocumentTypeSchema>? DocumentTypes = null,
    string[]? Fields = null,
    string? Query = null,
    int? Limit = null,
    int? Offset = null,
    int? Position = null,
    ProcessResult? Batch = null,
    CorrectionInput? Correction = null,
    IReadOnlyList<PageResult>? Pages = null,
    string? FieldKind = null,
    JobDefinition? Job = null,
    string? SeparationMode = null,
    string? SeparationBarcodeText = null,
    IReadOnlyList<BoundaryOpeningProfile>? BoundaryOpeningProfiles = null,
    IReadOnlyList<BoundaryContinuationProfile>? BoundaryContinuationProfiles = null,
    string? SuggestionId = null,
    string? SuggestionDecision = null,
    DateTimeOffset? SnoozedUntil = null,
    string? BatchId = null,
    string? DocumentId = null,
    DocumentResult? Document = null,
    IReadOnlyList<DocumentResult>? Documents = null,
    string? AcquisitionId = null,
    string[]? DocumentIds = null,
    string[]? RemovedDocumentIds = null,
    int? MaxDocumentsToUnderstand = null,
    string? DataTableId = null,
    string? DataTableName = null,
    string? LookupRuleId = null,
    LookupRuleDefinition? LookupRule = null,
    string? LookupValue = null,
    string? LookupSourceFieldName = null,
    string[]? LookupSourceValues = null,
    int? SampleSize = null,
    int? Seed = null,
    IReadOnlyList<HelperEndpointDescriptor>? Helpers = null,
    string? OwnerAppVersion = null,
    IReadOnlyList<DocumentCorrectionBatchEntry>? CorrectionEntries = null,
    string? Answer = null,
    DocumentResult? ExpectedDocument = null,
    int? ExpectedJobSchemaVersion = null,
    int? PageNumber = null,
    bool? WantBarcodes = null,
    // When `FormatChecksOnly` is true, custom formats are checked only for
    // shape (length / character class) and the document checkers are skipped. The
    // worker sets it for QR and barcode fields, which state a machine code or a
    // reference rather than a value on the page: passaging one back through the
    // document reading of its own print reads QR versions as 4-digit year values or
    // arithmetic expressions and rejects them, the way a product code read back as an
    // order number was rejected. The shape check still holds the entry well-formed.
    bool FormatChecksOnly = false,
    // When `HealthObserveOnly` is true, the worker records telemetry but
    // takes no recovery action. Support uses this to see degradation
    // without provoking a strategy change.
    bool HealthObserveOnly = false,
    // When a layout subversion does not repeat, ProcessBatch normally records that
    // miss against the document as it did when layouts were one confirmed template.
    // The evidence-first caller sets this to true: "its own layout" is a hypothesis
    // the worker inferred from the document's position in a batch, and a document at
    // a fresh position is expected to match none, so the miss stays in the document's
    // miss list for the learning layer to read and is not also written against one
    // it did not match.
    bool? ConsolidateLayouts = null,
    ExportJobSettings? ExportSettings = null,
    FilingPlan? FilingPlan = null,
    string? TriggerMode = null,
    string? ExportState = null,
    string? ExportDocumentType = null,
    DateTimeOffset? ExportedFromUtc = null,
    DateTimeOffset? ExportedToUtc = null,
    DateTimeOffset? WindowFromUtc = null,
    DateTimeOffset? WindowUntilUtc = null,
    ContentCentralConnectionSetup? ContentCentralConnection = null,
    string? CredentialReference = null,
    JobDestinationBinding? DestinationBinding = null,
    string? ConnectionId = null,
    string? CatalogId = null,
    string? Cursor = null,
    IntegrationProvisioningRequest? ProvisioningRequest = null,
    string? PlanId = null,
    string? PlanFingerprint = null,
    string? ProposalIntentId = null,
    string? IdempotencyKey = null,
    string? JobName = null,
    string? AcknowledgedBoundJobId = null,
    string? ExportId = null,
    IReadOnlyList<ContentCentralMappingChoice>? MappingChoices = null,
    PendingContentCentralProposalDecision? PendingContentCentralProposalDecision = null,
    string? WorkOwnerJobId = null,
    string? WorkOperationId = null,
    string? SetupAttemptId = null,
    // Whether a type the operator has confirmed should skip the type
    // model for this document's remaining rows. An explicit per-request value takes
    // precedence over the job-level setting, which the request otherwise falls back
    // to. Null means neither side asked, the default that keeps pre-0911 callers
    // unchanged.
    bool? SkipConfirmedTypeReextract = null,
    // An acquisition source that has reported its last image can still
    // have an unfinished sheet that depends on evidence which has not arrived yet.
    // Holding that document reports it ready to wait rather than ended, while every
    // document before it still reports and remains acknowledgeable. Null keeps the
    // pre-0912 behaviour of treating the final document as ended when its source is
    // exhausted.
    bool? HoldTrailingDocument = null,
    // Declares whether an acquisition source has finished supplying
    // images. When it is false and no operator correction is outstanding, an
    // extraction response covers every page currently held rather than stopping at
    // a document boundary: the caller has named the source's last image in Files,
    // so asking again for a boundary the appearance could not yet settle collapsed
    // the source to zero progress instead of completing what one request had.
    // Reporting folds over every document with one count and one
    // tally, and an acquisition source poll-and-reads its folder to a checkpoint
    // before that count is taken, so a boundary it reports before learning the
    // source is complete is bounded by no one rather than by a later request.
    bool? SourceComplete = null,
    // Permits one remaining document in a complete source to spend the
    // owning caller's capped uninterrupted budget. Normal documents, extra
    // recoverable-default documents, and repair turns stay bounded. The flag
    // does not raise the budget and does not waive source-complete,
    // owner-context, pending-work, user-action, or checkpoint evidence.
    bool OwnedPageTurn = false,
    // Makes ProcessBatch a resumable preparation receipt. It may OCR one measured
    // finite capture frontier and then stop, without claiming, locally accepting, or
    // confirming the document. Invocation alone never authorises this mode.
    bool? JournalPreparationOnly = null,
    // Authorises the already-admitted acquisition paper-flow owner to spend
    // finite preparation capacity while waiting for additional images even
    // when a longer optional OCR batch is active. It is not policy context,
    // health/control authority, extraction permission, accountancy access,
    // or a waiver of the separate finite-capacity quorum.
    bool? JournalImagesOnly = null,
    // True only when source completion means the complete source has already been
    // physically read and the presence of images is not in doubt. False permits a
    // finite OCR receipt under keep-capture papers while further/missing images
    // still await a human/provider action. Null is the legacy internal capability
    // without that readability proof. This wire value is ignored until the owning
    // capacity-receipt flag is enabled.
    bool? JournalImagesRequired = null,
    string? PreparationGroupId = null,
    IReadOnlyList<FiniteOcrCapture>? PreparationCaptures = null,
    bool? PreparationExclusiveCapacity = null,
    // In journal-preparation mode this marks a finite isolated page-turn or
    // processor proof. It stops after the deterministic capability-row preflight,
    // bypasses stored/provider capacity rates as forecasts, and may overrun one
    // conservative finite frontier to calibrate that exact host/build/OCR band.
    bool BenchmarkOnly = false,
    // Explicit operator choice, not an upload or engine default. Null and false
    // retain office rings over basket/fragment. True extends labelled folder
    // rings around unexplained parts. The family is learned under its canonical
    // home-receipt frame and never silently reaches home.fast families.
    ResidualDiscoveryFocus? ResidualDiscovery = null,
    // When true, the call returns no documents until the worker
    // has applied every acknowledgement the caller has sent. The caller
    // sets it whenever it wants documents that reflect every confirmation
    // it has delivered; left false, callers keep the pre-0662 behaviour of
    // receiving documents immediately, however many earlier confirmations
    // have not yet been applied.
    bool? AcknowledgeBeforeWork = null,
    // The assisted learning mode. "Watching" is
    // the default of every importing path: the worker watches confirmations and
    // promotes type and layout knowledge as normal. "Teaching" holds back automatic
    // promotion while the operator is still building a type, so partial confirmations
    // of a half-described type do not harden into mapping knowledge. Promotion stays
    // available to an explicit request in teaching mode. Null means the caller did
    // not say, which is read as watching, so pre-feature callers keep their behaviour.
    string? LearningMode = null,
    // The extraction preference for the session (instruction 0909): how the operator
    // reads from the document and how aggressively the worker suggests. Set at the call
    // level from the operator's configuration and immutable for the lifetime of the
    // thread, so the same fields produce the same result as the operator works.
    // "general" is balanced. Null leaves the running preference unchanged; a value also
    // applies to the subsequent extraction as a per-request override.
    string? ExtractionPreference = null,
    // The destructive operation over a prepared legacy import: replay the archive's own confirmation files under the
    // import's isolated identity and commit the replay into the job's production data,
    // or report whether an import already carries that commit. "replay" drives one
    // ingest pass with the prepare service's expected type, destination mapping and
    // discriminator-field set, already established by the last frame call into
    // replay mode; "state" reads the committed-import record without touching anything.
    // The import is a real learning pass.
    LegacyImportRequest? LegacyImport = null,
    // The bounded, journaled learning reset: one engine action
    // whose requested scopes are bounded and whose every case is journaled and reported.
    // Null runs no reset; a request with an unrecognised action, a mode other than
    // preview or perform, or no scopes is answered with a reported failure.
    LearningResetRequest? LearningReset = null,
    // The calibration switch (instruction 0909): when true, the engine records every
    // candidate it considered for a field, with its score and whether it was chosen.
    // Recording changes what a value reports, never which value wins, so a job that
    // passes no switch reports exactly as it did before the switch existed. Null
    // leaves the running switch unchanged. The switch is per engine run, not per
    // document, so it is changeable mid-run.
    bool? CalibrationOn = null,
    // The judgment the operator supplies for a document type they are removing from
    // a job (instruction 0915). `{"command":"document_type_removal"}` asks the
    // worker to work out which record self-kill scopes the affected learned
    // knowledge to; its answer carries a ready question. The operator's answer is
    // this request, sent with the same affected set and a known choice:
    // {"command":"document_type_removal","replaces":"<another type>"} for
    // `replaces`, or {"choice":"same_layouts"} for `same_layouts`. An unrecognised
    // choice value is reported back without performing anything.
    DocumentTypeRemovalRequest? DocumentTypeRemoval = null,
    // The same judgment raised by withdrawing operator confirmations, placed per
    // field or per row rather than per type. The row scope self-kills the row's
    // layout mark only: its target mapping stands, because a confirmed command is
    // an instruction and may only be superseded by a later confirmation of the same
    // target. The field scope always answers {"choice":"field_removed"} once
    // withdrawn rows have eroded a field off every document.
    FieldConfirmationWithdrawalRequest? FieldConfirmationWithdrawal = null,
    RowConfirmationWithdrawalRequest? RowConfirmationWithdrawal = null,
    // The class verb of document-type removal: the same self-kill over every
    // affected set reachable from a document type's own records, carrying the
    // engine's remembered judgment when the job has not supplied one.
    TypeConfirmationWithdrawalRequest? TypeConfirmationWithdrawal = null,
    // Retires document truth without deleting observations or invalidating learning.
    // This is deliberately separate from physical reimport deletion. `session` names
    // the host handling session that currently owns the document; a stale request is
    // rejected so a deferred supersede cannot retire a newly reviewed replacement.
    DocumentTruthRetirementRequest? DocumentTruthRetirement = null,
    // Declared moves of standing confirmations (instruction 0953). Each intent
    // names the surface a confirmation recorded over (a field position, a row mark
    // set, a type) and each evidence names a document and the region the
    // surface's marks now lie over on it; both sides are the engine's own finding,
    // addressed by candidate id. Two readings use this request: a proposal
    // (`decision` negative or absent) only reports whether the evidence verifies
    // the move, and an accepted move (`decision: "accepted"`) sets aside the old
    // confirmation and records a fresh one with provenance over the new placement.
    // A move is valid only when every evidence location verifies on its document
    // and the intent's kind permits the move (`field` and `table` moves; `type`
    // moves are refused). Refusal carries a plain-language reason and the
    // confirmation is left standing exactly as it was.
    MovedConfirmationRequest? MovedConfirmations = null,
    bool? Training = null,
    string[]? TrainingSourcePaths = null,
    FieldEditUndoRequest? FieldEditUndo = null,
    LayoutNameRequest? LayoutName = null,
    string? DocumentTypeId = null,
    // The operator's production choice (checkpoint A8/0954) of whether recognition
    // learns document-row marks over word positions. A sheet whose (template, OCR
    // words) geometry shows a ruled grid is never learned for; the mode steers the
    // prompt the question is ok()-ed with provided the template was not already
    // cleared or asked about. The reply's {table_aware_layout_marks:{status}}
    // carries exactly one of "clear","proposed","asked","on","off". Null leaves both
    // mode and standing offer untouched.
    bool? TableAwareLayoutMarks = null,
    // The operator's screening answer over one proposed table region,
    // keyed by template_uuid. Three reading
    // shapes: {"region":{...}} records the screen's clear verdict (status "set",
    // then "row_dividers": the candidates a ready vote returned whose kind is
    // row_dividers, kept for record only); {"region":{...},"candidates":[n...]}
    // answers the ready vote (status "set", verdict by the host's judgment);
    // {"offer":true} re-states the ask after a deferring "not now", which the vote
    // alone cannot repeat for a region it already asked about (status "offered").
    // Confirmation is never remembered: nothing reaches the stored marks, the
    // grouping, divider reading, or any mapping until a later accepted confirmation
    // of the named rows. Null leaves the discovery offer untouched.
    TableRegion? TableRegion = null,
    // The reader packs the session enables, by pack name. Every pack ships inside
    // this build (no optional download), so each entry names a whole build; the
    // discriminator runs a handler only while its pack is enabled, but only once a
    // named type has earned the claim. Null means the ambient build's packs,
    // currently {fuel_tickets}.
    IReadOnlyList<string>? ReaderPacks = null,
    JobImportIdentity? ImportAs = null,
    bool? WithTrainingSet = null,
    // Phase B of the legacy authored setup frame:
    // a finalised legacy setup model, no file paths. `ImportAs` names the job first so
    // pattern discovery sees the same identity names the archive's evidence named;
    // `WithTrainingSet` says whether the caller staged the correction tree so discovery
    // may look. The model is the legacy enabled file_setup.json when
    // `LegacySetupDump` is the "job" sentinel (one unambiguous authored setup for the
    // archive's customer by design counts), or a JSON file the caller extracted from
    // exactly one dump of the archive's customer, adapted through this engine's own
    // LegacySetup reader. The caller supplies the one evidence scope observed while
    // reading: "candidate" when the import stages it, "production" otherwise.
    LegacySetupSource? LegacySetup = null,
    string? LegacySetupDump = null,
    string? LegacySetupJob = null,
    string? Origin = null,
    // Rows the engine has located over one prior-value list:
    // each an exact unwrapped line-index run the caller's own text check
    // confirmed as a clean page omits. The worker verifies every run before
    // anything retracts (row_markings.confirm_omissions); unverified runs retract
    // nothing and surface together as the repair band (confirmed runs apply).
    IReadOnlyList<TruthRow>? Rows = null,
    IReadOnlyList<ContentCentralDescriptor>? ContentCentralDescriptors = null,
    JsonElement? CloudExport = null,
    // Additional document readings in an assembled expected item.
    IReadOnlyList<DocumentResult>? ExpectedDocuments = null,
    // Test-only training data produced by an open-box test. It is outside
    // of ordinary confirmation feedback and never changes ingestion rules.
    GroundTruthSet? GroundTruthSet = null,
    IReadOnlyList<FieldValueAsked>? FieldValues = null,
    // The clockwise quarter turns the caller applied to the original upload, 0 to 3.
    // existing_file copies the original bytes unchanged, so a
    // machine turn is recorded as 4 minus the applied count mod 4 and what the operator
    // deleted in the sorted file as the turns between the two shown views.
    // Valid only with existing_file; null for every other import.
    int? QuarterTurns = null,
    // One operator-authored id per Files entry, index for index, for the
    // acquisition_items command (instruction 0903). Each item carries its own scan
    // evidence; Files itself stays input-only. Validated as a set: present and
    // aligned one-for-one with Files, or the command is rejected.
    string[]? AcquisitionIds = null,
    // Caller-observed page ledger events appended in caller order.
    IReadOnlyList<PageLedgerEvent>? PageEvents = null,
    // Caps the number of calls a single extraction stops at, without
    // asking for any particular number of documents. Bounds the session's
    // page budget for this call in addition to Limit; null inherits the
    // session's own setting.
    PageBudget? PageBudget = null,
    // The folder every file in Files originated from, per file (a
    // tooling-observvations FW-0010 observation): Files carries the ingestable
    // upload but names no file outside the session area, so a caller cannot tell
    // whether an upload moves the operator's file. Absent from a caller that has
    // not learned it, which is decided once per dated batch (instruction 0899).
    IReadOnlyList<FileSource>? FileSources = null,
    // The username on whose behalf the caller deleted the file (instruction 0905):
    // names the actor event the operator removed this job's document from disk.
    // Recorded once against every job that handled the file (an upload may stage it
    // into several); never affects ingestion. Absent from a caller that has not
    // learned it.
    string? DeletedBy = null,
    // Relative source names for which the co-operating caller durably
    // supplied bytes, independent of whether each name relocated a landed file.
    // The name is not a source grant; matching bytes are required. Keeps the
    // contract distinction between an unchanged input name and an absent file.
    string[]? TruthSuppliedFiles = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    JsonElement? Host = null,
    // Test harness only: retains every generated data-table and reviewer candidate
    // detail block (full InstanceRecord/ObservationRecord JSON per surviving
    // OCR-word observation). Controls artifact size, never OCR correctness,
    // proof admission, field values, accepted learning, or production behaviour.
    bool IncludeOcrDetailProofs = false
);
