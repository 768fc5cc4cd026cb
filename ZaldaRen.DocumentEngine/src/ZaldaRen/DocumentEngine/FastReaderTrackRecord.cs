using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What the fast readers have done before: every answer they gave, per reader, document type and field,
/// counted right or wrong by the shape of the answer it gave.
///
/// The score of a new answer is the share of right answers among this reader's answers of the same kind
/// (a shape an operator has confirmed for this field, or not), with the reader's whole record counted in
/// as <see cref="ShapeWeight"/> imaginary answers; that whole record itself starts from <see cref="Prior"/>
/// counted as <see cref="PriorWeight"/> imaginary answers, and leans on at most
/// <see cref="UnfamiliarShapeCeiling"/> for an answer of an unconfirmed shape.
///
/// Records of earlier jobs of the same extraction version are carried over as <see cref="InheritedEvidence"/>.
/// </summary>
internal sealed class FastReaderTrackRecord
{
    /// <summary>what a fast reader's answer is worth until its record says otherwise</summary>
    internal const double Prior = .4;

    /// <summary>the imaginary answers <see cref="Prior"/> is counted as in a reader's whole record</summary>
    private const double PriorWeight = 1;
    /// <summary>the imaginary answers the reader's whole record is counted as beside the answers of one kind of shape</summary>
    private const double ShapeWeight = 1;
    /// <summary>the most the whole record counts for an answer of a shape never confirmed for the field</summary>
    private const double UnfamiliarShapeCeiling = 0.4;
    /// <summary>
    /// Carried counts are capped at this many answers per shape, both when read in and when written
    /// out, so one old shape cannot outweigh fresh evidence without limit and every count fits in
    /// an int.
    /// </summary>
    internal const int MaxCarriedAnswers = 1_000_000;

    internal static bool IsFastReaderSource(string source) =>
        string.Equals(source, "GLiNER 2.5 Multi · confirm this initial reading", StringComparison.Ordinal)
        || string.Equals(source, "Selmetec Extract 3.1 · confirm this initial reading", StringComparison.Ordinal)
        || string.Equals(source, "LayoutLM document reader · confirm this initial reading", StringComparison.Ordinal);

    // The LayoutLM reader's answers are counted in the Selmetec reader's record.
    private static string SameReader(string source) =>
        string.Equals(source, "LayoutLM document reader · confirm this initial reading", StringComparison.Ordinal)
            ? "Selmetec Extract 3.1 · confirm this initial reading"
            : source;

    private readonly Dictionary<(string Source, string DocumentType, string Field), Dictionary<string, Tally>> _readings;
    private readonly Dictionary<(string DocumentType, string Field), HashSet<string>> _confirmedShapes;
    private readonly HashSet<(string DocumentType, string Field)> _dateFields;

    /// <summary>
    /// An empty record scores every answer at the prior.
    /// </summary>
    internal static readonly FastReaderTrackRecord Empty = new([], new(), []);

    /// <summary>
    /// Right is whether the answer was found correct; a reading without a source counts for the
    /// GLiNER reader.
    /// </summary>
    internal sealed record Reading(string DocumentType, string Field, string Value, bool Right,
        string Source = "GLiNER 2.5 Multi · confirm this initial reading");

    private FastReaderTrackRecord(
        Dictionary<(string Source, string DocumentType, string Field), Dictionary<string, Tally>> readings,
        Dictionary<(string DocumentType, string Field), HashSet<string>> confirmedShapes,
        HashSet<(string DocumentType, string Field)> dateFields)
    {
        _readings = readings;
        _confirmedShapes = confirmedShapes;
        _dateFields = dateFields;
    }

    private sealed class Tally
    {
        /// <summary>
        /// Right never exceeds Answers, because every count adds at most the answers it brings.
        /// </summary>
        internal long Right;
        internal long Answers;
    }

    /// <summary>
    /// the fields this job reads as dates; their whole-date answers are filed under one shape
    /// (<see cref="ShapeOf(string, bool)"/>)
    /// </summary>
    internal static IEnumerable<(string DocumentType, string Field)> DateFieldsOf(JobDefinition job) =>
        job.DocumentTypes.SelectMany(type => type.Fields
            .Where(field => field.Kind.Trim().Equals(DateShape, StringComparison.OrdinalIgnoreCase))
            .Select(field => (type.Name, field.Name)));

    /// <param name="dateFields">
    /// the job's own date fields; their whole-date answers become the one date shape, and the carried records
    /// of these fields are read the same way
    /// </param>
    internal static FastReaderTrackRecord Build(IEnumerable<Reading> readings,
                                                IEnumerable<(string DocumentType, string Field, string Value)> confirmed,
                                                InheritedEvidence? inherited = null,
                                                IEnumerable<(string DocumentType, string Field)>? dateFields = null)
    {
        var date = dateFields?.Select(field => Key(field.DocumentType, field.Field)).ToHashSet() ?? [];
        var readingTallies = new Dictionary<(string, string, string), Dictionary<string, Tally>>();
        foreach (var reading in readings)
        {
            // Blank answers are skipped here as they are in ApplyTo, so the record counts only
            // answers that could be scored.
            if (string.IsNullOrWhiteSpace(reading.Value)) continue; // nothing read is neither a right nor a wrong
            Count(readingTallies, ReaderKey(reading.Source, reading.DocumentType, reading.Field),
                ShapeOf(reading.Value, date.Contains(Key(reading.DocumentType, reading.Field))),
                reading.Right ? 1 : 0, 1);
        }
        var confirmedShapes = new Dictionary<(string, string), HashSet<string>>();
        foreach (var (documentType, field, value) in confirmed)
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            var key = Key(documentType, field);
            if (!confirmedShapes.TryGetValue(key, out var shapes))
                confirmedShapes[key] = shapes = new HashSet<string>(StringComparer.Ordinal);
            shapes.Add(ShapeOf(value, date.Contains(key)));
        }

        foreach (var inheritedReading in inherited?.Readings ?? [])
        {
            // Carried counts are taken only from known fast readers with at least one and at most
            // MaxCarriedAnswers answers, and with a right count between zero and the answer count,
            // so a malformed count never drives a score outside 0 to 1.
            if (!IsFastReaderSource(inheritedReading.Source) || inheritedReading.Answers <= 0 ||
                inheritedReading.Answers > MaxCarriedAnswers || inheritedReading.Right < 0 ||
                inheritedReading.Right > inheritedReading.Answers || string.IsNullOrEmpty(inheritedReading.Shape))
                continue;
            // Carried counts add to the tally of the same reader, field and shape as this job's
            // answers, so old and new evidence share one share of right answers.
            Count(readingTallies,
                ReaderKey(inheritedReading.Source, inheritedReading.DocumentType, inheritedReading.Field),
                CarriedShape(inheritedReading.Shape,
                    date.Contains(Key(inheritedReading.DocumentType, inheritedReading.Field))),
                inheritedReading.Right, inheritedReading.Answers);
        }
        foreach (var confirmedShape in inherited?.ConfirmedShapes ?? [])
        {
            if (string.IsNullOrEmpty(confirmedShape.Shape)) continue;
            var key = Key(confirmedShape.DocumentType, confirmedShape.Field);
            if (!confirmedShapes.TryGetValue(key, out var shapes))
                confirmedShapes[key] = shapes = new HashSet<string>(StringComparer.Ordinal);
            // A carried shape goes through the same date reading as fresh answers, so a written
            // date carried from an earlier job lands in the one date shape when this job reads the
            // field as a date.
            shapes.Add(CarriedShape(confirmedShape.Shape, date.Contains(key)));
        }

        return new FastReaderTrackRecord(readingTallies, confirmedShapes, date);
    }

    /// <summary>
    /// the part of this record that outlives the job it was read on, for the next job of the same extraction
    /// version: the counts and confirmed shapes of the fields of the job's document types that are not removed,
    /// a count beyond <see cref="MaxCarriedAnswers"/> scaled down to it (<see cref="Carried"/>)
    /// </summary>
    internal InheritedEvidence ToEvidence(JobDefinition job)
    {
        var readings = new List<ShapeCount>();
        var confirmed = new List<ConfirmedShape>();
        foreach (var type in job.DocumentTypes.Where(type => type.Status != "removed"))
            foreach (var field in type.Fields)
            {
                // Only these two names are written out, since LayoutLM answers are already filed
                // under the Selmetec record by SameReader.
                foreach (var source in new[] { "GLiNER 2.5 Multi · confirm this initial reading", "Selmetec Extract 3.1 · confirm this initial reading" })
                    if (_readings.GetValueOrDefault(ReaderKey(source, type.Name, field.Name)) is { Count: > 0 } shapes)
                        readings.AddRange(shapes.Where(pair => pair.Value.Answers > 0).OrderBy(pair => pair.Key, StringComparer.Ordinal)
                            .Select(pair => Carried(source, type.Name, field.Name, pair.Key, pair.Value)));
                if (_confirmedShapes.GetValueOrDefault(Key(type.Name, field.Name)) is { Count: > 0 } stood)
                    confirmed.AddRange(stood.Order(StringComparer.Ordinal)
                        .Select(shape => new ConfirmedShape(type.Name, field.Name, shape)));
            }
        return new InheritedEvidence(readings, confirmed);
    }

    /// <summary>
    /// a count no larger than <see cref="MaxCarriedAnswers"/> is carried as it is; a larger one keeps its share
    /// of right answers, scaled to <see cref="MaxCarriedAnswers"/> answers (rounded)
    /// </summary>
    private static ShapeCount Carried(string source, string documentType, string field, string shape, Tally tally) =>
        tally.Answers <= MaxCarriedAnswers
            ? new ShapeCount(source, documentType, field, shape, (int)tally.Right, (int)tally.Answers)
            : new ShapeCount(source, documentType, field, shape,
                (int)Math.Min(MaxCarriedAnswers, Math.Round(tally.Right * MaxCarriedAnswers / (double)tally.Answers)),
                MaxCarriedAnswers);

    /// <summary>what an answer of this value from the GLiNER reader is worth, and the counts it leans on; <see cref="Prior"/> when nothing has been learned of it</summary>
    internal (double Confidence, FieldConfidenceBasis Basis) Score(string documentType, string field, string value, double readerScore) =>
        Score("GLiNER 2.5 Multi · confirm this initial reading", documentType, field, value, readerScore);

    /// <summary>whether the fast reader on hand has any answer evidence for this reader, type and field.</summary>
    internal bool HasRecord(string source, string documentType, string field)
    {
        var tallies = _readings.GetValueOrDefault(ReaderKey(source, documentType, field));
        return tallies != null && tallies.Values.Any(tally => tally.Answers > 0);
    }

    internal (double Confidence, FieldConfidenceBasis Basis) Score(
        string source, string documentType, string field, string value, double readerScore)
    {
        var key = Key(documentType, field);
        var tallies = _readings.GetValueOrDefault(ReaderKey(source, documentType, field));
        var right = tallies != null ? tallies.Values.Sum(tally => tally.Right) : 0L;
        var answers = tallies != null ? tallies.Values.Sum(tally => tally.Answers) : 0L;
        // With no answers on record, the score is the prior alone and the basis holds all zeros
        // with no shape verdict.
        if (answers == 0)
            return (Prior, new FieldConfidenceBasis(0, 0, 0, 0, null, readerScore));
        // The whole record, smoothed by the prior: with 3 right of 5 answers it is (3 + 0.4) / (5
        // + 1) ≈ 0.567, and with 0 of 1 it is 0.4 / 2 = 0.2, so a single wrong answer never drops
        // it to zero.
        var evidence = (right + Prior) / (answers + PriorWeight);
        var shapes = _confirmedShapes.GetValueOrDefault(key);
        // A field with no confirmed shape has nothing to split the answers by.
        if (shapes is not { Count: > 0 })
            // with no shape confirmed for this field, the reader's whole record is the score
            return (Math.Round(evidence, 4),
                new FieldConfidenceBasis(Shown(right), Shown(answers), Shown(right), Shown(answers), null, readerScore));
        var dateField = _dateFields.Contains(key);
        var looksConfirmed = shapes.Contains(ShapeOf(value, dateField));
        // The kind of the new answer picks the tallies: with a confirmed shape, every tally of a
        // confirmed shape counts; with an unconfirmed shape, every tally of an unconfirmed shape
        // counts. Tallies of the other kind play no part, so an unconfirmed answer is never scored
        // on the reader's good record with confirmed shapes.
        var matching = tallies!.Where(pair => shapes.Contains(pair.Key) == looksConfirmed).Select(pair => pair.Value).ToList();
        var shapeRight = matching.Sum(tally => tally.Right);
        var shapeAnswers = matching.Sum(tally => tally.Answers);
        // The ceiling only ever lowers the whole record for an unfamiliar shape, so a reader that
        // is often right elsewhere lends no more than 0.4 to a shape no operator has confirmed.
        var likelihood = looksConfirmed ? evidence : Math.Min(evidence, UnfamiliarShapeCeiling);
        // With 2 right of 2 answers of the same kind and a whole record of 0.567, a confirmed
        // shape scores (2 + 0.567) / (2 + 1) ≈ 0.856; an unconfirmed shape leans on at most 0.4,
        // giving (2 + 0.4) / 3 = 0.8.
        return (Math.Round((shapeRight + likelihood * ShapeWeight) / (shapeAnswers + ShapeWeight), 4),
            new FieldConfidenceBasis(Shown(right), Shown(answers), Shown(shapeRight), Shown(shapeAnswers),
                looksConfirmed, readerScore));
    }

    /// <summary>
    /// Totals are long, since carried counts from many jobs can add up; the basis shows them capped
    /// at int.MaxValue, not wrapped to a negative number.
    /// </summary>
    private static int Shown(long count) => (int)Math.Min(count, int.MaxValue);

    /// <summary>a document with every unverified fast-reader answer scored on this record; other fields lose any basis they carried</summary>
    internal DocumentResult ApplyTo(DocumentResult document)
    {
        if (document.ConfirmedAsWhole) return document; // a document confirmed as a whole is left as it is
        List<FieldResult>? fields = null;
        for (var i = 0; i < document.Fields.Count; i++)
        {
            var field = document.Fields[i];
            // An answer that is verified, blank or not from a fast reader is never scored, and any
            // basis left on it from an earlier scoring is dropped so it cannot look scored.
            if (field.Verified || string.IsNullOrWhiteSpace(field.Value) || !IsFastReaderSource(field.Source))
            {
                if (field.ConfidenceBasis != null)
                {
                    fields ??= [.. document.Fields];
                    fields[i] = field with { ConfidenceBasis = null };
                }
                continue;
            }

            // The reader's own score is taken from an earlier basis when there is one, because
            // Confidence may already hold a record score from an earlier pass; using that again
            // would score the score.
            var readerScore = field.ConfidenceBasis?.ReaderScore ?? field.Confidence;
            // the Selmetec reader without a record keeps its own score
            if (field.Source == "Selmetec Extract 3.1 · confirm this initial reading" && !HasRecord(field.Source, document.DocumentType, field.Name))
            {
                if (!field.Confidence.Equals(readerScore) || field.ConfidenceBasis is not null)
                {
                    fields ??= [.. document.Fields];
                    fields[i] = field with { Confidence = readerScore, ConfidenceBasis = null };
                }
                continue;
            }

            var (score, basis) = Score(field.Source, document.DocumentType, field.Name, field.Value, readerScore);
            // Unchanged fields are not copied, and the list is copied only on the first change, so
            // a document with no changes is returned as the same instance.
            if (score.Equals(field.Confidence) && basis == field.ConfidenceBasis) continue;
            fields ??= [.. document.Fields];
            fields[i] = field with { Confidence = score, ConfidenceBasis = basis };
        }
        return fields != null ? document with { Fields = fields } : document;
    }

    /// <summary>
    /// what an answer looks like, for this record and the carried counts that share it: an answer spanning
    /// lines is marked as such, followed by the shape of its value (<see cref="AnswerComparison.Shape"/>)
    /// </summary>
    internal static string ShapeOf(string value) =>
        (value.Trim().Contains('\n') ? "¶" : "") + AnswerComparison.Shape(value);

    /// <summary>
    /// a date field's answer that is a whole date is filed under <see cref="DateShape"/> however it is written;
    /// everything else is <see cref="ShapeOf(string)"/>, also a date field's answer that is not plainly a date
    /// </summary>
    internal static string ShapeOf(string value, bool dateField) =>
        dateField && FieldValueInterpreter.IsWholeDate(value) ? DateShape : ShapeOf(value);

    /// <summary>
    /// what a carried shape is counted as; a date field's carried shape that looks like a written date is
    /// counted as <see cref="DateShape"/> (<see cref="CarriedDateShape"/>)
    /// </summary>
    private static string CarriedShape(string shape, bool dateField) =>
        dateField && CarriedDateShape.IsMatch(shape) ? DateShape : shape;

    /// <summary>
    /// A carried shape here is already the output of AnswerComparison.Shape, so the pattern matches
    /// shapes of day, month and year with one separator used twice, or a year-first shape with
    /// dashes, not raw dates.
    /// </summary>
    private static readonly Regex CarriedDateShape = new(
        @"^(?:9{1,2}([/-])9{1,2}\1(?:99|9\+)|9\+-9{1,2}-9{1,2})$", RegexOptions.CultureInvariant);

    /// <summary>the shape every whole date of a date field is filed under, and the field kind that marks a date field</summary>
    internal const string DateShape = "date";

    private static void Count(
        Dictionary<(string, string, string), Dictionary<string, Tally>> readings,
        (string Source, string DocumentType, string Field) key, string shape, long right, long answers)
    {
        if (!readings.TryGetValue(key, out var shapes))
            readings[key] = shapes = new Dictionary<string, Tally>(StringComparer.Ordinal);
        if (!shapes.TryGetValue(shape, out var tally))
            shapes[shape] = tally = new Tally();
        tally.Right += right;
        tally.Answers += answers;
    }

    /// <summary>
    /// Type and field names are trimmed and upper-cased so differences in case or spacing between
    /// jobs share one record, and the source goes through SameReader so LayoutLM answers count as
    /// Selmetec answers.
    /// </summary>
    private static (string Source, string DocumentType, string Field) ReaderKey(
        string source, string documentType, string field) =>
        (SameReader(source), documentType.Trim().ToUpperInvariant(), field.Trim().ToUpperInvariant());

    private static (string DocumentType, string Field) Key(string documentType, string field) =>
        (documentType.Trim().ToUpperInvariant(), field.Trim().ToUpperInvariant());

    /// <summary>
    /// the right and total answers one fast reader gave for one field of one document type, of one answer shape
    /// </summary>
    internal sealed record ShapeCount(string Source, string DocumentType, string Field, string Shape,
        int Right, int Answers);

    internal sealed record ConfirmedShape(string DocumentType, string Field, string Shape);

    internal sealed record InheritedEvidence(
        IReadOnlyList<ShapeCount> Readings,
        IReadOnlyList<ConfirmedShape> ConfirmedShapes)
    {
        internal static readonly InheritedEvidence None = new([], []);
    }
}
