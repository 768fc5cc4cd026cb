using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The rules a layout reader attempt runs by: which confirmed documents are held back to judge
/// on, which train and which validate, the trainer's lines, when the next attempt is due, and
/// the per-type verdict that decides adoption.
/// </summary>
internal static class LayoutReaderTuning
{
    /// <summary>Confirmed documents the first attempt waits for.</summary>
    internal const int FirstAttemptDocuments = 10;

    /// <summary>
    /// The documents held back from training, chosen by a hash of their id so every attempt holds
    /// back the same ones: about one in five, and at least one of every type with two or more.
    /// </summary>
    internal static IReadOnlySet<string> HeldBack(IReadOnlyList<ReaderTrainingDocument> documents)
    {
        var held = new HashSet<string>(StringComparer.Ordinal);
        foreach (var type in documents.GroupBy(document => document.Type, StringComparer.OrdinalIgnoreCase))
        {
            var ranked = type.OrderBy(Rank, StringComparer.Ordinal).ToList();
            var chosen = ranked.Where(document => Bucket("held:" + document.Id, 5) == 0).ToList();
            if (chosen.Count == 0 && ranked.Count >= 2) chosen.Add(ranked[0]);
            held.UnionWith(chosen.Select(document => document.Id));
        }
        return held;
    }

    /// <summary>A document's place in every ordering: a hash of its id, stable between attempts.</summary>
    internal static string Rank(ReaderTrainingDocument document) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document.Id)));

    /// <summary>
    /// The trainer's line for one document: its pages' words on the reader's grid and the word
    /// span of each confirmed answer found on them, with how many answers were found and missed.
    /// A document with no answer found gives no line. A validation line also carries the answers
    /// as written, which the trainer scores its reads against.
    /// </summary>
    internal static (string? Line, int Located, int Missing) TrainingExample(ReaderTrainingDocument document, bool validation)
    {
        var (request, _) = LayoutFieldReader.BuildRequest(document.Pages, []);
        var answers = new List<object>();
        var missing = 0;
        foreach (var answer in document.Answers)
        {
            if (Locate(request.Pages, answer.Answer) is { } span)
                answers.Add(new
                {
                    field = answer.Field,
                    question = LayoutFieldReader.Question(new FieldSchema(answer.Field, answer.Kind)),
                    page = span.Page,
                    first = span.FirstWord,
                    last = span.LastWord,
                    answer = validation ? answer.Answer : null,
                    kind = validation ? answer.Kind : null,
                });
            else
                missing++;
        }
        if (answers.Count == 0) return (null, 0, missing);
        var line = JsonSerializer.Serialize(new
        {
            id = document.Id,
            type = document.Type,
            pages = request.Pages.Select(page => new { number = page.Number, words = page.Words.Select(word => word.Text), boxes = page.Words.Select(word => word.Box) }),
            answers,
        });
        return (line, answers.Count, missing);
    }

    /// <summary>
    /// The first place an answer's words stand in a row on one page, compared without case and
    /// edge punctuation; null when they stand nowhere.
    /// </summary>
    internal static ReaderSpan? Locate(IReadOnlyList<LayoutQaPage> pages, string answer)
    {
        static string Key(string text) => text.Trim().Trim('.', ',', ';', ':', '(', ')', '"', '\'').ToUpperInvariant();
        var wanted = answer.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(Key).Where(key => key.Length > 0).ToArray();
        if (wanted.Length == 0) return null;
        foreach (var page in pages)
            for (var first = 0; first + wanted.Length <= page.Words.Count; first++)
                if (wanted.Select((key, offset) => Key(page.Words[first + offset].Text) == key).All(same => same))
                    return new ReaderSpan(page.Number, first, first + wanted.Length - 1);
        return null;
    }

    /// <summary>
    /// The documents to train on, by index: the types take turns, each in rank order, until the
    /// answers found reach <paramref name="budget"/>. Documents with no answer found are left out.
    /// Returns the chosen indexes and the answers they carry.
    /// </summary>
    internal static (IReadOnlyList<int> Chosen, int Answers) Plan(IReadOnlyList<(string Type, string Rank, int Answers)> documents, int budget)
    {
        var queues = documents.Select((document, index) => (document, index))
            .Where(item => item.document.Answers > 0)
            .GroupBy(item => item.document.Type, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new Queue<(int Index, int Answers)>(group.OrderBy(item => item.document.Rank, StringComparer.Ordinal)
                .Select(item => (item.index, item.document.Answers))))
            .ToList();
        var chosen = new List<int>();
        var total = 0;
        while (queues.Any(queue => queue.Count > 0))
        {
            foreach (var queue in queues.Where(queue => queue.Count > 0))
            {
                var (index, answers) = queue.Dequeue();
                if (total + answers > budget) return (chosen.Order().ToList(), total);
                chosen.Add(index);
                total += answers;
            }
        }
        return (chosen.Order().ToList(), total);
    }

    /// <summary>
    /// The validation documents: the given share of each type, at least one of a type with two or
    /// more, chosen by a hash apart from the held-back one.
    /// </summary>
    internal static HashSet<string> Validation(IReadOnlyList<ReaderTrainingDocument> documents, double share)
    {
        var chosen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var type in documents.GroupBy(document => document.Type, StringComparer.OrdinalIgnoreCase))
        {
            var count = type.Count();
            if (count < 2) continue;
            var take = Math.Clamp((int)Math.Round(count * share), 1, count - 1);
            chosen.UnionWith(type.OrderBy(document => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("validate:" + document.Id))), StringComparer.Ordinal)
                .Take(take).Select(document => document.Id));
        }
        return chosen;
    }

    /// <summary>Epochs for a run with no validation to stop it: fewer documents, more passes, 4 to 30.</summary>
    internal static int EpochsFor(int trainingDocuments) =>
        Math.Clamp((int)Math.Ceiling(400.0 / Math.Max(1, trainingDocuments)), 4, 30);

    /// <summary>
    /// The confirmed documents the next attempt waits for: the first at ten, then each once half
    /// as many again (at least five more) are confirmed.
    /// </summary>
    internal static int NextAttemptAt(int lastAttemptDocuments) =>
        lastAttemptDocuments <= 0 ? FirstAttemptDocuments
            : Math.Max(FirstAttemptDocuments, lastAttemptDocuments + Math.Max(5, lastAttemptDocuments / 2));

    /// <summary>The longest a training run may take: shorter on a graphics card.</summary>
    internal static TimeSpan TrainingBudget(bool hasCuda) =>
        hasCuda ? TimeSpan.FromMinutes(20) : TimeSpan.FromMinutes(90);

    /// <summary>
    /// One type's verdict over its held-back reads: each answer's read by the model in force and by
    /// the candidate is right, wrong or declined (nothing read). The candidate is adopted when it
    /// scores higher and breaks no answer the model in force got right.
    /// </summary>
    internal static ReaderTypeVerdict Judge(string type,
        IReadOnlyList<(string Document, ReaderConfirmedAnswer Answer, string? Before, string? After)> rows)
    {
        static RuleTally Tally(string? read, ReaderConfirmedAnswer answer) =>
            string.IsNullOrWhiteSpace(read) ? new(0, 0, 1)
            : AnswerComparison.SameExport(read, answer.Answer, answer.Kind) ? new(1, 0, 0) : new(0, 1, 0);
        var incumbent = RuleTally.Zero;
        var candidate = RuleTally.Zero;
        var regressions = 0;
        foreach (var row in rows)
        {
            var before = Tally(row.Before, row.Answer);
            var after = Tally(row.After, row.Answer);
            incumbent += before;
            candidate += after;
            if (before.Right == 1 && after.Right == 0) regressions++;
        }
        var documents = rows.Select(row => row.Document).Distinct(StringComparer.Ordinal).Count();
        var adopt = candidate.Score > incumbent.Score && regressions == 0;
        var reason = string.Create(CultureInfo.InvariantCulture,
            $"{(adopt ? "ADOPT" : "HOLD")}: the candidate read {candidate.Right} right and {candidate.Wrong} wrong against {incumbent.Right} right and {incumbent.Wrong} wrong by the model in force, {regressions} answer(s) lost, on {documents} held-back document(s)");
        return new ReaderTypeVerdict(type, documents, incumbent, candidate, regressions, adopt, reason);
    }

    private static int Bucket(string text, int buckets) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(text))[0] % buckets;
}
