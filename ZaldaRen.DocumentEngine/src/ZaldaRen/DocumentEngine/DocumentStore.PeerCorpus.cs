using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Collects, per reviewed field reading of a job, whether the automatic reading matched the
    /// person's verified value. Only rows with a non-blank prediction, a verified value and a
    /// verified document type are read; rows whose features JSON cannot be parsed are dropped.
    /// </summary>
    private List<(string DocumentId, string Type, string Field, bool Agreed)> ReaderFieldReadings(string jobId)
    {
        var rows = new List<(string, string, string, bool)>();
        var current = ReadJob(jobId);
        using var longLived = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = $"""
            SELECT t.verified_type, o.field_name, o.predicted_value, o.verified_value, o.features_json, o.document_id,
                   CASE WHEN json_valid(o.features_json) AND json_type(o.features_json, '$.source') = 'text'
                         AND (json_extract(o.features_json, '$.source') IN ($fastProvisional, $fastLayout, $fastLayoutBefore31)
                              OR json_extract(o.features_json, '$.source') LIKE 'lookup%'
                              OR json_extract(o.features_json, '$.source') LIKE '%barcode%'
                              OR json_extract(o.features_json, '$.source') LIKE 'layout map%'
                              OR json_extract(o.features_json, '$.source') LIKE '%learned recipe%'
                              OR substr(json_extract(o.features_json, '$.source'), 1, length($rulePrefix)) = $rulePrefix
                              OR substr(json_extract(o.features_json, '$.source'), 1, length($checkbox)) = $checkbox)
                        THEN 1 ELSE {PersonAnsweredField("o", "$j")} END AS by_person
            FROM field_value_observations o
            {TypeByDocumentJoin}
            WHERE o.job_id = $j AND o.verified_value IS NOT NULL AND t.verified_type IS NOT NULL
              AND TRIM(COALESCE(o.predicted_value, '')) <> '';
            """;
        command.Parameters.AddWithValue("$j", jobId);
        command.Parameters.AddWithValue("$fastProvisional", "GLiNER 2.5 Multi · confirm this initial reading");
        command.Parameters.AddWithValue("$fastLayout", "Selmetec Extract 3.1 · confirm this initial reading");
        command.Parameters.AddWithValue("$fastLayoutBefore31", "LayoutLM document reader · confirm this initial reading");
        command.Parameters.AddWithValue("$rulePrefix", "learned rule");
        command.Parameters.AddWithValue("$checkbox", "Checked box");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Column 6 is by_person; a reading that no route marks as person-answered is not
            // counted for or against the reader.
            if (!reader.GetBoolean(6)) continue;
            var type = reader.GetString(0);
            var field = reader.GetString(1);
            var predicted = reader.GetString(2);
            var verified = reader.GetString(3);
            string? source = null;
            string? observedType = null;
            try
            {
                // A null features column is read as an empty object, so the row still passes with
                // no source and no observed type.
                using var features = JsonDocument.Parse(reader.IsDBNull(4) ? "{}" : reader.GetString(4));
                if (features.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (features.RootElement.TryGetProperty("source", out var src) && src.ValueKind == JsonValueKind.String)
                        source = src.GetString();
                    if (features.RootElement.TryGetProperty("documentType", out var ty) && ty.ValueKind == JsonValueKind.String)
                        observedType = ty.GetString();
                }
            }
            catch (JsonException) { continue; }
            // Only the document type that owns this field can hold a correction for it: a
            // correction written while a page was being re-read elsewhere still carries the
            // type it was written for, and must not train the section it was never about.
            if (observedType is not null && !observedType.Equals(type, StringComparison.OrdinalIgnoreCase)) continue;
            // A path without the reader's voice has no direction to give another model.
            if (AnswerComparison.FieldRoute(source, false, false, false) != "reader")
                continue;
            if (FastReaderTrackRecord.IsFastReaderSource(source)) continue;
            // Fields absent from the job definition, or a job that cannot be read, compare as
            // "text".
            var kind = current?.DocumentTypes
                .FirstOrDefault(item => item.Name.Equals(type, StringComparison.OrdinalIgnoreCase))
                ?.Fields.FirstOrDefault(item => item.Name.Equals(field, StringComparison.OrdinalIgnoreCase))
                ?.Kind ?? "text";
            // Type and field are trimmed and upper-cased so that "Invoice " and "invoice" group
            // into one record below.
            rows.Add((reader.GetString(5), type.Trim().ToUpperInvariant(), field.Trim().ToUpperInvariant(),
                AnswerComparison.SameAnswer(predicted, verified, kind)));
        }

        return rows;
    }

    // The stored documents given, read as peer corpus entries by PeerDocumentQuery (DocumentStore.PeerWeighing.cs).
    private Dictionary<string, List<(long, long, PeerCorpusEntry)>> PeerCorpusRows(string jobId, IReadOnlyCollection<string> documentIds) =>
        new PeerDocumentQuery { store = this, jobId = jobId }.Load(documentIds)
            .ToDictionary(pair => pair.Key, pair => pair.Value.Select(row => (row.batchRow, row.position, row.entry)).ToList(), StringComparer.Ordinal);

    private List<PeerCorpusEntry> ReadPeerCorpus(string jobId)
    {
        using var longLived = EnterRead();
        // The validity string changes whenever one of the three switches changes, so a corpus
        // derived under other settings is not reused. With all three on it reads
        // "anchors+unlabelled+joined"; with all off it is empty.
        return DeriveByDocument<List<(long, long, PeerCorpusEntry)>>(_readConnection, null!, jobId, "read:peer-corpus",
                (WeighOtherBox ? "anchors" : "")
                + (OtherBoxUnlabelled ? "+unlabelled" : "") + (GroundAcrossLines ? "+joined" : ""),
                documentIds => PeerCorpusRows(jobId, documentIds), null, true)
            .Parts.Values
            .SelectMany(rows => rows)
            .OrderBy(row => row.Item1)
            .ThenBy(row => row.Item2)
            .ThenBy(row => row.Item3.DocumentId, StringComparer.Ordinal)
            .Select(row => row.Item3)
            .ToList();
    }

    // A single-field document answered with the whole page (the common mis-painting) spells
    // values that map back to several peer fields, plus every label around them; only a
    // spelling that appears on no page as one unbroken line says the answer reached too far.
    private IReadOnlySet<string>? JoinedPrintedOf(IReadOnlyList<FieldResult> fields, string collapsedText,
        Func<string> documentJson)
    {
        // Only values of at least 8 characters after collapsing, and not already printed in the
        // document text, are tested; shorter values join by chance too easily. Returns null rather
        // than an empty set when nothing qualifies.
        var values = fields.Where(IsPeerWeighable).Select(field => field.Value)
            .Where(value => DocumentPipeline.CollapseForAgreement(value).Length >= 8
                            && !PrintedIn(collapsedText, value)).Distinct(StringComparer.Ordinal).ToList();
        if (values.Count == 0) return null;
        // A document view that deserializes to null, or has no pages, gives an empty page list.
        var pages = (JsonSerializer.Deserialize<AnchorDocumentView>(documentJson(), _json)?.Pages ?? [])
            .Select(page => (IReadOnlyList<OcrLine>)page.Lines).ToList();
        var joined = values.Where(value => PrintedAcrossLines(pages, value)).ToHashSet(StringComparer.Ordinal);
        return joined.Count == 0 ? null : joined;
    }

    // Deterministic serialization of the derived peer corpus, so a test can compare the
    // parallel derivation's output to the sequential form without reaching private types.
    internal string DescribePeerCorpusForTests(string jobId) => JsonSerializer.Serialize(ReadPeerCorpus(jobId)
        .Select(entry => new
        {
            entry.DocumentId, entry.BatchId, entry.Type, entry.Text, entry.Answers,
            entry.ConfirmedAsWhole, entry.NeedsReview,
            Anchors = entry.Anchors is null ? null : new
            {
                entry.Anchors.Stamp,
                entry.Anchors.Anchor,
            },
            Joined = entry.JoinedPrinted?.Order(StringComparer.Ordinal).ToList(),
        }), _json);

    /// <summary>
    /// Weighs each confirmed, unreviewed document of the job against its peers of the same type and
    /// returns what PersistPeerWeights reports, or 0 when the corpus is empty or nothing was
    /// measured.
    /// </summary>
    public int RefreshFieldPeerEvidence(string jobId, IReadOnlySet<string>? scope = null)
    {
        // The pass runs through PeerWeighing (DocumentStore.PeerWeighing.cs), which holds what the weighing
        // reads: the corpus by type, the records, the shape groups, the schemas and the results.
        // Phase timing runs only when ZALDAREN_TRACE_CALLS is exactly "1".
        var weighing = new PeerWeighing
        {
            phaseClock = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1" ? Stopwatch.StartNew() : null,
            store = this, jobId = jobId, scope = scope,
            corpus = ReadPeerCorpus(jobId),
            replacements = new(), measured = new(StringComparer.Ordinal), deferredOpen = [],
        };
        weighing.Phase("corpus", weighing.corpus.Count);
        // An empty corpus returns before anything is marked weighed or saved.
        if (weighing.corpus.Count == 0) return 0;
        weighing.weighedBefore = PeerWeighedOf(jobId);
        // Fields the designer removed must not charge anything toward removing others: a record
        // on a position or shape says nothing about a different page that has no field there.
        using (EnterRead()) weighing.removedFields = RemovedFieldIds(jobId, _readConnection, null!);
        var readings = ReaderFieldReadings(jobId);
        // Per (type, field): how many reader readings agreed out of all of them.
        weighing.fieldRecord = readings.GroupBy(reading => (reading.Type, reading.Field))
            .ToDictionary(group => group.Key, group => (group.Count(reading => reading.Agreed), group.Count()));
        if (readings.Any(reading => !reading.Agreed) && weighing.corpus.Any(entry => !entry.NeedsReview && !entry.ConfirmedAsWhole))
        {
            // Only a reader disagreement needs the shape groups; an all-agreeing corpus has no
            // disagreers to excuse, so this whole-store rescan is skipped.
            weighing.Phase("readings");
            weighing.shapeOf = ShapeGroupsOf(jobId);
            weighing.shapeRecord = readings.Select(reading => (reading.DocumentId, reading.Type, reading.Field, reading.Agreed))
                .Where(weighing.HasShape)
                .GroupBy(weighing.ShapeKey)
                .ToDictionary(group => group.Key, group => (group.Count(reading => reading.Item4), group.Count()));
        }
        weighing.Phase("records");
        weighing.byType = weighing.corpus.GroupBy(entry => entry.Type).ToDictionary(group => group.Key, group => group.ToList());
        // The index a document has within its own type's list, from its first occurrence.
        weighing.positionOf = weighing.byType.Values.SelectMany(list => list.Select((entry, index) => (entry, index)))
            .GroupBy(item => item.entry.DocumentId).ToDictionary(group => group.Key, group => group.First().index);
        weighing.job = ReadJob(jobId);
        weighing.schemas = new(StringComparer.OrdinalIgnoreCase);
        foreach (var type in weighing.job?.DocumentTypes ?? [])
            if (type.Status != "removed") weighing.schemas.TryAdd(type.Name.Trim(), ToDocumentTypeSchema(type).Fields);
        foreach (var self in weighing.corpus.Where(weighing.NeedsWeighing))
        {
            if (!weighing.InScope(self.DocumentId)) continue;
            // A document already weighed and now open for review is deferred rather than read
            // again; one already weighed keeps its evidence and takes only the shape record.
            var weighed = weighing.weighedBefore.Contains(self.DocumentId);
            if (weighed && IsOpenForReview(jobId, self.DocumentId))
            {
                weighing.deferredOpen.Add(self.DocumentId);
                continue;
            }
            var peers = weighed ? [] : weighing.PeersOf(self);
            var byField = new Dictionary<string, FieldPeerEvidence>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in self.Fields.Where(field => weighing.IsWeighable(self, field)))
            {
                var evidence = weighing.WithShapeRecord(self, weighed ? field : field with { PeerEvidence = weighing.Weigh(self, peers, field) });
                // TryAdd keeps the first field when two names differ only in case.
                if (evidence is not null) byField.TryAdd(field.Name, evidence);
            }
            if (byField.Count > 0) weighing.measured[self.DocumentId] = byField;
        }
        AfterPeerPlanForTests?.Invoke(jobId);
        // Documents measured in this pass are not marked here; only those left unmeasured are.
        MarkPeerWeighed(jobId, weighing.corpus.Select(entry => entry.DocumentId).Where(id => !weighing.measured.ContainsKey(id)));
        SavePeerWeighed(jobId);
        weighing.Phase("measure", weighing.measured.Count);
        if (weighing.measured.Count == 0)
        {
            NoteDeferredOpen(jobId, DeferredByPeerEvidence, weighing.deferredOpen);
            return 0;
        }
        // The weighed set is saved again and deferred documents noted even when persisting throws.
        try
        {
            return PersistPeerWeights(jobId, weighing);
        }
        finally { SavePeerWeighed(jobId); NoteDeferredOpen(jobId, DeferredByPeerEvidence, weighing.deferredOpen); }
    }

    /// <summary>
    /// Writes the weighed evidence onto each measured document that is still active and not
    /// confirmed whole: every field reweighed by its evidence, or replaced by the answer another
    /// box gives, then the document settled again. Returns how many documents changed.
    /// </summary>
    private int PersistPeerWeights(string jobId, PeerWeighing weighing)
    {
        using var guard = Enter(nameof(PersistPeerWeights));
        using var transaction = _connection.BeginTransaction();
        var job = ReadJob(transaction, jobId);
        if (job is null) return 0;
        var changed = 0;
        foreach (var (documentId, byField) in weighing.measured)
        {
            string batchId; int position; DocumentResult? document;
            using (var read = _connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = "SELECT batch_id, position, document_json FROM batch_documents WHERE job_id=$job AND document_id=$document AND workflow_state='active' LIMIT 1;";
                read.Parameters.AddWithValue("$job", jobId);
                read.Parameters.AddWithValue("$document", documentId);
                using var reader = read.ExecuteReader();
                if (!reader.Read()) continue;
                batchId = reader.GetString(0);
                position = reader.GetInt32(1);
                document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(2), _json);
            }
            if (document is null || document.ConfirmedAsWhole) continue;
            var touched = false;
            var fields = document.Fields.Select(field =>
            {
                if (field.Verified || !byField.TryGetValue(field.Name, out var evidence)) return field;
                var reweighed = Reweighed(field, evidence, weighing.replacements.GetValueOrDefault((documentId, field.Name)),
                    weighing.SchemaOf(document.DocumentType, field));
                touched |= reweighed is not null;
                return reweighed ?? field;
            }).ToList();
            if (!touched) continue;
            WriteSettledDocument(transaction, job, jobId, batchId, documentId, SettleStored(job, document with { Fields = fields }, position));
            changed++;
        }
        transaction.Commit();
        return changed;
    }

    private static bool SameFieldName(string left, string right) =>
        left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);

    // A field that is new or renamed may not take a name another field of its type already has.
    private static void RefuseSecondFieldOfOneName(JobDefinition? current, IReadOnlyList<JobDocumentTypeDefinition> types)
    {
        // Types are matched to their current versions by Id, with ordinal comparison; a type with
        // no current version treats every field as new.
        foreach (var type in types)
        {
            var before = current?.DocumentTypes.FirstOrDefault(item => item.Id.Equals(type.Id, StringComparison.Ordinal));
            foreach (var field in type.Fields)
            {
                var existing = before?.Fields.FirstOrDefault(item => item.Id.Equals(field.Id, StringComparison.Ordinal));
                // A field that keeps its existing Id and its name, ignoring case and outer spaces,
                // is not checked, so clashes already stored do not block an unrelated edit.
                if (existing is not null && SameFieldName(existing.Name, field.Name)) continue;
                // Names are compared after trimming and without case, so "Total" and " total "
                // clash.
                if (type.Fields.Any(other => !other.Id.Equals(field.Id, StringComparison.Ordinal)
                                             && SameFieldName(other.Name, field.Name)))
                    throw new InvalidDataException(
                        $"\"{type.Name}\" already has a field named \"{field.Name.Trim()}\". Choose another name.");
            }
        }
    }
}
