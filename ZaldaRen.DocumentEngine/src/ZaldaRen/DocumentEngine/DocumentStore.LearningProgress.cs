/*
 * Reads a job's learning and speed statistics from the SQLite store: progress toward teaching
 * thresholds, recent per-stage throughput rates, per-batch speed and correction effort, and a
 * scorecard of predictions against verified answers. The snapshot readers run inside ReadSnapshot
 * and pass its connection and transaction to static helpers, so their several queries see one
 * consistent state. GetJobSpeedHistory and GetLearningEffort instead take a Guard from Enter and
 * query _connection directly. The scorecard shares ReadGroupedAgreement and Agrees for types and
 * fields. A test helper renders two independently computed readings of the learning panel as
 * strings so they can be compared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
  /// <summary>
  /// Rebuilds layout field evidence counts from the parsed layout entries and the confirmed first
  /// pages, returning one (layout id, field name, example count) triple per evidence route. Entries
  /// with no Members, or whose Members count differs from their Marks count, are dropped. Each
  /// member is paired by slot index with its marks, so Members[i] gets Marks[i] as an ordinal set.
  /// </summary>
  private IReadOnlyList<(string, string, int)> LayoutFieldEvidenceCountsInFull(string jobId, IReadOnlyList<LayoutSnapshotEntry> entries)
  {
    List<LayoutFingerprint.LearnedLayout> layouts = entries
      .Where(entry => entry.Members is not null && entry.Members.Count == entry.Marks.Count)
      .Select(entry => new LayoutFingerprint.LearnedLayout(
        entry.Id,
        entry.DocumentType,
        [.. entry.Members.Select((documentId, slot) => (documentId, new HashSet<string>(entry.Marks[slot], StringComparer.Ordinal)))],
        new HashSet<string>(),
        null,
        null,
        null))
      .ToList();

    // Every document returned contributes its first page. Only confirmed documents with a
    // non-blank type enter confirmedTypes. If an id appears twice, the later row overwrites the
    // earlier one in both maps.
    Dictionary<string, string> confirmedTypes = new(StringComparer.Ordinal);
    Dictionary<string, PageResult> firstPages = new(StringComparer.Ordinal);
    foreach ((string documentId, string documentType, PageResult firstPage, bool confirmed) in ConfirmedFirstPagesUnlocked(jobId))
    {
      firstPages[documentId] = firstPage;
      if (confirmed && !string.IsNullOrWhiteSpace(documentType))
      {
        confirmedTypes[documentId] = documentType;
      }
    }

    using Guard guard = EnterRead();
    // Evidence is collected on _readConnection under the read guard, which is entered only after
    // the first-page query above has finished.
    return [.. CollectLayoutFieldEvidence(jobId, layouts, confirmedTypes, firstPages, null, _readConnection)
      .Select(route => (route.LayoutId, route.FieldName, route.Examples.Count))];
  }

  // One reading of the learning panel's parts as text, so a kept reading and a full one compare as strings.
  private string DescribeLearningPanelPart((int Experiments, int Documents, int Lines) tableUse,
    IReadOnlyList<(string, string, int)> fieldEvidence, LearningCapabilityReport capability) =>
    $"tables {tableUse.Experiments}/{tableUse.Documents}/{tableUse.Lines}; fields "
    + string.Join(",", fieldEvidence.OrderBy(item => item.Item1, StringComparer.Ordinal)
        .ThenBy(item => item.Item2, StringComparer.Ordinal).Select(item => $"{item.Item1}:{item.Item2}={item.Item3}"))
    + "; capability " + JsonSerializer.Serialize(capability, _json);

  /// <summary>
  /// Both strings are built from the same parsed layout entries, so any difference comes only from
  /// the readers. The first uses TableImprovementUse, LayoutFieldEvidenceCounts and capability
  /// measured with true. The second uses the InFull table and evidence readers and capability
  /// measured with false.
  /// </summary>
  internal (string, string) DescribeLearningPanelPartsForTests(string jobId)
  {
    IReadOnlyList<LayoutSnapshotEntry> entries = ParsedLayoutEntries(jobId);
    return (
      DescribeLearningPanelPart(TableImprovementUse(jobId), LayoutFieldEvidenceCounts(jobId, entries), MeasureLearningCapabilityForTests(jobId, true)),
      DescribeLearningPanelPart(TableImprovementUseInFullForTests(jobId), LayoutFieldEvidenceCountsInFull(jobId, entries), MeasureLearningCapabilityForTests(jobId, false)));
  }

  public IReadOnlyList<LearningProgress> GetLearningProgress(string jobId) =>
    ReadSnapshot<IReadOnlyList<LearningProgress>>((connection, transaction) => ReadLearningProgress(connection, transaction, jobId));

  private static IReadOnlyList<LearningProgress> ReadLearningProgress(SqliteConnection connection, SqliteTransaction transaction, string jobId)
  {
    // The document-type threshold is tuned per job. The field and barcode thresholds below are
    // fixed constants.
    int examplesNeeded = ReadTypeTuning(connection, transaction, jobId).ExamplesNeeded;
    List<LearningProgress> progress = [];

    using (SqliteCommand typeCommand = connection.CreateCommand())
    {
      typeCommand.Transaction = transaction;
      // A bucket is the trimmed verified type when one is present, otherwise the trimmed predicted
      // type. Taught counts distinct documents with a verified type that also pass TeachesType.
      // Waiting counts distinct documents with no verified type. Rows whose bucket is null or
      // empty are discarded.
      typeCommand.CommandText =
        "SELECT COALESCE(NULLIF(TRIM(verified_type), ''), TRIM(predicted_type)) AS bucket,\n" +
        "       COUNT(DISTINCT CASE WHEN TRIM(COALESCE(verified_type, '')) <> '' AND " + TeachesType("document_type_observations", "$jobId") + " THEN document_id END),\n" +
        "       COUNT(DISTINCT CASE WHEN TRIM(COALESCE(verified_type, '')) = '' THEN document_id END)\n" +
        "FROM document_type_observations\n" +
        "WHERE job_id = $jobId\n" +
        "GROUP BY bucket\n" +
        "HAVING bucket IS NOT NULL AND bucket <> '';";
      typeCommand.Parameters.AddWithValue("$jobId", jobId);
      using SqliteDataReader reader = typeCommand.ExecuteReader();
      while (reader.Read())
      {
        string documentType = reader.GetString(0);
        int taught = reader.GetInt32(1);
        int waiting = reader.GetInt32(2);
        // A type is listed only while it is still below the threshold and has some activity.
        // Example: examplesNeeded 3, taught 1, waiting 2 gives remaining 2. With taught 3 the type
        // is omitted entirely.
        if (taught < examplesNeeded && (taught > 0 || waiting > 0))
        {
          progress.Add(new LearningProgress("document-type", documentType, taught, examplesNeeded, examplesNeeded - taught, waiting, "recognise " + documentType + " on sight"));
        }
      }
    }

    using (SqliteCommand fieldCommand = connection.CreateCommand())
    {
      const int fieldExamplesNeeded = 5;
      const int distinctValuesNeeded = 3;
      fieldCommand.Transaction = transaction;
      // Each field observation is joined to the type observation for the same job, batch and
      // document to find its bucket. Distinct values are counted after UPPER(TRIM()), so "ab1" and
      // " AB1 " count as one value. Only non-blank verified values that pass TeachesField are
      // counted.
      fieldCommand.CommandText =
        "SELECT COALESCE(NULLIF(TRIM(t.verified_type), ''), TRIM(t.predicted_type)) AS bucket,\n" +
        "       f.field_name,\n" +
        "       COUNT(DISTINCT f.document_id),\n" +
        "       COUNT(DISTINCT UPPER(TRIM(f.verified_value)))\n" +
        "FROM field_value_observations f\n" +
        "JOIN document_type_observations t\n" +
        "  ON t.job_id = f.job_id AND t.batch_id = f.batch_id AND t.document_id = f.document_id\n" +
        "WHERE f.job_id = $jobId AND f.verified_value IS NOT NULL AND TRIM(f.verified_value) <> ''\n" +
        "  AND " + TeachesField("f", "$jobId") + "\n" +
        "GROUP BY bucket, f.field_name\n" +
        "HAVING bucket IS NOT NULL AND bucket <> '';";
      fieldCommand.Parameters.AddWithValue("$jobId", jobId);
      using SqliteDataReader reader = fieldCommand.ExecuteReader();
      while (reader.Read())
      {
        string documentType = reader.GetString(0);
        string fieldName = reader.GetString(1);
        int documents = reader.GetInt32(2);
        int distinctValues = reader.GetInt32(3);
        // A field stays listed until it has both 5 documents and 3 distinct values. Remaining is
        // the larger of the two gaps: 6 documents with 1 distinct value gives max(-1, 2) = 2.
        // Field entries always report 0 waiting.
        if (documents > 0 && (documents < fieldExamplesNeeded || distinctValues < distinctValuesNeeded))
        {
          int remaining = Math.Max(fieldExamplesNeeded - documents, distinctValuesNeeded - distinctValues);
          progress.Add(new LearningProgress("field-format", fieldName, documents, fieldExamplesNeeded, Math.Max(1, remaining), 0, $"check that {fieldName} on {documentType} looks right before you do"));
        }
      }
    }

    using (SqliteCommand barcodeCommand = connection.CreateCommand())
    {
      barcodeCommand.Transaction = transaction;
      // Only observations whose features_json $.source starts with "barcode", ignoring case, are
      // counted. They are grouped by field name alone, across all document types.
      barcodeCommand.CommandText =
        "SELECT field_name,\n" +
        "       COUNT(DISTINCT CASE WHEN TRIM(COALESCE(verified_value, '')) <> '' AND " + TeachesField("field_value_observations", "$jobId") + " THEN document_id END),\n" +
        "       COUNT(DISTINCT CASE WHEN TRIM(COALESCE(verified_value, '')) = '' THEN document_id END)\n" +
        "FROM field_value_observations\n" +
        "WHERE job_id = $jobId\n" +
        "  AND LOWER(COALESCE(json_extract(features_json, '$.source'), '')) LIKE 'barcode%'\n" +
        "GROUP BY field_name;";
      barcodeCommand.Parameters.AddWithValue("$jobId", jobId);
      using SqliteDataReader reader = barcodeCommand.ExecuteReader();
      while (reader.Read())
      {
        string fieldName = reader.GetString(0);
        int taught = reader.GetInt32(1);
        int waiting = reader.GetInt32(2);
        int barcodeExamplesNeeded = 4;
        if (taught < barcodeExamplesNeeded && (taught > 0 || waiting > 0))
        {
          progress.Add(new LearningProgress("barcode-field", fieldName, taught, barcodeExamplesNeeded, barcodeExamplesNeeded - taught, waiting, "read " + fieldName + " straight from the barcode"));
        }
      }
    }

    // Entries closest to completion come first. Ties are broken by the most waiting documents,
    // then by subject ignoring case.
    return [.. progress
      .OrderBy(item => item.Remaining)
      .ThenByDescending(item => item.Waiting)
      .ThenBy(item => item.Subject, StringComparer.OrdinalIgnoreCase)];
  }

  /// <summary>
  /// Only batches that are completed, have timings and have a positive page count are read, at most
  /// 200 of them, newest first. The same page-count expression appears in both SELECT and WHERE. It
  /// prefers the sum over batch_documents, then the batch's own page_count, then 0.
  /// </summary>
  public RecordedStageRates GetRecordedStageRates() =>
    ReadSnapshot<RecordedStageRates>((connection, transaction) =>
    {
      using SqliteCommand command = connection.CreateCommand();
      command.Transaction = transaction;
      command.CommandText =
        "SELECT batch_id, completed_at,\n" +
        "       COALESCE((SELECT SUM(page_count) FROM batch_documents d WHERE d.batch_id = batches.batch_id), page_count, 0),\n" +
        "       timings_json\n" +
        "FROM batches\n" +
        "WHERE completed_at IS NOT NULL AND timings_json IS NOT NULL\n" +
        "  AND COALESCE((SELECT SUM(page_count) FROM batch_documents d WHERE d.batch_id = batches.batch_id), page_count, 0) > 0\n" +
        "ORDER BY completed_at DESC\n" +
        "LIMIT $batches;";
      command.Parameters.AddWithValue("$batches", 200);
      using SqliteDataReader reader = command.ExecuteReader();

      RecentStageRate rasterization = new();
      RecentStageRate recognition = new();
      RecentStageRate barcode = new();
      RecentStageRate extraction = new();
      while (reader.Read())
      {
        PipelineTimings timings;
        try
        {
          // A timings blob that fails to parse, or that parses to null, skips the batch rather
          // than failing the whole read.
          timings = JsonSerializer.Deserialize<PipelineTimings>(reader.GetString(3), _json);
        }
        catch (JsonException)
        {
          continue;
        }

        if (timings is null)
        {
          continue;
        }

        string batchId = reader.GetString(0);
        DateTimeOffset completedAt = DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture);
        rasterization.Add(batchId, completedAt, timings.RasterizedPages, timings.RasterizationMilliseconds);
        recognition.Add(batchId, completedAt, timings.RecognizedPages, timings.RecognitionWallMilliseconds);
        barcode.Add(batchId, completedAt, timings.BarcodeDecodedPages, timings.BarcodeComputeMilliseconds);
        extraction.Add(batchId, completedAt, timings.ExtractedPages, timings.ExtractionMilliseconds);
        // Reading stops early once all four accumulators report Full, so older batches beyond that
        // point are never parsed.
        if (rasterization.Full && recognition.Full && barcode.Full && extraction.Full)
        {
          break;
        }
      }

      RecordedStageRates rates = new(rasterization.Rate(), recognition.Rate(), barcode.Rate(), extraction.Rate());
      // Null is returned when no stage produced a rate, rather than a record of four nulls.
      return rates is { Rasterization: null, Recognition: null, BarcodeAcrossLanes: null, Extraction: null } ? null : rates;
    });

  public JobSpeedHistory GetJobSpeedHistory(string jobId)
  {
    using Guard guard = Enter(nameof(GetJobSpeedHistory));
    List<JobSpeedPoint> points = [];
    using (SqliteCommand command = _connection.CreateCommand())
    {
      // Pages and documents prefer the counts stored in the timings JSON. Duration prefers
      // $.totalMilliseconds, otherwise it uses the julianday difference times 86,400,000 ms per
      // day. The last column counts documents whose type source starts with "layout" or equals
      // "confirmed-examples".
      command.CommandText =
        "SELECT b.batch_id, b.completed_at,\n" +
        "       -- Workspace counts fall as documents are exported. Speed\n" +
        "       -- history describes the work the batch completed, so it\n" +
        "       -- counts every immutable document row, including terminal\n" +
        "       -- ones, rather than claiming the batch never happened.\n" +
        "       -- A re-read told to stop read only what its timings name (readPages, readDocuments): its time\n" +
        "       -- is over those, never over the documents it left as they were.\n" +
        "       COALESCE(json_extract(b.timings_json, '$.readPages'),\n" +
        "                (SELECT SUM(page_count) FROM batch_documents d WHERE d.batch_id = b.batch_id), b.page_count, 0),\n" +
        "       COALESCE(json_extract(b.timings_json, '$.readDocuments'),\n" +
        "                (SELECT COUNT(*) FROM batch_documents d WHERE d.batch_id = b.batch_id), b.document_count, 0),\n" +
        "       COALESCE(json_extract(b.timings_json, '$.totalMilliseconds'),\n" +
        "                (julianday(b.completed_at) - julianday(b.started_at)) * 86400000.0),\n" +
        "       -- Counted from the batch_documents rows, not the result\n" +
        "       -- blob: a slim batch header stores no documents inline.\n" +
        "       (SELECT COUNT(*) FROM batch_documents d\n" +
        "         WHERE d.batch_id = b.batch_id\n" +
        "           AND (json_extract(d.document_json, '$.documentTypeSource') LIKE 'layout%'\n" +
        "            OR json_extract(d.document_json, '$.documentTypeSource') = 'confirmed-examples'))\n" +
        "FROM batches b\n" +
        "WHERE b.job_id = $jobId AND b.completed_at IS NOT NULL\n" +
        "ORDER BY b.completed_at;";
      command.Parameters.AddWithValue("$jobId", jobId);
      using SqliteDataReader reader = command.ExecuteReader();
      while (reader.Read())
      {
        int pages = reader.GetInt32(2);
        double milliseconds = reader.IsDBNull(4) ? 0d : reader.GetDouble(4);
        // Batches with no pages or no positive duration are skipped, which also keeps the
        // pages-per-minute division well defined.
        if (pages <= 0 || milliseconds <= 0d)
        {
          continue;
        }

        int documents = reader.GetInt32(3);
        int recognisedByLayout = reader.GetInt32(5);
        // Speed is pages per minute, rounded to one place: 120 pages over 90,000 ms is 120 / 1.5 =
        // 80.0. The layout share is rounded to four places: 3 of 8 documents gives 0.375. A batch
        // with no documents gets a share of 0.
        points.Add(new JobSpeedPoint(
          reader.GetString(0),
          DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
          pages,
          documents,
          Math.Round(pages / (milliseconds / 60000d), 1),
          recognisedByLayout,
          documents > 0 ? Math.Round((double)recognisedByLayout / documents, 4) : 0d));
      }
    }

    // The flag is true only when more than one point survived the filters.
    return new JobSpeedHistory(jobId, points.Count > 1, points);
  }

  public LearningEffort GetLearningEffort(string jobId)
  {
    using Guard guard = Enter(nameof(GetLearningEffort));
    List<LearningEffortPoint> points = [];
    using (SqliteCommand command = _connection.CreateCommand())
    {
      // Batches are ordered by start time. The count excludes correction kinds ending in
      // "-verified", as well as document and table confirmations and confirmation withdrawals.
      command.CommandText =
        "SELECT b.batch_id, b.started_at,\n" +
        "       COALESCE((SELECT SUM(page_count) FROM batch_documents d WHERE d.batch_id = b.batch_id), b.page_count, 0),\n" +
        "       (SELECT COUNT(*) FROM correction_events c\n" +
        "         WHERE c.job_id = b.job_id AND c.batch_id = b.batch_id\n" +
        "           AND c.kind NOT LIKE '%-verified'\n" +
        "           AND c.kind NOT IN ('document-confirmed', 'table-confirmed', 'confirmation-withdrawn'))\n" +
        "FROM batches b\n" +
        "WHERE b.job_id = $jobId\n" +
        "ORDER BY b.started_at;";
      command.Parameters.AddWithValue("$jobId", jobId);
      using SqliteDataReader reader = command.ExecuteReader();
      while (reader.Read())
      {
        int pages = reader.GetInt32(2);
        // Batches with no pages are skipped so the per-100-pages rate never divides by zero.
        if (pages <= 0)
        {
          continue;
        }

        int corrections = reader.GetInt32(3);
        // Corrections per 100 pages, rounded to two places: 6 corrections over 40 pages gives
        // 15.0.
        points.Add(new LearningEffortPoint(
          reader.GetString(0),
          DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
          pages,
          corrections,
          Math.Round(corrections * 100d / pages, 2)));
      }
    }

    return new LearningEffort(jobId, points.Count > 1, points);
  }

  public LearningScorecard GetLearningScorecard(string jobId) =>
    ReadSnapshot<LearningScorecard>((connection, transaction) => ReadLearningScorecard(connection, transaction, jobId));

  private static LearningScorecard ReadLearningScorecard(SqliteConnection connection, SqliteTransaction transaction, string jobId)
  {
    (List<GroupedAgreement> types, int typesVerified, int typesAgreed) = ReadGroupedAgreement(
      connection,
      transaction,
      "SELECT d.verified_type AS bucket, d.predicted_type, d.verified_type\n" +
      "FROM document_type_observations d\n" +
      "WHERE d.job_id = $jobId AND d.verified_type IS NOT NULL AND " + PersonAnsweredType("d", "$jobId") + ";",
      jobId);
    (List<GroupedAgreement> fields, int fieldsVerified, int fieldsAgreed) = ReadGroupedAgreement(
      connection,
      transaction,
      "SELECT o.field_name AS bucket, o.predicted_value, o.verified_value\n" +
      "FROM field_value_observations o\n" +
      "WHERE o.job_id = $jobId AND o.verified_value IS NOT NULL AND " + PersonAnsweredField("o", "$jobId") + ";",
      jobId);

    int boundariesVerified = 0;
    int boundariesAgreed = 0;
    using (SqliteCommand command = connection.CreateCommand())
    {
      command.Transaction = transaction;
      command.CommandText = "SELECT predicted_start, verified_start FROM boundary_observations WHERE job_id = $jobId AND verified_start IS NOT NULL;";
      command.Parameters.AddWithValue("$jobId", jobId);
      using SqliteDataReader reader = command.ExecuteReader();
      while (reader.Read())
      {
        boundariesVerified++;
        // A boundary agrees only when the predicted and verified start are exactly equal integers.
        if (reader.GetInt32(0) == reader.GetInt32(1))
        {
          boundariesAgreed++;
        }
      }
    }

    // Each area's readiness flag needs at least 10 verified answers in that area alone. The
    // overall flag needs 10 across all three areas combined. Types are listed worst agreement
    // first, then by name. Fields are listed worst first, then by most verified.
    return new LearningScorecard(
      jobId,
      typesVerified,
      fieldsVerified,
      boundariesVerified,
      Rate(typesAgreed, typesVerified),
      Rate(fieldsAgreed, fieldsVerified),
      Rate(boundariesAgreed, boundariesVerified),
      typesVerified + fieldsVerified + boundariesVerified >= 10,
      typesVerified >= 10,
      fieldsVerified >= 10,
      boundariesVerified >= 10,
      [.. types
        .OrderBy(entry => entry.Agreement)
        .ThenBy(entry => entry.Bucket)
        .Select(entry => new LearningTypeScore(entry.Bucket, entry.Verified, entry.Agreed, entry.Agreement))],
      [.. fields
        .OrderBy(entry => entry.Agreement)
        .ThenByDescending(entry => entry.Verified)
        .Select(entry => new LearningFieldScore(entry.Bucket, entry.Verified, entry.Agreed, entry.Agreement))]);

    // An area with no samples gets a rate of 0. Otherwise the rate is rounded to four places: 7 of
    // 9 gives 0.7778.
    static double Rate(int agreed, int total) =>
      total == 0 ? 0d : Math.Round((double)agreed / total, 4);
  }

  /// <summary>
  /// A blank prediction never agrees. A null verified value is treated as empty. Both sides are
  /// trimmed and compared ignoring case, so " Invoice" agrees with "invoice".
  /// </summary>
  private static bool Agrees(string predicted, string verified) =>
    !string.IsNullOrWhiteSpace(predicted)
    && string.Equals(predicted.Trim(), (verified ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// The SQL must select bucket, predicted and verified in that order and must use $jobId. The
  /// returned totals include rows with a blank bucket, but those rows join no group, so the group
  /// sums can be lower than the totals.
  /// </summary>
  private static (List<GroupedAgreement>, int, int) ReadGroupedAgreement(SqliteConnection connection, SqliteTransaction transaction, string sql, string jobId)
  {
    // Buckets are keyed ignoring case, so "Invoice" and "INVOICE" merge into one group.
    Dictionary<string, (int Verified, int Agreed)> buckets = new(StringComparer.OrdinalIgnoreCase);
    int verified = 0;
    int agreed = 0;
    using SqliteCommand command = connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText = sql;
    command.Parameters.AddWithValue("$jobId", jobId);
    using SqliteDataReader reader = command.ExecuteReader();
    while (reader.Read())
    {
      bool agrees = Agrees(
        reader.IsDBNull(1) ? null : reader.GetString(1),
        reader.IsDBNull(2) ? null : reader.GetString(2));
      verified++;
      if (agrees)
      {
        agreed++;
      }

      string bucket = reader.IsDBNull(0) ? "" : reader.GetString(0);
      if (string.IsNullOrWhiteSpace(bucket))
      {
        continue;
      }

      (int Verified, int Agreed) counts = buckets.TryGetValue(bucket, out var existing) ? existing : (0, 0);
      buckets[bucket] = (counts.Verified + 1, counts.Agreed + (agrees ? 1 : 0));
    }

    List<GroupedAgreement> grouped = buckets
      .Select(entry => new GroupedAgreement(
        entry.Key,
        entry.Value.Verified,
        entry.Value.Agreed,
        entry.Value.Verified == 0 ? 0d : Math.Round((double)entry.Value.Agreed / entry.Value.Verified, 4)))
      .ToList();
    return (grouped, verified, agreed);
  }
}
