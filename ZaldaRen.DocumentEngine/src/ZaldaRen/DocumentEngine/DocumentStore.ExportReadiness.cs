/*
 * Works out export readiness for a job's latest batch: it assesses a document routed to the
 * Exceptions folder, checks each delivered field against a Content Central binding, and decides
 * whether any eligible document would need authorization before export. Every database read runs
 * on a `SqliteTransaction`, so the reads within one check see the same snapshot.
 * `ValidateContentCentralValues` hands each delivered field to `ValidateValue`, which appends
 * messages to one shared list that is trimmed to eight at the end. `HasExportAuthorizationDemand`
 * reads the latest batch through `ReadAuthorizationDemandBatch` and filters its documents. It then
 * consults `BoundaryWasVerified` before asking `ExportReadinessEvaluator` about each remaining
 * document.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Model-specific orchestration over the reusable <see cref="DocumentStore"/> boundary.
/// Supplies recognised documents and workflow policy; the boundary owns atomic
/// updates, page identity, and mutable batch transition.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
  /// <summary>Even the Exceptions folder can fail — nowhere left to deliver it is a blocker like any other.</summary>
  private LocalExportDocumentAssessment ExceptionsAssessment(
      SqliteTransaction transaction, JobDefinition job, ExportJobSettings settings, string batchId,
      DocumentResult document, DocumentExceptionRoute route)
  {
    // With no Exceptions root set, the assessment carries no type and no filing, only the single
    // no-folder blocker.
    if (string.IsNullOrWhiteSpace(settings.ExceptionsRoot))
      return new LocalExportDocumentAssessment(
        null, document, null, [NoExceptionsFolderBlocker]);
    // Finds the first page that has no preview path or whose preview file no longer exists on
    // disk; only that page's number is reported.
    var missing = document.Pages.FirstOrDefault(
      page => string.IsNullOrWhiteSpace(page.PreviewPath) || !File.Exists(page.PreviewPath));
    if (missing is not null)
      return new LocalExportDocumentAssessment(
        null, document, null,
        [ExportReadinessEvaluator.MissingPageImageBlocker(missing.Number)]);
    // Start and completion times come from the same transaction as the rest of the assessment and
    // are stamped into the exceptions snapshot.
    var (started, completed) = BatchTimes(transaction, job.Id, batchId);
    // The snapshot and the returned assessment both use this routed copy, so the route travels
    // with the published document.
    var published = document with { ExceptionRoute = route };
    var exception = ExceptionsSnapshot.Of(job.Id, batchId, published, route, started, completed);
    // The type falls back to `ExceptionsSnapshot.Untyped` when `TypeOf` finds none. The filing has
    // no folders and takes its name from the snapshot, and the blocker list is empty.
    return new LocalExportDocumentAssessment(
      TypeOf(job, document) ?? ExceptionsSnapshot.Untyped,
      published,
      new FilingResult(Array.Empty<string>(),
        ExceptionsSnapshot.BaseName(exception),
        Array.Empty<FilingDiagnostic>()),
      Array.Empty<string>())
    { Exception = exception };
  }

  /// <summary>
  /// Returns (null, null) when the batch row doesn't exist; otherwise either time may stand in for
  /// the other.
  /// </summary>
  private static (DateTimeOffset? Started, DateTimeOffset? Completed) BatchTimes(
      SqliteTransaction transaction, string jobId, string batchId)
  {
    // Yields null unless the column holds a string that parses in invariant culture with
    // round-trip kind; a non-string stored value also yields null.
    DateTimeOffset? At(SqliteDataReader row, int index) =>
        !row.IsDBNull(index) && row.GetValue(index) is string text &&
        DateTimeOffset.TryParse(
          text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var instant)
            ? instant : null;
    using var command = transaction.Connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText = "SELECT started_at, completed_at FROM batches WHERE job_id=$job AND batch_id=$batch;";
    command.Parameters.AddWithValue("$job", jobId);
    command.Parameters.AddWithValue("$batch", batchId);
    using var reader = command.ExecuteReader();
    if (!reader.Read()) return (null, null);
    var started = At(reader, 0);
    var completed = At(reader, 1);
    // When only one time is recorded, it is used for both; for example, a null start with a
    // completion time returns that completion time twice.
    return (started ?? completed, completed ?? started);
  }

  /// <summary>
  /// A recovered document is filed under the name of the source it came from, or
  /// under its type's name when the source has none.
  /// </summary>
  private static FilingResult ContentCentralRecoveryFiling(
      JobDocumentTypeDefinition schema, DocumentResult document) =>
      new(Array.Empty<string>(),
        Path.GetFileNameWithoutExtension(document.SourceName)?.Trim() is { Length: > 0 } source
          ? source : schema.Name,
        Array.Empty<FilingDiagnostic>());

  internal static string UnmatchedTypeBlocker(string typeName) =>
      typeName + " isn't matched to a Content Central document type yet, so these documents wait here. Match it under Export › Change matching to send them.";

  /// <summary>
  /// Checks every field this document would send against the live Content Central
  /// definition. The checks mirror the vendor's own field rules — required,
  /// maximum length (measured in characters, as the vendor measures it), choice
  /// membership, date or number form — so what the batch names is exactly what the
  /// server would refuse, not a weaker local opinion.
  /// </summary>
  internal static IReadOnlyList<string> ValidateContentCentralValues(
      JobDestinationBinding binding, JobDocumentTypeDefinition type, DocumentResult document)
  {
    // `SingleOrDefault` throws if two binding entries match the same local type id, ignoring case.
    var matched = binding.DocumentTypes.SingleOrDefault(entry =>
        string.Equals(entry.LocalDocumentTypeId, type.Id, StringComparison.OrdinalIgnoreCase));
    // An unmatched type produces this single message, and no field is checked.
    if (matched is null) return [UnmatchedTypeBlocker(type.Name)];
    var problems = new List<string>();
    // Only fields marked to deliver a value are checked.
    foreach (var field in matched.Fields.Where(field => field.DeliverValue))
    {
      // A local field id may be compound: for "lines:amount" the root "lines" names the field. The
      // label falls back to the whole id when the type has no field with that root.
      var rootId = field.LocalFieldId.Split(':', 2)[0];
      var label = type.Fields.FirstOrDefault(definition =>
          string.Equals(definition.Id, rootId, StringComparison.OrdinalIgnoreCase))?.Name ?? field.LocalFieldId;
      string? column = null;
      // The segment after the last colon becomes a column caption. For example, "items:unit-price"
      // becomes "Unit price"; unknown segments are shown as they are.
      if (field.IsLineItem)
        column = field.LocalFieldId[(field.LocalFieldId.LastIndexOf(':') + 1)..] switch
        {
          "unitprice" or "unit-price" => "Unit price",
          "description" => "Description",
          "quantity" => "Quantity",
          "amount" => "Amount",
          var other => other,
        };
      var subject = column is null ? label : label + " · " + column;
      // Several values can only go to a remote text field on a non-line-item field; any other
      // multi-valued binding gets one message and is not checked further.
      if (field.Multiple && (field.IsLineItem || field.RemoteValueType != "text"))
      {
        problems.Add(subject + " takes several values in Content Central, which " + EngineText.ProductName +
            " can only send to a text field. Choose a different Content Central field for it.");
        continue;
      }
      if (field.IsLineItem)
      {
        var key = field.LocalFieldId[(field.LocalFieldId.LastIndexOf(':') + 1)..].ToLowerInvariant();
        // With no line items, one null check runs, so only a Required rule can produce a message.
        if (document.LineItems.Count == 0)
        {
          ValidateValue(null, field, subject, problems);
          continue;
        }
        for (var index = 0; index < document.LineItems.Count; index++)
        {
          var line = document.LineItems[index];
          // A positive stored row number wins; otherwise the 1-based position is used, so index 2
          // with RowNumber 0 reports Row 3.
          var row = line.RowNumber > 0 ? line.RowNumber : index + 1;
          // Numbers are formatted in invariant culture, giving "1250.5" rather than "1250,5". An
          // unrecognised key maps to null and is treated as empty.
          var value = key switch
          {
            "description" => line.Description,
            "quantity" => line.Quantity?.ToString(CultureInfo.InvariantCulture),
            "unitprice" or "unit-price" => line.UnitPrice?.ToString(CultureInfo.InvariantCulture),
            "amount" => line.Amount?.ToString(CultureInfo.InvariantCulture),
            _ => null,
          };
          // Description text is never passed as the display value, so its messages don't quote it;
          // numeric values are quoted.
          ValidateValue(value, field, subject, problems, row,
              key == "description" ? null : value);
          // Stops scanning rows for this field once eight problems exist, but later fields are
          // still checked.
          if (problems.Count >= 8) break;
        }
        continue;
      }
      // The canonical value when one exists, otherwise the captured text.
      var result = document.Fields.FirstOrDefault(candidate =>
          string.Equals(candidate.FieldId, rootId, StringComparison.OrdinalIgnoreCase));
      // A field absent from the document leaves raw null, which `ValidateValue` treats as empty.
      var raw = result?.CanonicalValue ?? result?.Value;
      if (field.Multiple && !string.IsNullOrWhiteSpace(raw))
      {
        var parts = ContentCentralValueForms.SplitMultiple(raw);
        // A single part containing a comma fails the whole field with one message, because commas
        // separate values on the remote side.
        var comma = parts.FirstOrDefault(part => part.Contains(',', StringComparison.Ordinal));
        if (comma is not null)
          problems.Add(subject + " has " + ContentCentralValueForms.Quote(comma) +
              ". Content Central separates several values with commas, so one value can't contain a comma. Correct it to send this document.");
        else
        {
          // Each part is checked without the length limit. The joined form is then checked for
          // length alone, so the limit applies to the total sent, not to each part.
          foreach (var value in parts)
            ValidateValue(value, field with { MaximumLength = null }, subject, problems, safeDisplayValue: value);
          var joined = ContentCentralValueForms.JoinMultiple(raw);
          ValidateValue(joined, field with { Choices = null }, subject, problems, safeDisplayValue: raw, lengthOnly: true);
        }
      }
      else
        ValidateValue(raw, field, subject, problems, safeDisplayValue: raw);
    }
    // Duplicate messages are dropped by ordinal comparison, keeping first occurrences in order,
    // and at most eight are returned.
    return problems.Distinct(StringComparer.Ordinal).Take(8).ToList();
  }

  /// <summary>
  /// Appends messages for one value to `problems`. A blank value gets at most one; a non-blank
  /// value gets at most three: length, choice, and one of type, certainty or decimal places.
  /// </summary>
  private static void ValidateValue(
      string? value, DestinationFieldBinding field, string label, List<string> problems,
      int? lineItemRowNumber = null, string? safeDisplayValue = null, bool lengthOnly = false)
  {
    // A line-item row adds a suffix, for example "Amount · Row 3".
    var subject = lineItemRowNumber is int row ? $"{label} · Row {row}" : label;
    var display = string.IsNullOrWhiteSpace(safeDisplayValue) ? null : ContentCentralValueForms.Quote(safeDisplayValue!);
    // Blank values only trip the Required rule, and not on the length-only pass, whose parts were
    // already checked.
    if (string.IsNullOrWhiteSpace(value))
    {
      if (field.Required && !lengthOnly)
        problems.Add(subject + " is empty, and Content Central requires it. Fill it in to send this document.");
      return;
    }
    // Length is counted in UTF-16 code units via `string.Length`.
    if (field.MaximumLength is { } limit && value.Length > limit)
      problems.Add($"{subject} is {value.Length} characters; Content Central allows {limit}. Shorten it to send this document.");
    // The joined multi-value check ends here, after the length rule.
    if (lengthOnly) return;
    var choices = field.Choices;
    // Choice matching ignores case; a null or empty list accepts any value.
    if (choices is { Count: > 0 } && !choices.Contains(value, StringComparer.OrdinalIgnoreCase))
      problems.Add(subject + " is " + (display ?? "a value") + " that isn't in Content Central's choice list for this field. Add it to that list in Content Central, or empty the list so the field takes any value (turning on \"Allow new entries\" isn't enough).");
    // Only the first failing rule is reported: not parseable, then parsed but ambiguous, then too
    // many decimal places.
    if (!ContentCentralExportAdapter.TryTypedValue(value, field.RemoteValueType, out var typed))
      problems.Add(display is null
        ? subject + " isn't " + ContentCentralValueForms.Describe(field.RemoteValueType) + ", which Content Central needs here. Correct it to send this document."
        : $"{subject} is {display}; Content Central needs {ContentCentralValueForms.Describe(field.RemoteValueType)} here. Correct it to send this document.");
    else if (!ContentCentralValueForms.IsCertainTypedValue(value, field.RemoteValueType, typed))
      problems.Add(field.RemoteValueType == "date"
        ? subject + (display is null ? " has a date" : " is " + display + ", a date") + " whose day, month and year " + EngineText.ProductName + " can't tell for certain. Correct it to the full date, like 2026-03-05, to send this document."
        : subject + (display is null ? " has a number" : " is " + display + ", a number") + " " + EngineText.ProductName + " can't read for certain. Correct it with a decimal point, like 1250.50, to send this document.");
    else if (field.DecimalPlaces is { } places && typed is decimal number &&
        decimal.Round(number, places) != number)
      problems.Add(display is null
        ? $"{subject} has more than {places} decimal {(places == 1 ? "place" : "places")}, which is all Content Central keeps."
        : $"{subject} is {display}; Content Central keeps {places} decimal {(places == 1 ? "place" : "places")}. Correct it to send this document.");
  }

  /// <summary>
  /// True when at least one eligible document in the latest batch would require authorization;
  /// false when there is no batch or it can't be read.
  /// </summary>
  public bool HasExportAuthorizationDemand(
      string jobId,
      string trigger = "manual",
      IReadOnlyCollection<string>? requestedDocumentIds = null)
  {
    // Proofs are captured before the snapshot read and disposed when the method returns.
    using var confirmationProofs = CaptureExistingDocumentConfirmationProofs(
        jobId,
        requestedDocumentIds);
    return ReadSnapshot((connection, snapshot) =>
    {
    // When `ReadSnapshot` supplies no transaction, one is opened here and disposed with the
    // lambda.
    using var owned = snapshot is null ? connection.BeginTransaction() : null;
    var transaction = snapshot ?? owned!;
    // A missing job throws instead of returning false.
    var job = ReadJob(transaction, jobId) ?? throw new InvalidDataException("That job no longer exists.");
    var batchId = LatestBatchId(transaction, jobId);
    if (batchId is null)
      return false;
    var batch = ReadAuthorizationDemandBatch(
        transaction,
        jobId,
        batchId,
        requestedDocumentIds);
    if (batch is null)
      return false;
    var activeIds = ActiveDocumentIds(transaction, batchId);
    var returnedForReview = ReturnedForReviewDocumentIds(transaction, batchId);
    // A null request means every document in the batch is considered.
    var requested = requestedDocumentIds?.ToHashSet(StringComparer.Ordinal);
    // Durable starts are only read for the continuous trigger, the only filter below that uses
    // them.
    var durableStarts = trigger != "continuous"
        ? Array.Empty<(string InputId, long SequenceNumber)>()
        : ReadLatestDurableStarts(transaction, jobId, batchId);
    // Each filter must pass in turn: active, requested, not returned for review, unchanged in
    // review or confirmed as a whole, and typed with no missing required value or unresolved
    // arithmetic. Under the continuous trigger the document must also be source-complete, followed
    // by a durable boundary, or confirmed as a whole. When the opening page isn't 1 but its
    // boundary was verified, `WithVerifiedOpening` is applied first.
    return batch.Documents.Select((document, position) => (document, position))
      .Where(item => activeIds.Contains(item.document.Id))
      .Where(item => requested is null || requested.Contains(item.document.Id))
      .Where(item => !returnedForReview.Contains(item.document.Id))
      .Where(item => item.document.ChangedInReview != true || item.document.ConfirmedAsWhole)
      .Where(item => TypeOf(job, item.document) is { } demandType &&
          !ReviewState.HasMissingRequiredValue(item.document, demandType) &&
          !ReviewState.HasUnresolvedArithmetic(item.document))
      .Where(item => trigger != "continuous" || item.document.SourceComplete ||
          HasDurableFollowingBoundary(durableStarts, item.document) ||
          DocumentWasConfirmedAsWhole(
              transaction,
              job,
              batchId,
              item.document,
              confirmationProofs.Proofs))
      .Any(item => TypeOf(job, item.document) is { } type &&
          ExportReadinessEvaluator.RequiresAuthorization(
              BoundaryWasVerified(
                  transaction,
                  jobId,
                  batchId,
                  item.document.Pages.FirstOrDefault()?.Number) ? WithVerifiedOpening(item.document) : item.document,
              item.document.Pages.FirstOrDefault()?.Number == 1));
    });
  }

  /// <summary>
  /// Reads a published batch, filling in its active documents from their own rows
  /// when the stored envelope carries none.
  /// </summary>
  private ProcessResult? ReadReadinessBatch(
      SqliteTransaction transaction,
      string jobId,
      string batchId,
      IReadOnlyDictionary<string, DocumentConfirmationProof> proofs)
  {
    // Returns null when the batch row is missing or its envelope doesn't deserialize.
    var connection = transaction.Connection;
    using var command = connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText = "SELECT result_json FROM batches WHERE job_id=$job AND batch_id=$batch;";
    command.Parameters.AddWithValue("$job", jobId);
    command.Parameters.AddWithValue("$batch", batchId);
    if (command.ExecuteScalar() is not string envelope ||
        JsonSerializer.Deserialize<ProcessResult>(envelope, _json) is not { } result)
      return null;
    // An envelope that already carries documents is passed to `HydrateBatch` instead of being
    // rebuilt from rows.
    if (result.Documents.Count > 0)
      return HydrateBatch(result, connection, transaction);
    // A copy of the shared options with `ReadinessPageConverter` first, so it is chosen ahead of
    // existing converters for the types it handles.
    var reviewBase = new JsonSerializerOptions(_json);
    reviewBase.Converters.Insert(0, new ReadinessPageConverter(_json));
    using var document = connection.CreateCommand();
    document.Transaction = transaction;
    // Column 2 is 1 when any line item's verified flag is missing or zero; `COALESCE` makes a
    // missing flag count as unverified. Only active rows are read, in position order.
    document.CommandText =
        "SELECT document_id, document_json,\n" +
        "       EXISTS (SELECT 1 FROM json_each(document_json, '$.lineItems') AS row\n" +
        "               WHERE COALESCE(json_extract(row.value, '$.verified'), 0) = 0)\n" +
        "FROM batch_documents WHERE batch_id=$batch AND workflow_state='active' ORDER BY position;";
    document.Parameters.AddWithValue("$batch", result.BatchId);
    var documents = new List<DocumentResult>();
    using var rows = document.ExecuteReader();
    while (rows.Read())
    {
      // Without a confirmation proof, a document that still has an unverified line item (a nonzero
      // EXISTS in column 2) leaves everyLineIsVerified false, so it is read through
      // ReadinessPageConverter. Rows that have a proof, or where every line is verified, are read
      // with plain options. The SQL flag is the unverified-line test, not its opposite.
      var everyLineIsVerified = proofs.ContainsKey(rows.GetString(0)) || rows.GetInt64(2) == 0;
      // A row whose JSON deserializes to null is skipped.
      if (JsonSerializer.Deserialize<DocumentResult>(
          rows.GetString(1),
          everyLineIsVerified ? _json : reviewBase) is { } read)
        documents.Add(read);
    }
    // The promised count is checked against the documents actually read, not the rows returned.
    VerifyPromisedDocumentCount(connection, transaction, result.BatchId, documents.Count);
    // If no document was read, the envelope is returned unchanged.
    return documents.Count != 0 ? result with { Documents = documents } : result;
  }

  /// <summary>
  /// Reads the whole latest batch when no documents are requested; otherwise reads
  /// only the requested active documents, after checking the batch's promised count.
  /// </summary>
  private ProcessResult? ReadAuthorizationDemandBatch(
      SqliteTransaction transaction,
      string jobId,
      string batchId,
      IReadOnlyCollection<string>? requestedDocumentIds)
  {
    // With no requested ids, the whole batch is read by `ReadBatch`.
    if (requestedDocumentIds is null)
      return ReadBatch(transaction, jobId, batchId);
    var connection = transaction.Connection;
    using var command = connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText = "SELECT result_json FROM batches WHERE job_id=$job AND batch_id=$batch;";
    command.Parameters.AddWithValue("$job", jobId);
    command.Parameters.AddWithValue("$batch", batchId);
    if (command.ExecuteScalar() is not string envelope ||
        JsonSerializer.Deserialize<ProcessResult>(envelope, _json) is not { } result)
      return null;
    if (result.Documents.Count > 0)
      return HydrateBatch(result, connection, transaction);

    // Counts every active row in the batch, not just the requested ones, because the promised
    // count covers the whole batch.
    using var count = connection.CreateCommand();
    count.Transaction = transaction;
    count.CommandText =
        "SELECT COUNT(*) FROM batch_documents WHERE batch_id=$batch AND workflow_state='active';";
    count.Parameters.AddWithValue("$batch", batchId);
    VerifyPromisedDocumentCount(
        connection,
        transaction,
        batchId,
        Convert.ToInt32(count.ExecuteScalar(), CultureInfo.InvariantCulture));

    using var document = connection.CreateCommand();
    document.Transaction = transaction;
    document.CommandText =
        "SELECT document_json FROM batch_documents\n" +
        "WHERE job_id=$job AND batch_id=$batch AND workflow_state='active'\n" +
        "  AND document_id IN (SELECT value FROM json_each($ids))\nORDER BY position;";
    document.Parameters.AddWithValue("$job", jobId);
    document.Parameters.AddWithValue("$batch", batchId);
    // The ids are bound as one JSON array and expanded by `json_each`, so any number of ids uses
    // one parameter; an unknown id simply matches no row.
    document.Parameters.AddWithValue(
        "$ids",
        JsonSerializer.Serialize(requestedDocumentIds, _json));
    var documents = new List<DocumentResult>();
    using var rows = document.ExecuteReader();
    // Unlike `ReadReadinessBatch`, a row that deserializes to null throws here.
    while (rows.Read())
      documents.Add(
          JsonSerializer.Deserialize<DocumentResult>(rows.GetString(0), _json) ??
          throw new InvalidDataException("That document has no readable stored row."));
    // If none of the requested ids is active, the batch comes back with no documents.
    return result with { Documents = documents };
  }

  private bool BoundaryWasVerified(
      SqliteTransaction transaction, string jobId, string batchId, int? openingPageNumber)
  {
    // A document with no pages, or one opening on page 1, never queries the table.
    if (openingPageNumber is null or 1)
      return false;
    using var command = transaction.Connection.CreateCommand();
    command.Transaction = transaction;
    // True when any observation marks this page as a verified start within this job and batch.
    command.CommandText =
        "SELECT EXISTS(\n" +
        "    SELECT 1\n    FROM boundary_observations\n" +
        "    WHERE job_id = $jobId\n      AND batch_id = $batchId\n" +
        "      AND right_page_number = $pageNumber\n      AND verified_start = 1\n    LIMIT 1);";
    command.Parameters.AddWithValue("$jobId", jobId);
    command.Parameters.AddWithValue("$batchId", batchId);
    command.Parameters.AddWithValue("$pageNumber", openingPageNumber.Value);
    return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
  }
}
