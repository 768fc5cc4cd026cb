using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    // Whether a field already reads the value, ignoring case and spacing.
    private static bool MineEngagedField(FieldResult read, string value) =>
        read.Value is { Length: > 0 } reading
        && CollapseWhitespace(reading).Equals(CollapseWhitespace(value), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Suggests adding a field to a document type when printings of that type show the
    /// field's label beside a value, no field on the type collects it yet, and another
    /// type in the job already does.
    ///
    /// The mapping is learned from one half of the printings and scored on the other
    /// half, and a suggestion is only made when it reads the value back on enough of
    /// the printings it was not learned from.
    /// </summary>
    private IReadOnlyList<SuggestionCandidateDraft> MineNewFieldSuggestions(
        JobDefinition job,
        IReadOnlyDictionary<string, ProcessResult> batches,
        IReadOnlyDictionary<string, (string Document, int Page, string Source)> decisions)
    {
        var now = DateTimeOffset.UtcNow;

        // each printing goes against the type it was resolved to. A printing
        // contributes when its type was confirmed, came from a layout, or came from
        // confirmed examples.
        var mined = new List<(JobDocumentTypeDefinition Type, DocumentResult Document)>();
        foreach (var batch in batches.Values)
        {
            if (batch is null)
            {
                continue;
            }

            foreach (var document in batch.Documents)
            {
                // Printings without pages are skipped because field mining reads Pages[0]
                // unconditionally.
                if (document.Pages.Count == 0)
                {
                    continue;
                }

                var source = document.DocumentTypeSource ?? "";
                // A printing counts when its type was verified, when its type source begins with
                // "layout", or when it is exactly "confirmed-examples". Any other source,
                // including none, is left out.
                if (!document.DocumentTypeVerified && !source.StartsWith("layout", StringComparison.Ordinal) && source != "confirmed-examples")
                {
                    continue;
                }

                var type = ResolveJobType(job, document);
                if (type is not null)
                {
                    mined.Add((type, document));
                }
            }
        }

        // With no qualifying printings there is nothing to group, so an empty list is returned.
        if (mined.Count is 0)
        {
            return [];
        }

        var drafts = new List<SuggestionCandidateDraft>();

        foreach (var group in mined.GroupBy(static item => item.Type.Id, StringComparer.Ordinal))
        {
            var printings = group.Select(static item => item.Document).ToList();
            var held = new HashSet<string>(group.First().Type.Fields.Select(static field => field.Name), StringComparer.Ordinal);
            foreach (var field in group.First().Type.Fields)
            {
                if (!string.IsNullOrWhiteSpace(field.SemanticId))
                {
                    held.Add(CompactName(field.SemanticId));
                }
            }

            // the strongest candidate for this type wins
            (SuggestionCandidateDraft Candidate, int Count)? strongest = null;

            // Every field this type does not hold yet which another type in the same
            // job already collects.
            foreach (var field in job.DocumentTypes
                         .Where(item => !string.Equals(item.Id, group.Key, StringComparison.Ordinal))
                         .SelectMany(static item => item.Fields)
                         .Where(field => !string.IsNullOrWhiteSpace(field.SemanticId) && !held.Contains(CompactName(field.SemanticId)))
                         .GroupBy(static field => CompactName(field.SemanticId), StringComparer.Ordinal)
                         .Select(static group => group.First())
                         .ToList())
            {
                var canonical = CompactName(field.Name);
                var examples = new List<(DocumentResult Document, string Source, string Identity, string Value)>();

                foreach (var document in printings)
                {
                    var lines = document.Pages[0].Lines;
                    string? source = null;
                    string? identity = null;
                    string? value = null;

                    // The loop stops at the first line that yields a value, because source is then
                    // set. A "prefix" match hits the continue and ends the loop the same way, so
                    // only one candidate per printing is ever taken.
                    for (var index = 0; index < lines.Count && source is null; index++)
                    {
                        var text = CollapseWhitespace(lines[index].Text);
                        if (text.Length is 0)
                        {
                            continue;
                        }

                        // "SKU: 8472-A" on the one line
                        var separator = text.IndexOfAny([':', '#']);
                        // A separator at position 0 is ignored, so the label before it is never
                        // empty. The text after the separator must also be non-blank to count as a
                        // value.
                        if (separator > 0 && CompactName(text[..separator]).Equals(canonical, StringComparison.Ordinal) && text[(separator + 1)..].Trim().Length > 0)
                        {
                            source = "prefix";
                            // The identity keeps the separator. "SKU:" and "SKU#" therefore become
                            // different mappings and are counted apart when examples are grouped
                            // below.
                            identity = text[..(separator + 1)];
                            value = text[(separator + 1)..].Trim();
                            continue;
                        }

                        // the name alone, with its value on the line under it
                        if (CompactName(text).Equals(canonical, StringComparison.Ordinal)
                            && index + 1 < lines.Count
                            && CollapseWhitespace(lines[index + 1].Text).Length > 0)
                        {
                            source = "label-above";
                            identity = text;
                            value = CollapseWhitespace(lines[index + 1].Text);
                        }
                    }

                    // a printing on which a field already reads this value is not
                    // evidence that nothing collects it
                    if (source is null || identity is null || value is null || document.Fields.Any(read => MineEngagedField(read, value)))
                    {
                        continue;
                    }

                    examples.Add((document, source, identity, value));
                }

                // Fewer than three raw examples cannot leave three agreeing ones, so the field is
                // skipped early.
                if (examples.Count < 3)
                {
                    continue;
                }

                // the attribute most examples agree on
                var map = examples
                    .GroupBy(static item => (item.Source, item.Identity))
                    .OrderByDescending(static grp => grp.Count())
                    .First();
                var agreed = map.ToList();
                // Only examples sharing the most common source and identity are used. Outliers
                // with another label form are dropped rather than blended in.
                if (agreed.Count < 3)
                {
                    continue;
                }

                // The mapping is written from one half of the printings and scored on
                // the other half, which it was never derived from. With too few
                // printings there is no held-out half and nothing is suggested.
                var split = HeldOut.Split(agreed, 1);
                if (split is not (var training, var heldOut))
                {
                    continue;
                }

                var mapping = new LayoutFieldMap(
                    string.Empty, field.Name, map.Key.Item1, map.Key.Item2, 1, training.Count);

                // Every training example must read back through the mapping it produced. A mapping
                // that fails on its own source data is discarded before held-out scoring.
                if (!training.All(candidate => Found(mapping, candidate.Document, candidate.Source, candidate.Value)))
                {
                    continue;
                }

                var applied = heldOut.Count(candidate => Found(mapping, candidate.Document, candidate.Source, candidate.Value));
                // Precision is measured on the held-out half only. For example, 3 of 4 held-out
                // printings read back gives 0.75, which must reach PrecisionFloor.
                var precision = (double)applied / heldOut.Count;
                if (precision < PrecisionFloor)
                {
                    continue;
                }

                var evidence = agreed.Select(static item => item.Document.Id).OrderBy(static id => id, StringComparer.Ordinal).ToList();
                // At most three distinct values are kept. The "different value" count in the
                // explanation therefore never exceeds 3.
                var mirrors = agreed.Select(static item => item.Value).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();

                var key = "new-field:" + group.Key + ":" + CompactName(field.Name);
                var proposed = "new-field";
                var produced = new StringBuilder()
                    .Append("Add \"").Append(field.Name).Append("\" to ").Append(group.First().Type.Name)
                    .Append(" - printed on ").Append(agreed.Count).Append(", and nothing collects it")
                    .ToString();

                var why = new StringBuilder()
                    .Append('"').Append(field.Name).Append("\" is printed beside a value on ")
                    .Append(Counted(agreed.Count, group.First().Type.Name + " document")).Append(", with ")
                    .Append(Counted(mirrors.Count, "different value")).Append(".\n")
                    .Append("No field on ").Append(group.First().Type.Name).Append(" holds it today, and you already collect it on another type.\n")
                    .Append("Read back correctly on ").Append(Counted(applied, group.First().Type.Name + " document"))
                    .Append(' ').Append(EngineText.ProductName).Append(" had not looked at while working this out.\n")
                    .Append("Apply adds it to ").Append(group.First().Type.Name)
                    .Append(" and reads it on the open batch. Nothing you confirmed is replaced.")
                    .ToString();

                var profile = JsonSerializer.Serialize(
                    new NewFieldSuggestionPayload(
                        group.First().Type.Id, field.Name, field.Kind,
                        map.Key.Item1, map.Key.Item2, 1, mirrors, evidence),
                    _json);

                var candidate = new SuggestionCandidateDraft(
                    key, proposed, produced, why, agreed.Count, precision,
                    TargetTypeId: group.First().Type.Id,
                    TargetFieldId: null,
                    PayloadJson: profile,
                    EvidenceJson: JsonSerializer.Serialize(new { Documents = evidence }, _json));

                // A key that Obsolete rejects against earlier decisions is dropped before it can
                // compete. A weaker field may then become the type's single suggestion.
                if (Obsolete(candidate.Key, agreed.Count, decisions, now))
                {
                    continue;
                }

                // Strictly greater only, so on a tie the field met first in job order keeps the
                // slot. At most one new-field draft is produced per document type.
                if (strongest is null || agreed.Count > strongest.Value.Count)
                {
                    strongest = (candidate, agreed.Count);
                }
            }

            if (strongest is not null)
            {
                drafts.Add(strongest.Value.Candidate);
            }
        }

        return drafts;
    }

    /// <summary>
    /// Turns rows somebody confirmed into "this field is this barcode" candidates:
    /// group the rows by the field they belong to, measure whether a barcode of one
    /// symbology actually carried the confirmed value, and only then write a rule down.
    /// </summary>
    private IReadOnlyList<SuggestionCandidateDraft> MineBarcodeFieldSuggestions(
        JobDefinition job,
        IReadOnlyList<VerifiedFieldValueRow> rows,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, DocumentResult>> documentsByBatch)
    {
        // Resolve every row to the document that holds it, keeping the barcode
        // values as they were read. A row is only usable when the document is
        // still present and the job still knows the field.
        var observations = new List<VerifiedFieldBarcodeObservation>();
        // The cache is keyed by object identity, so each document's barcodes are normalized once
        // and reused by every confirmed row on that document.
        var barcodeValuesByDocument = new Dictionary<object, List<(BarcodeResult Barcode, string Value)>>(ReferenceEqualityComparer.Instance);

        foreach (var row in rows)
        {
            var document = FindMinedDocument(documentsByBatch, row.BatchId, row.DocumentId);
            if (document is null)
            {
                continue;
            }

            var type = ResolveJobType(job, document);
            var field = type?.Fields.FirstOrDefault(item => item.Name.Equals(row.FieldName, StringComparison.OrdinalIgnoreCase));
            // Line-item fields are excluded because a single confirmed value cannot be matched
            // against one barcode reading.
            if (type is null || field is null || field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var verifiedValue = row.VerifiedValue;
            if (!barcodeValuesByDocument.TryGetValue(document, out var barcodes))
            {
                barcodeValuesByDocument[document] = barcodes = document.Pages
                    .SelectMany(static page => page.Barcodes)
                    .Select(barcode => (barcode, NormalizeEvidenceValue(barcode.Value)))
                    .ToList();
            }

            var wanted = NormalizeEvidenceValue(verifiedValue);
            // Only one matching barcode is kept per symbology. Two equal barcodes of the same
            // symbology on one document still count as one observation.
            var matching = barcodes
                .Where(item => item.Value.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                .Select(static item => item.Barcode)
                .GroupBy(static barcode => barcode.Symbology, StringComparer.OrdinalIgnoreCase)
                .Select(static group => group.First())
                .ToList();

            observations.Add(new VerifiedFieldBarcodeObservation(
                type.Id, field.Id, field.Name, row.BatchId, document.Id, verifiedValue, matching));
        }

        var drafts = new List<SuggestionCandidateDraft>();
        foreach (var group in observations.GroupBy(static item => (item.TypeId, item.FieldId), StringTupleComparer.Instance))
        {
            IReadOnlyList<VerifiedFieldBarcodeObservation> held;
            IReadOnlyList<VerifiedFieldBarcodeObservation> trainingPrintings;
            int availableExamples;
            {
                // training on one half of the confirmed rows, agreement measured on
                // the other half
                var split = HeldOut.Split(group.ToList(), 1);
                if (split is not (var tr, var ho))
                {
                    continue;
                }

                (trainingPrintings, held) = (tr, ho);
                // This counts distinct documents in the training half, not rows. Several confirmed
                // fields on one document count once.
                availableExamples = trainingPrintings.Select(static item => (item.BatchId, item.DocumentId)).Distinct().Count();
            }

            foreach (var symbologyGroup in trainingPrintings
                .SelectMany(static item => item.Matches.Select(match => (Observation: item, Match: match)))
                .GroupBy(static item => item.Match.Symbology, StringComparer.OrdinalIgnoreCase))
            {
                // This is also a document count, so it stays on the same scale as
                // availableExamples in the ratio below.
                var rows_examples = symbologyGroup.Select(static item => (item.Observation.BatchId, item.Observation.DocumentId)).Distinct().Count();
                var distinctValues = symbologyGroup.Select(static item => NormalizeEvidenceValue(item.Observation.VerifiedValue)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                // This is the share of training documents where this symbology carried the
                // confirmed value. For example, 4 of 5 documents gives 0.8.
                var precision = availableExamples == 0 ? 0.0 : (double)rows_examples / availableExamples;
                // the symbology has to carry more than one distinct value: a reading
                // that never changes can match by coincidence
                if (rows_examples < 3 || distinctValues < 2 || precision < PrecisionFloor)
                {
                    continue;
                }

                // the symbology also has to carry what was confirmed on the held-out rows
                var heldAgreement = (double)held.Count(item => item.Matches.Any(match => match.Symbology.Equals(symbologyGroup.Key, StringComparison.OrdinalIgnoreCase))) / held.Count;
                if (heldAgreement < PrecisionFloor)
                {
                    continue;
                }

                var first = symbologyGroup.First().Observation;
                // The symbology is lowercased in the key so that case variants, already grouped
                // case-insensitively, produce one stable key.
                var key = $"barcode-field:{first.TypeId}:{first.FieldId}:{symbologyGroup.Key.ToLowerInvariant()}";
                drafts.Add(new SuggestionCandidateDraft(
                    key,
                    "barcode-field",
                    $"Read {first.FieldName} from {symbologyGroup.Key}",
                    $"{rows_examples} confirmed {first.FieldName} values matched a {symbologyGroup.Key} barcode.",
                    rows_examples,
                    heldAgreement,
                    first.TypeId,
                    first.FieldId,
                    JsonSerializer.Serialize(new BarcodeFieldSuggestionPayload(first.TypeId, first.FieldId, symbologyGroup.Key, null), _json),
                    JsonSerializer.Serialize(symbologyGroup.Take(12).Select(static item => new { item.Observation.BatchId, item.Observation.DocumentId, item.Observation.VerifiedValue }), _json)));
            }
        }

        return drafts;
    }

    // Whether the mapping reads the example's value back from one of the document's pages.
    private static bool Found(LayoutFieldMap mapping, DocumentResult document, string source, string value) =>
        document.Pages.Any(page => LayoutFieldMapper.Extract(mapping, page)?.Value == value);
}
