using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The tools that MEASURE stored type evidence's policies, answerable from what is already
/// on disk - the confirmations and the words they carried. Every measurement is a REPLAY: the
/// confirmed documents in the order they were confirmed, and for each one only what had already
/// been confirmed, so nothing counts the answer it had to predict.
/// </summary>
internal static class TypeEvidenceLearning
{
    internal const string SenderSignal = "sender";
    internal const string NeighbourSignal = "nearest-confirmed";
    internal const string PrintedNameCue = "printed-name";
    internal const string FlatReaderCue = "flat-reader-answer";

    /// <summary>The lowest similarity at which the nearest confirmed document answers at all.</summary>
    internal const double NeighbourBar = 0.5;

    /// <summary>
    /// A distinctive PHRASE recurring among one type's confirmed documents while rarely appearing
    /// among another's: the wording printed on a document of that type regardless of who sent it.
    /// </summary>
    internal const string PhraseSignal = "distinctive-phrase";

    /// <summary>
    /// A CONJUNCTIVE cue among one type's confirmed documents: two structural markers of a page
    /// that together print on that type, or one marker beside the page's title.
    /// </summary>
    internal const string CueSignal = "page-cue";

    /// <summary>An answer a held-back document's phrases or cues proved on other senders' documents.</summary>
    internal const string ProvedSignal = "proved-elsewhere";

    internal const int PhraseTermsMost = 3;

    /// <summary>The newest confirmations the recent counts are scored over (Measures).</summary>
    internal const int RecentWindow = 1000;

    internal const int SenderSupportNeeded = 2;
    internal const int CueSampleNeeded = 8;
    internal const int RightChangesNeeded = 4;

    /// <summary>A reader answer at or above this confidence is never overruled.</summary>
    internal const double ConfidentReader = 0.7;

    /// <summary>
    /// The replay's score, in the units the question needs. Put right counts CHANGED answers
    /// only - a change that turns a document wrong costs four.
    /// </summary>
    internal const string Measures =
        "Each confirmed document replayed in the order it was confirmed, knowing only the "
        + "answers before it, against the type it had when it was confirmed. Put right and turned "
        + "wrong count changed answers only; a turned-wrong answer costs four "
        + "put right. Each nearest-document bar and each distinctive-phrase setting is its own signal, and per type "
        + "the licensed one that pays best is kept; in-force signals answer together only when "
        + "they agree, and each adopted signal must, together with the others, put four right "
        + "for each answer it turns wrong within every confirmed type it harms, or it is held "
        + "(worst first). Held-back counts hold each confirmed sender out in turn, the signal "
        + "knowing only the others; a page printing no confirmed sender hears "
        + "only what they proved. Cues are "
        + "shares of confirmed documents carrying them that were confirmed as their type. "
        + "Recent counts are the newest 1,000 confirmations.";

    /// <summary>How many groups of senders the hold-out splits the confirmed documents into.</summary>
    internal const int HeldBackFolds = 5;

    #region Signal names

    internal static string NeighbourAt(double bar) =>
        FormattableString.Invariant($"{NeighbourSignal}@{bar:0.0}");

    internal static string CueAt(PhraseSetting setting) =>
        FormattableString.Invariant($"{CueSignal}@{setting.Documents}/{setting.Share:0.00}");

    #endregion

    #region What is on a page

    /// <summary>
    /// The runs of one to three consecutive terms, stopping a run at the first term that is
    /// mostly digits.
    /// </summary>
    internal static HashSet<string> PhrasesOf(IReadOnlyList<string> orderedTerms)
    {
        var phrases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var start = 0; start < orderedTerms.Count; start++)
        {
            // Runs grow from each start position up to PhraseTermsMost terms and never extend past
            // the end of the list.
            for (var length = 1; length <= PhraseTermsMost && start + length <= orderedTerms.Count; length++)
            {
                // The check is on the newest term of the run. A number-like term therefore ends
                // this start's run and every longer one, so no phrase ever contains a number-like
                // term.
                if (IsNumber(orderedTerms[start + length - 1]))
                {
                    break;
                }
                // Single terms are added as they are and multi-term runs are joined by single
                // spaces. Better counts those spaces to rank longer phrases above shorter ones.
                phrases.Add(length == 1
                    ? orderedTerms[start]
                    : string.Join(' ', orderedTerms.Skip(start).Take(length)));
            }
        }
        return phrases;
    }

    /// <summary>
    /// A term counts as a number when at least half its characters are digits. "A12" has 2 of 3 (4
    /// ≥ 3) and counts; "AB1" has 1 of 3 (2 &lt; 3) and does not.
    /// </summary>
    private static bool IsNumber(string term) => term.Count(char.IsDigit) * 2 >= term.Length;

    #endregion

    #region The bars

    /// <summary>
    /// The nearest neighbour answer under the strictest in-force bar it names, or null when
    /// no bar for its type is in force or the answer falls below it.
    /// </summary>
    internal static Answer? AtAdoptedBar(IReadOnlySet<(string, string)> inForce, Answer? neighbour)
    {
        if (neighbour is null)
        {
            return null;
        }

        // NeighbourBars is walked in its listed order, and the first bar that is in force for the
        // neighbour's type decides on its own. If the similarity is below that bar, the result is
        // null even when another bar for the type is also in force.
        foreach (var bar in NeighbourBars)
        {
            if (inForce.Contains((NeighbourAt(bar), neighbour.Type)))
            {
                // The answer is relabelled with the bar's signal name so that Combine can match it
                // against the in-force (signal, type) pairs.
                return neighbour.Similarity >= bar ? neighbour with { Signal = NeighbourAt(bar) } : null;
            }
        }
        return null;
    }

    /// <summary>The share of agreeing documents that makes a tally decisive.</summary>
    internal static double DecisiveShare => 0.8;

    #endregion

    #region The chronology

    /// <summary>
    /// The unit separator cannot occur in ordinary identifiers, so a batch and document pair such
    /// as ("a b", "c") cannot produce the same key as ("a", "b c").
    /// </summary>
    internal static string KeyOf(string batchId, string documentId) => batchId + "\u001F" + documentId;

    /// <summary>
    /// The confirmed documents oldest first, each with its words, phrases, cues and sender
    /// values; documents with no words are left out.
    /// </summary>
    internal static IReadOnlyList<Truth> Chronology(IReadOnlyList<DocumentTypeExample> examples,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> values, JsonSerializerOptions json)
    {
        // Only confirmed documents with a non-blank confirmed type take part. The confirmed type
        // is trimmed here so that later case-insensitive comparisons see no stray spaces.
        return examples
            .Where(example => example.VerifiedAt is not null && !string.IsNullOrWhiteSpace(example.VerifiedType))
            .Select(example =>
            {
                var key = KeyOf(example.BatchId, example.DocumentId);
                return new Truth(key, example.PredictedType, example.PredictedConfidence, example.VerifiedType.Trim(),
                    example.VerifiedAt.Value,
                    DocumentTypeSuggestionEngine.TermsOf(example.FeaturesJson, json),
                    values.TryGetValue(key, out var known) ? known : NoValues,
                    PhrasesOf(DocumentTypeSuggestionEngine.OrderedTermsOf(example.FeaturesJson, json)),
                    DocumentTypeSuggestionEngine.CuesOf(example.FeaturesJson, json));
            })
            .Where(truth => truth.Terms.Count > 0)
            .OrderBy(truth => truth.At)
            .ThenBy(truth => truth.Key, StringComparer.Ordinal)
            .ToList();
    }

    #endregion

    /// <summary>A term reduced to its letterforms and digits, for matching a partial decode of the same bytes.</summary>
    private static string Bared(string term) => Regex.Replace(term, @"[^\p{L}\p{N}]", "");

    /// <summary>A confidence the model handed back unchanged: its default.</summary>
    internal static bool IsFlat(double confidence) => confidence == 0.5;

    /// <summary>A sender value as its distinct words, sorted; null when it has none.</summary>
    internal static string[]? SenderKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var key = DocumentTypeSuggestionEngine.TermsOfText(value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return key.Length != 0 ? key : null;
    }

    #region Measurement

    internal enum Outcome { None, PutRight, TurnedWrong, Other }

    internal static Outcome Judge(Answer? applied, Truth truth)
    {
        if (applied is null || applied.Type.Equals(truth.Predicted, StringComparison.OrdinalIgnoreCase))
        {
            return Outcome.None;
        }
        if (applied.Type.Equals(truth.Confirmed, StringComparison.OrdinalIgnoreCase))
        {
            return Outcome.PutRight;
        }
        return truth.Predicted.Equals(truth.Confirmed, StringComparison.OrdinalIgnoreCase)
            ? Outcome.TurnedWrong
            : Outcome.Other;
    }

    /// <summary>
    /// Whether a signal may answer: two kinds of confirmed document, eight confirmations, four
    /// answers put right and four right for every one turned wrong.
    /// </summary>
    internal static bool Licenses(int confirmed, int kinds, int putRight, int turnedWrong) =>
        kinds >= 2 && confirmed >= 8 && putRight >= 4 && putRight > turnedWrong && putRight >= 4 * turnedWrong;

    /// <summary>
    /// The replay: every confirmed document, oldest first, judged by the knowledge the documents
    /// before it built, then added. Returns what the whole corpus taught and the measurement.
    /// </summary>
    internal static (Knowledge, TypeEvidenceMeasurement) Measure(IReadOnlyList<Truth> chronology,
        IEnumerable<string> configuredTypes, Rarity rarity, bool phrases = true, bool cues = true)
    {
        // The sequence is materialised once because both the Knowledge built here and the hold-out
        // read it again.
        configuredTypes = [.. configuredTypes];
        var knowledge = new Knowledge(configuredTypes, rarity);
        // Each entry is a resemblance group index, aligned with applied and chronology by
        // position. The hold-out later uses these groups as senders when no source field is found.
        var senders = new int[chronology.Count];
        var looks = 0;
        var agreeing = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var tallies = new Dictionary<(string Signal, string Type), Tally>();
        var applied = new List<(Truth Truth, Answer? Sender, Answer? Neighbour, Answer?[] Phrases, Answer?[] Cues)>(chronology.Count);

        foreach (var truth in chronology)
        {
            var page = new Page(truth.Terms, truth.Phrases, truth.Cues);
            var current = new Current(truth.Predicted, truth.PredictedConfidence, true);
            // The nearest index is reported even when the answer falls below NeighbourBar. This
            // lets field agreement be counted for every document that has any nearest document.
            var neighbour = knowledge.Neighbour(page, out var nearest);

            // A document joins the sender of the document it most resembles; one alike to nothing starts its own.
            senders[applied.Count] = neighbour is null || neighbour.Nearest < 0 ? looks++ : senders[neighbour.Nearest];

            // For each sender field, this counts how often the document's value equals its nearest
            // document's value. SourceFieldOf uses the counts to pick the field that names
            // senders.
            if (nearest >= 0)
            {
                foreach (var (field, value) in truth.Values)
                {
                    if (chronology[nearest].Values.TryGetValue(field, out var nearestValue) && SameValue(value, nearestValue))
                    {
                        agreeing[field] = agreeing.GetValueOrDefault(field) + 1;
                    }
                }
            }

            // The change is decided once. Each bar the similarity reaches then records the same
            // raw answer and the same change under its own signal name, so a 0.85-alike answer
            // counts for bars 0.5 through 0.8.
            var neighbourChange = knowledge.Decide(neighbour, current, page);
            if (neighbour is not null)
            {
                foreach (var bar in NeighbourBars.Where(bar => neighbour.Similarity >= bar))
                {
                    Record(neighbour with { Signal = NeighbourAt(bar) },
                        neighbourChange is not null ? neighbourChange with { Signal = NeighbourAt(bar) } : null,
                        truth);
                }
            }

            // The leading field is read before this document scores any field, so the sender
            // answer recorded and applied comes from the field that had paid best on earlier
            // documents only.
            var leading = knowledge.SenderField();
            Answer? senderRaw = null;
            Answer? senderChange = null;
            // Fields is copied because ScoreField writes a different dictionary, and because a
            // field must not appear for the first time partway through this loop.
            foreach (var field in knowledge.Fields.ToList())
            {
                var raw = knowledge.Sender(field, page);
                var change = knowledge.Decide(raw, current, page);
                if (field.Equals(leading, StringComparison.OrdinalIgnoreCase))
                {
                    senderRaw = raw;
                    senderChange = change;
                }
                // Every field is scored on its own change, not only the leading one. This lets
                // another field overtake the leading one later in the replay.
                knowledge.ScoreField(field, Judge(change, truth));
            }
            Record(senderRaw, senderChange, truth);

            // These arrays always have one slot per setting, even when phrases or cues are
            // switched off. The slots then stay null, and Applied can concatenate them without any
            // checks.
            var phraseChanges = new Answer?[PhraseSettings.Length];
            if (phrases)
            {
                var raw = knowledge.Phrases(page);
                for (var index = 0; index < raw.Length; index++)
                {
                    phraseChanges[index] = knowledge.Decide(raw[index], current, page);
                    Record(raw[index], phraseChanges[index], truth);
                }
            }

            var cueChanges = new Answer?[CueSettings.Length];
            if (cues)
            {
                var raw = knowledge.PageCues(page);
                for (var index = 0; index < raw.Length; index++)
                {
                    cueChanges[index] = knowledge.Decide(raw[index], current, page);
                    Record(raw[index], cueChanges[index], truth);
                }
            }

            // Only the changes are kept, never the raw answers. The in-force search below replays
            // these stored changes and does not consult the knowledge again.
            applied.Add((truth, senderChange, neighbourChange, phraseChanges, cueChanges));
            // The document is added only after it has been judged, so its own confirmed type never
            // informs its own prediction.
            knowledge.Add(truth, page);
        }

        // The sender field is read after the whole replay, so the reported field is the one that
        // paid best over the entire corpus.
        var senderField = knowledge.SenderField();
        knowledge.SourceField = SourceFieldOf(chronology, agreeing);
        if (knowledge.SourceField is { } source)
        {
            // Once a source field is known, senders are regrouped by that field's value. The
            // resemblance groups serve only where the field is empty.
            senders = SendersBy(chronology, source, senders);
        }
        // The hold-out needs at least as many distinct senders as folds. Otherwise some fold would
        // hold out nobody.
        knowledge.SendersHeldBack = senders.Distinct().Count() >= HeldBackFolds;

        // Shared names are marked only after the replay, over every confirmed document. The
        // replayed sender answers above were therefore decided without them, while later Sender
        // calls on this knowledge do see them.
        foreach (var field in new[] { senderField, knowledge.SourceField }.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var truth in chronology)
            {
                knowledge.RefuseNamesOthersPrint(field, truth, new Page(truth.Terms, truth.Phrases, truth.Cues));
            }
        }

        // HeldBackSources fills this dictionary with the answered and right counts for each proved
        // type. When the hold-out does not run, it stays empty and yields no proved verdicts.
        var proved = new Dictionary<(string, string), (int, int)>();
        var heldBack = knowledge.SendersHeldBack
            ? HeldBackSources(chronology, configuredTypes, rarity, senders, knowledge, phrases, cues, proved)
            : new Dictionary<(string, string), (int, int)>();

        var verdicts = tallies
            .OrderBy(entry => entry.Key.Signal, StringComparer.Ordinal)
            .ThenBy(entry => entry.Key.Type, StringComparer.OrdinalIgnoreCase)
            .Select(entry =>
            {
                var tally = entry.Value;
                var (heldRight, heldWrong) = heldBack.GetValueOrDefault(entry.Key);
                return new TypeEvidenceVerdict(entry.Key.Signal, entry.Key.Type, tally.Answers, tally.AnswersRight,
                    tally.PutRight, tally.TurnedWrong, tally.Other,
                    Licenses(knowledge.Confirmed, knowledge.Kinds, tally.PutRight, tally.TurnedWrong),
                    1 - RuleSearch.ErrorBound(tally.Answers - tally.AnswersRight, tally.Answers),
                    entry.Key.Signal == SenderSignal ? senderField : null,
                    heldRight, heldWrong,
                    Licenses(knowledge.Confirmed, knowledge.Kinds, tally.PutRight, tally.TurnedWrong)
                        && Licenses(knowledge.Confirmed, knowledge.Kinds, heldRight, heldWrong));
            })
            .ToList();
        // Proved verdicts have only held-back counts. Those counts therefore fill both the replay
        // and held-back columns, and Other is always zero.
        verdicts.AddRange(proved
            .OrderBy(entry => entry.Key.Item2, StringComparer.OrdinalIgnoreCase)
            .Select(entry =>
            {
                var (heldRight, heldWrong) = heldBack.GetValueOrDefault(entry.Key);
                var licensed = Licenses(knowledge.Confirmed, knowledge.Kinds, heldRight, heldWrong);
                var (answers, answersRight) = entry.Value;
                return new TypeEvidenceVerdict(ProvedSignal, entry.Key.Item2, answers, answersRight,
                    heldRight, heldWrong, 0, licensed,
                    1 - RuleSearch.ErrorBound(answers - answersRight, answers),
                    null, heldRight, heldWrong, licensed);
            }));

        // Within each family (neighbour bars, phrase settings, cue settings), at most one setting
        // stays in force per type. This happens before the removal search, so the search only
        // weighs survivors.
        verdicts = KeepOneSetting(
            KeepOneSetting(
                KeepOneSetting(verdicts, NeighbourBars.Select(NeighbourAt).ToList()),
                PhraseSettings.Select(setting => setting.Signal).ToList()),
            CueSettings.Select(CueAt).ToList());

        // Hold the signal whose removal costs least, worst first, until every remaining one pays.
        var inForce = verdicts
            .Where(verdict => verdict.InForce)
            .Select(verdict => (verdict.Signal, verdict.DocumentType))
            .ToHashSet();
        // Each pass removes the in-force pair whose removal costs least. It stops once even that
        // pair's net contribution is zero or above, so every pair that remains pays its way.
        while (inForce.Count > 0)
        {
            var worst = default((string Signal, string DocumentType));
            var worstGain = int.MaxValue;
            // The sorted order makes tie-breaking deterministic. Because the comparison below is
            // strictly "<", the first pair in this order wins a tie for worst.
            foreach (var key in inForce
                .OrderBy(item => item.Signal, StringComparer.Ordinal)
                .ThenBy(item => item.DocumentType, StringComparer.OrdinalIgnoreCase))
            {
                var others = inForce
                    .Where(item => item.Signal != key.Signal || item.DocumentType != key.DocumentType)
                    .ToHashSet();
                var gain = 0;
                var harmed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var position = 0; position < applied.Count; position++)
                {
                    var truth = applied[position].Truth;
                    // With and without are compared through Combine. A pair's worth therefore
                    // includes whether its presence makes other signals disagree and fall silent,
                    // or whether its absence lets them answer.
                    var with = Judge(Applied(inForce, position), truth);
                    var without = Judge(Applied(others, position), truth);
                    if (with == without)
                    {
                        continue;
                    }

                    if (with == Outcome.PutRight)
                    {
                        gain++;
                    }
                    else if (without == Outcome.PutRight)
                    {
                        gain--;
                    }

                    // Harm is tracked per confirmed type as net documents turned wrong because of
                    // this pair. Documents the pair's removal would turn wrong count against the
                    // harm.
                    if (with == Outcome.TurnedWrong)
                    {
                        harmed[truth.Confirmed] = harmed.GetValueOrDefault(truth.Confirmed) + 1;
                    }
                    else if (without == Outcome.TurnedWrong)
                    {
                        harmed[truth.Confirmed] = harmed.GetValueOrDefault(truth.Confirmed) - 1;
                    }
                }

                // Only the worst-harmed type is charged, four per net document. Example: gain 10,
                // harmed {A: 2, B: 1} gives 10 − 4·2 = 2, so the pair stays. A harm of 3 in A
                // would give −2.
                var net = gain - RightChangesNeeded * Math.Max(0, harmed.Values.DefaultIfEmpty(0).Max());
                if (net < worstGain)
                {
                    worstGain = net;
                    worst = key;
                }
            }

            // Even the cheapest pair earns zero or more, so no further removal can help.
            if (worstGain >= 0)
            {
                break;
            }

            inForce.Remove(worst);
            verdicts = verdicts
                .Select(verdict => verdict.Signal == worst.Signal
                    && verdict.DocumentType.Equals(worst.DocumentType, StringComparison.OrdinalIgnoreCase)
                        ? verdict with { InForce = false }
                        : verdict)
                .ToList();
        }

        var putRight = 0;
        var turnedWrong = 0;
        var other = 0;
        var byType = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        var wrongTo = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        // With fewer than RecentWindow documents this is negative, and every document counts as
        // recent.
        var recentFrom = applied.Count - RecentWindow;
        for (var index = 0; index < applied.Count; index++)
        {
            var truth = applied[index].Truth;
            if (!byType.TryGetValue(truth.Confirmed, out var counts))
            {
                // Slots, in order: 0 documents, 1 reader agreed, 2 right after signals, 3 put
                // right, 4 turned wrong, 5 to 7 the same as 0 to 2 over the recent window. They
                // map positionally onto TypeEvidenceTypeResult below.
                byType[truth.Confirmed] = counts = new int[8];
            }

            var answer = Applied(inForce, index);
            var outcome = Judge(answer, truth);
            var agreed = truth.Predicted.Equals(truth.Confirmed, StringComparison.OrdinalIgnoreCase);
            // A document is right when the signals put it right, or when the reader was already
            // right and no signal turned it wrong.
            var right = outcome == Outcome.PutRight || agreed && outcome != Outcome.TurnedWrong;
            counts[0]++;
            counts[1] += agreed ? 1 : 0;
            counts[2] += right ? 1 : 0;
            if (index >= recentFrom)
            {
                counts[5]++;
                counts[6] += agreed ? 1 : 0;
                counts[7] += right ? 1 : 0;
            }

            switch (outcome)
            {
                case Outcome.PutRight:
                    putRight++;
                    counts[3]++;
                    break;
                case Outcome.TurnedWrong:
                    turnedWrong++;
                    counts[4]++;
                    if (!wrongTo.TryGetValue(truth.Confirmed, out var to))
                    {
                        wrongTo[truth.Confirmed] = to = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    }
                    // TurnedWrong is returned only for a non-null answer, so the null-forgiving
                    // operator holds here.
                    to[answer!.Type] = to.GetValueOrDefault(answer.Type) + 1;
                    break;
                case Outcome.Other:
                    other++;
                    break;
            }
        }

        return (knowledge, new TypeEvidenceMeasurement(knowledge.Confirmed, knowledge.Kinds, senderField, verdicts,
            knowledge.Cues(), putRight, turnedWrong, other,
            [.. byType
                .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
                .Select(entry => new TypeEvidenceTypeResult(entry.Key, entry.Value[0], entry.Value[1], entry.Value[2],
                    entry.Value[3], entry.Value[4], entry.Value[5], entry.Value[6], entry.Value[7],
                    wrongTo.GetValueOrDefault(entry.Key)))],
            Measures));

        void Record(Answer? raw, Answer? change, Truth truth)
        {
            // Signals that said nothing are not tallied at all, so Answers counts only pages the
            // signal spoke on.
            if (raw is null)
            {
                return;
            }

            var key = (raw.Signal, raw.Type);
            if (!tallies.TryGetValue(key, out var tally))
            {
                tallies[key] = tally = new Tally();
            }
            tally.Answers++;
            // AnswersRight judges the raw answer against the confirmed type, whether or not the
            // change rules would have let it apply.
            if (raw.Type.Equals(truth.Confirmed, StringComparison.OrdinalIgnoreCase))
            {
                tally.AnswersRight++;
            }

            switch (Judge(change, truth))
            {
                case Outcome.PutRight:
                    tally.PutRight++;
                    break;
                case Outcome.TurnedWrong:
                    tally.TurnedWrong++;
                    break;
                case Outcome.Other:
                    tally.Other++;
                    break;
            }
        }

        Answer? Applied(IReadOnlySet<(string, string)> signals, int position)
        {
            var (_, sender, neighbour, phraseChanges, cueChanges) = applied[position];
            // The neighbour is filtered through its adopted bar before combining. The stored
            // neighbour change carries the base signal name, which is never in the in-force set.
            var answers = new List<Answer?> { sender, AtAdoptedBar(signals, neighbour) };
            answers.AddRange(phraseChanges);
            answers.AddRange(cueChanges);
            return Combine(signals, answers.ToArray());
        }
    }

    /// <summary>
    /// Values match when their sorted, distinct word sets are equal regardless of case. Two blank
    /// values never match.
    /// </summary>
    private static bool SameValue(string one, string other) =>
        SenderKey(one) is { } first && SenderKey(other) is { } second
            && first.SequenceEqual(second, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The field whose values agree most often between a document and its nearest confirmed
    /// document, beyond what the spread of its values would agree by chance.
    /// </summary>
    private static string? SourceFieldOf(IReadOnlyList<Truth> chronology, Dictionary<string, int> agreeing)
    {
        string? best = null;
        var bestScore = 0d;
        foreach (var (field, agreed) in agreeing.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Values are grouped by their sender key. Values with no key all fall into one group,
            // keyed by the empty join.
            var groups = chronology
                .Select(truth => truth.Values.GetValueOrDefault(field))
                .OfType<string>()
                .GroupBy(value => string.Join(' ', SenderKey(value) ?? Array.Empty<string>()), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Count())
                .ToList();
            double total = groups.Sum();
            // Agreement rate minus the chance that two random documents share a value (the sum of
            // squared group shares). Example: 10 values split 5/5 give a chance of 0.5; 8
            // agreements give 0.8 − 0.5 = 0.3.
            var score = agreed / total - groups.Sum(count => count / total * (count / total));
            // The score must be strictly positive. A field that agrees no more than chance never
            // becomes the source field.
            if (score > bestScore)
            {
                bestScore = score;
                best = field;
            }
        }
        return best;
    }

    /// <summary>
    /// Each document's sender as the source field names it, falling back on the resemblance
    /// group where the field is empty.
    /// </summary>
    private static int[] SendersBy(IReadOnlyList<Truth> chronology, string field, int[] looks)
    {
        var names = new Dictionary<string, int>(StringComparer.Ordinal);
        return chronology.Select((truth, position) =>
        {
            // The "value " and "look " prefixes keep field values and resemblance groups in
            // separate name spaces, so a value can never collide with a group number.
            var name = truth.Values.TryGetValue(field, out var value) && SenderKey(value) is { } key
                ? "value " + string.Join(' ', key)
                : "look " + looks[position];
            if (!names.TryGetValue(name, out var index))
            {
                // Indices are handed out densely in chronological first-seen order. The hold-out's
                // index-modulo-folds split then spreads senders evenly across folds.
                names[name] = index = names.Count;
            }
            return index;
        }).ToArray();
    }

    /// <summary>
    /// THE HOLD-OUT: each group of senders in turn judged by knowledge built without it, so a
    /// signal's held-back counts say what it does for senders it has never seen.
    /// </summary>
    private static Dictionary<(string, string), (int, int)> HeldBackSources(IReadOnlyList<Truth> chronology,
        IEnumerable<string> configuredTypes, Rarity rarity, int[] senders, Knowledge production,
        bool phrases, bool cues, Dictionary<(string, string), (int, int)> provedAnswers)
    {
        var tallies = new Dictionary<(string, string), (int, int)>();
        var held = new List<(Truth Truth, List<Answer> Answers)>();
        // Every document of one sender lands in the same fold. A held-out document never sees
        // another document from its own sender.
        for (var fold = 0; fold < HeldBackFolds; fold++)
        {
            var knowledge = new Knowledge(configuredTypes, rarity);
            // Unlike the replay, each fold's knowledge holds all other folds' documents, including
            // ones confirmed later than the held-out document.
            for (var index = 0; index < chronology.Count; index++)
            {
                if (senders[index] % HeldBackFolds != fold)
                {
                    knowledge.Add(chronology[index], new Page(chronology[index].Terms, chronology[index].Phrases, chronology[index].Cues));
                }
            }

            for (var index = 0; index < chronology.Count; index++)
            {
                if (senders[index] % HeldBackFolds != fold)
                {
                    continue;
                }

                var truth = chronology[index];
                var page = new Page(truth.Terms, truth.Phrases, truth.Cues);
                var current = new Current(truth.Predicted, truth.PredictedConfidence, true);
                // The neighbour is tallied per bar, as in the replay, but without the replay's
                // sender regrouping. This neighbour has only other senders' documents to draw on.
                var neighbour = knowledge.Neighbour(page);
                var change = knowledge.Decide(neighbour, current, page);
                if (neighbour is not null)
                {
                    foreach (var bar in NeighbourBars.Where(bar => neighbour.Similarity >= bar))
                    {
                        CountHeld(tallies, NeighbourAt(bar), change, truth);
                    }
                }

                // A given phrase or cue and type pair is counted into the production knowledge at
                // most once per held-out document, even when several settings produced it.
                var items = new HashSet<(string, string)>();
                var answers = new List<Answer>();

                void Hold(Answer answer)
                {
                    var decided = knowledge.Decide(answer, current, page);
                    CountHeld(tallies, answer.Signal, decided, truth);
                    // Only decided answers that carry an item go further. Answers the change rules
                    // hold are still tallied under their signal, with a null change, which
                    // CountHeld ignores.
                    if (decided is null || decided.Cues.Count == 0 || !items.Add((decided.Cues[0], decided.Type)))
                    {
                        return;
                    }
                    // These per-item held-back counts live on the production knowledge. Its
                    // ProvedElsewhere later licenses a phrase or cue by how it did on senders it
                    // had not seen.
                    production.CountHeldBack(decided.Cues[0], decided.Type, Judge(decided, truth));
                    answers.Add(decided);
                }

                if (phrases)
                {
                    foreach (var answer in knowledge.Phrases(page).OfType<Answer>())
                    {
                        Hold(answer);
                    }
                }

                if (cues)
                {
                    foreach (var answer in knowledge.PageCues(page).OfType<Answer>())
                    {
                        Hold(answer);
                    }
                }

                held.Add((truth, answers));
            }
        }

        // Proved answers are judged only after all folds, because ProvedElsewhere needs every
        // fold's item counts.
        foreach (var (truth, answers) in held)
        {
            var proved = answers.Where(production.ProvedElsewhere).ToList();
            // A held-out document gets a proved answer only when every proved item names the same
            // type. Items that disagree leave it unanswered.
            if (proved.Count == 0
                || proved.Select(answer => answer.Type).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            {
                continue;
            }

            CountHeld(tallies, ProvedSignal, proved[0], truth);
            var key = (ProvedSignal, proved[0].Type);
            var (answered, right) = provedAnswers.GetValueOrDefault(key);
            provedAnswers[key] = (answered + 1, right + (proved[0].Type.Equals(truth.Confirmed, StringComparison.OrdinalIgnoreCase) ? 1 : 0));
        }

        return tallies;
    }

    /// <summary>
    /// Of the in-force verdicts among one family of settings, per type only the one that pays
    /// best stays in force; ties go to the later setting.
    /// </summary>
    private static List<TypeEvidenceVerdict> KeepOneSetting(List<TypeEvidenceVerdict> verdicts, List<string> settings)
    {
        var kept = verdicts
            .Where(verdict => verdict.InForce && settings.Contains(verdict.Signal))
            .GroupBy(verdict => verdict.DocumentType, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(verdict => verdict.PutRight - 4 * verdict.TurnedWrong)
                .ThenByDescending(verdict => settings.IndexOf(verdict.Signal))
                .First())
            .ToHashSet();
        return verdicts
            .Select(verdict => !verdict.InForce || !settings.Contains(verdict.Signal) || kept.Contains(verdict)
                ? verdict
                : verdict with { InForce = false })
            .ToList();
    }

    /// <summary>The in-force answers together: an answer only when they all name one type.</summary>
    internal static Answer? Combine(IReadOnlySet<(string, string)> inForce, params Answer?[] answers)
    {
        var inForceAnswers = answers
            .Where(answer => answer is not null && inForce.Contains((answer.Signal, answer.Type)))
            .Cast<Answer>()
            .ToList();
        // No in-force answer means no change, and neither does any disagreement among the in-force
        // answers. Which signal's answer is returned does not matter, because they all name one
        // type.
        if (inForceAnswers.Count == 0)
        {
            return null;
        }
        if (inForceAnswers.Select(answer => answer.Type).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
        {
            return null;
        }
        return inForceAnswers[0];
    }

    #endregion

    #region Thresholds: settings

    /// <summary>The nearest-confirmed-document signal's similarity bars, each its own signal.</summary>
    internal static readonly double[] NeighbourBars = { 0.5, 0.6, 0.7, 0.8, 0.9 };

    /// <summary>
    /// The conjunctive page cues. Wider windows trade reach for confidence exactly as the
    /// phrases do.
    /// </summary>
    internal static readonly PhraseSetting[] CueSettings = new[] { 5, 8, 12, 20, 30 }
        .SelectMany(documents => new[] { 0.9, 0.95, 0.97, 0.99 }, (documents, share) => new PhraseSetting(documents, share))
        .ToArray();

    /// <summary>The distinctive-phrase settings: how many documents carry the phrase, and what share of them one type.</summary>
    internal static readonly PhraseSetting[] PhraseSettings = new[] { 5, 8, 12 }
        .SelectMany(documents => new[] { 0.9, 0.95, 0.97 }, (documents, share) => new PhraseSetting(documents, share))
        .ToArray();

    private static readonly IReadOnlyDictionary<string, string> NoValues =
        new Dictionary<string, string>();

    #endregion

    private static void CountHeld(Dictionary<(string, string), (int, int)> tallies, string signal, Answer? change, Truth truth)
    {
        if (change is null)
        {
            return;
        }

        var outcome = Judge(change, truth);
        var (putRight, turnedWrong) = tallies.GetValueOrDefault((signal, change.Type));
        tallies[(signal, change.Type)] = (putRight + (outcome == Outcome.PutRight ? 1 : 0),
            turnedWrong + (outcome == Outcome.TurnedWrong ? 1 : 0));
    }

    #region One replayed step

    /// <summary>One distinctive-phrase or page-cue setting: the documents a phrase must be on, and the share of them one type.</summary>
    internal readonly record struct PhraseSetting(int Documents, double Share)
    {
        internal string Signal => FormattableString.Invariant($"{PhraseSignal}@{Documents}/{Share:0.00}");
    }

    /// <summary>One confirmed document: what the reader predicted, what was confirmed, when, and what it carried.</summary>
    internal sealed record Truth(string Key, string Predicted, double PredictedConfidence, string Confirmed,
        DateTimeOffset At, HashSet<string> Terms, IReadOnlyDictionary<string, string> Values,
        HashSet<string>? Phrases = null, IReadOnlyList<string>? Cues = null);

    /// <summary>What a document's type currently is, and whether the reader gave it.</summary>
    internal readonly record struct Current(string Type, double Confidence, bool ReaderAnswered);

    /// <summary>What one signal says about one page, as the rules apply it.</summary>
    internal sealed record Answer(string Signal, string Type, int Support,
        IReadOnlyList<string> Cues, string Reason,
        double Similarity = 0, int Nearest = -1);

    #endregion

    #region Rarity

    /// <summary>
    /// How rare each term is among the confirmed documents: a generic letterhead term prints
    /// on every letter and would otherwise carry a match between any two documents at all.
    /// </summary>
    internal sealed class Rarity
    {
        /// <summary>
        /// The count includes every example handed in, confirmed or not, because Of reads all
        /// examples.
        /// </summary>
        private readonly int _documents;
        private readonly Dictionary<string, int> _frequency = new(StringComparer.OrdinalIgnoreCase);

        internal Rarity(IEnumerable<HashSet<string>> documents)
        {
            foreach (var terms in documents)
            {
                _documents++;
                foreach (var term in terms)
                {
                    _frequency[term] = _frequency.GetValueOrDefault(term) + 1;
                }
            }
        }

        internal static Rarity Of(IReadOnlyList<DocumentTypeExample> examples, JsonSerializerOptions json) =>
            new(examples.Select(example =>
                DocumentTypeSuggestionEngine.TermsOf(example.FeaturesJson, json)));

        /// <summary>Inverse document frequency: a term on every confirmed document counts for near nothing.</summary>
        internal double Weight(string term) =>
            Math.Log((_documents + 1d) / (_frequency.GetValueOrDefault(term) + 1d));
    }

    #endregion

    #region What is on a page

    /// <summary>
    /// What a page CONTAINS: its words, its phrases, its structural markers and its
    /// identifier-shaped words.
    /// </summary>
    internal sealed class Page
    {
        private IReadOnlyList<string>? _identifiers;

        internal HashSet<string> Terms { get; }

        /// <summary>
        /// The terms reduced to their letterforms and digits, kept beside the exact ones, for
        /// matching a type's printed name.
        /// </summary>
        internal HashSet<string> Bare { get; }

        /// <summary>Runs of one to three consecutive words (<see cref="PhrasesOf"/>).</summary>
        internal HashSet<string> Phrases { get; }

        /// <summary>
        /// The page's STRUCTURAL markers (<see cref="TypePageCues"/>): headings, labels and the title.
        /// </summary>
        internal IReadOnlyList<string> Cues { get; }

        /// <summary>The page's identifier-shaped words, the candidate sender identities (<see cref="SenderIdentity"/>).</summary>
        internal IReadOnlyList<string> Identifiers => _identifiers ??= SenderIdentity.OfTerms(Terms);

        internal Page(HashSet<string> terms, HashSet<string>? phrases = null, IReadOnlyList<string>? cues = null)
        {
            Terms = terms;
            Cues = cues ?? Array.Empty<string>();
            // Terms that bare down to nothing, such as pure punctuation, are dropped, so a name
            // never matches on an empty term.
            Bare = terms
                .Select(Bared)
                .Where(term => term.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A page built without phrases gets an empty set. Such a page answers no phrase
            // signal.
            Phrases = phrases ?? new HashSet<string>();
        }

        internal static Page Of(DocumentResult document, JsonSerializerOptions json) =>
            Of(DocumentTypeSuggestionEngine.BuildFeaturesJson(document, json), json);

        internal static Page Of(string featuresJson, JsonSerializerOptions json)
        {
            var terms = DocumentTypeSuggestionEngine.TermsOf(featuresJson, json);
            var phrases = TypeEvidenceLearning.PhrasesOf(DocumentTypeSuggestionEngine.OrderedTermsOf(featuresJson, json));
            var cues = DocumentTypeSuggestionEngine.CuesOf(featuresJson, json);
            return new Page(terms, phrases, cues);
        }
    }

    #endregion

    #region What it remembers, and the signals

    /// <summary>
    /// What the memory remembers, and the signals that read it. Production asks these
    /// questions one page at a time; the measurement shares this engine, so the rule that
    /// is measured is the rule that ships.
    /// </summary>
    internal sealed class Knowledge
    {
        private readonly Rarity _rarity;
        private readonly HashSet<string> _configured;
        private readonly Dictionary<string, string[]> _names = new(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, (int Printed, int Right)> _printed = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (int Total, int AgreedAfter)> _flatReader = new(StringComparer.OrdinalIgnoreCase);

        private readonly List<(string Type, HashSet<string> Terms, double Length)> _documents = new();
        private readonly Dictionary<string, List<int>> _postings = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _kinds = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Senders> _senders = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _fieldScores = new(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, PhraseTally> _phrases = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, PhraseTally> _cues = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _typeIndex = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _typeNames = new();

        /// <summary>Sender names that also print on documents of other senders, and so name nobody.</summary>
        private readonly HashSet<string> _sharedNames = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// THE HOLD-OUT's counts, per phrase or cue and type: how often a held-back document's
        /// answer put it right and how often it turned it wrong.
        /// </summary>
        private readonly Dictionary<(string Item, string Type), (int PutRight, int TurnedWrong)> _heldBackItems = new();

        internal Knowledge(IEnumerable<string> configuredTypes, Rarity rarity)
        {
            _rarity = rarity;
            _configured = configuredTypes
                .Where(type => !string.IsNullOrWhiteSpace(type))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var name in _configured)
            {
                // Configured names are reduced the same way as Page.Bare, so a name matches a page
                // whatever punctuation surrounds it.
                _names[name] = DocumentTypeSuggestionEngine.TermsOfText(name)
                    .Select(Bared).Where(term => term.Length > 0).ToArray();
            }
        }

        internal int Confirmed => _documents.Count;
        internal int Kinds => _kinds.Count;
        /// <summary>THE FIELDS the confirmed documents carry sender values in.</summary>
        internal IEnumerable<string> Fields => _senders.Keys;

        /// <summary>Whether the page prints the type's whole name, word by word or run together.</summary>
        internal bool Prints(Page page, string type)
        {
            // A name with no bare terms never prints. Otherwise it would match every page.
            return _names.TryGetValue(type, out var name) && name.Length > 0 &&
                (name.All(page.Bare.Contains) || page.Bare.Contains(string.Concat(name)));
        }

        /// <summary>
        /// Fewer than eight cases are decisive by default. From eight on, at least 80% must agree:
        /// 10 printed with 8 right gives 8 ≥ 8, decisive; 7 of 10 is not.
        /// </summary>
        private static bool Decisive((int Total, int Agreed) tally) =>
            tally.Total < 8 || tally.Agreed >= DecisiveShare * tally.Total;

        /// <summary>Whether the confirmed documents printing the type's name were that type often enough.</summary>
        internal bool NameDecisive(string type) => Decisive(_printed.GetValueOrDefault(type));

        /// <summary>Whether the reader's flat answers for the type were confirmed often enough.</summary>
        internal bool FlatReaderDecisive(string type) => Decisive(_flatReader.GetValueOrDefault(type));

        /// <summary>Every configured type's printed-name and flat-reader standing, computed from the replay.</summary>
        internal IReadOnlyList<TypeCueVerdict> Cues()
        {
            return
            [
                .. _configured.Order(StringComparer.OrdinalIgnoreCase).Select(type =>
                    new TypeCueVerdict(PrintedNameCue, type, _printed.GetValueOrDefault(type).Printed,
                        _printed.GetValueOrDefault(type).Right, NameDecisive(type))),
                .. _configured.Order(StringComparer.OrdinalIgnoreCase).Select(type =>
                    new TypeCueVerdict(FlatReaderCue, type, _flatReader.GetValueOrDefault(type).Total,
                        _flatReader.GetValueOrDefault(type).AgreedAfter, FlatReaderDecisive(type))),
            ];
        }

        /// <summary>
        /// Remembers one document: which configured names it prints, what the reader's flat
        /// answer turned out to be, its words, phrases and cues, and its sender values.
        /// </summary>
        internal void Add(Truth truth, Page page)
        {
            bool ThisType(string type) => type.Equals(truth.Confirmed, StringComparison.OrdinalIgnoreCase);
            foreach (var type in _configured)
            {
                if (Prints(page, type))
                {
                    var (printed, right) = _printed.GetValueOrDefault(type);
                    _printed[type] = (printed + 1, right + (ThisType(type) ? 1 : 0));
                }
            }

            // Only flat reader answers for a configured type are tallied. These are the answers a
            // later flat answer is judged against in WhyHeld.
            if (IsFlat(truth.PredictedConfidence) && _configured.Contains(truth.Predicted))
            {
                var (total, agreedAfter) = _flatReader.GetValueOrDefault(truth.Predicted);
                _flatReader[truth.Predicted] = (total + 1, agreedAfter + (ThisType(truth.Predicted) ? 1 : 0));
            }

            var index = _documents.Count;
            // The document's vector length uses the same rarity weights as Neighbour, so the two
            // give a cosine similarity.
            var length = Math.Sqrt(truth.Terms.Sum(term => Math.Pow(_rarity.Weight(term), 2)));
            _documents.Add((truth.Confirmed, truth.Terms, length));

            foreach (var term in truth.Terms)
            {
                if (!_postings.TryGetValue(term, out var postings))
                {
                    _postings[term] = postings = new List<int>();
                }
                postings.Add(index);
            }

            _kinds[truth.Confirmed] = _kinds.GetValueOrDefault(truth.Confirmed) + 1;

            // Type indices are handed out in first-seen order. PhraseTally.ByType is indexed by
            // them, which is why tallies are resized before being incremented.
            if (!_typeIndex.TryGetValue(truth.Confirmed, out var typeIndex))
            {
                _typeIndex[truth.Confirmed] = typeIndex = _typeNames.Count;
                _typeNames.Add(truth.Confirmed);
            }

            foreach (var phrase in page.Phrases)
            {
                Tally(_phrases, phrase, typeIndex);
            }

            foreach (var cue in CuesOf(page))
            {
                Tally(_cues, cue, typeIndex);
            }

            // A sender's identifiers are always learned; its words only where the page prints them all.
            foreach (var (field, value) in truth.Values)
            {
                if (SenderKey(value) is not { } key)
                {
                    continue;
                }

                if (!_senders.TryGetValue(field, out var senders))
                {
                    _senders[field] = senders = new Senders(_rarity);
                }
                // Identifiers are learned from every valued document, but the sender's words only
                // where the page prints all of them. A name the page never shows would never be
                // matched back by Find.
                senders.AddIdentifiers(key, page.Identifiers, truth.Confirmed);
                if (key.All(page.Terms.Contains))
                {
                    senders.Add(key, truth.Confirmed);
                }
            }
        }

        internal Answer? Neighbour(Page page) => Neighbour(page, out _);

        /// <summary>
        /// The confirmed document most like this one, weighted the way a generic letterhead
        /// term's cannot decide: rare terms weigh many times a word everyone's letterhead
        /// repeats. The nearest document's index is reported beside the answer, also when it
        /// falls below the bar.
        /// </summary>
        internal Answer? Neighbour(Page page, out int nearest)
        {
            nearest = -1;
            if (_documents.Count == 0)
            {
                return null;
            }

            var scores = new double[_documents.Count];
            var pageLength = 0d;
            foreach (var term in page.Terms)
            {
                var weight = _rarity.Weight(term);
                // A term on every counted document weighs zero and is skipped, so generic wording
                // never contributes to similarity.
                if (weight <= 0)
                {
                    continue;
                }

                pageLength += weight * weight;
                if (_postings.TryGetValue(term, out var postings))
                {
                    foreach (var index in postings)
                    {
                        // The weight appears in both vectors, so each shared term adds weight
                        // squared to the dot product.
                        scores[index] += weight * weight;
                    }
                }
            }

            // A page whose every term weighs zero has no direction, so there is no neighbour.
            if (pageLength <= 0)
            {
                return null;
            }
            pageLength = Math.Sqrt(pageLength);

            nearest = -1;
            var best = 0d;
            for (var index = 0; index < scores.Length; index++)
            {
                var length = _documents[index].Length;
                if (length <= 0 || scores[index] <= 0)
                {
                    continue;
                }
                var similarity = scores[index] / (length * pageLength);
                // Ties keep the later document, that is, the more recently confirmed one.
                if (similarity >= best)
                {
                    nearest = index;
                    best = similarity;
                }
            }

            // The nearest index has already been set, so callers learn the nearest document even
            // when this returns null below the bar.
            if (nearest < 0 || best < NeighbourBar)
            {
                return null;
            }

            var document = _documents[nearest];
            var shared = document.Terms
                .Where(page.Terms.Contains)
                .OrderByDescending(_rarity.Weight)
                .ThenBy(term => term, StringComparer.OrdinalIgnoreCase)
                .Take(5).ToList();
            return new Answer(NeighbourSignal, document.Type,
                _kinds.GetValueOrDefault(document.Type), shared,
                $"The confirmed document most like this one is a {document.Type} ({best:P0} alike).",
                best, nearest);
        }

        private void Tally(Dictionary<string, PhraseTally> tallies, string item, int typeIndex)
        {
            if (!tallies.TryGetValue(item, out var tally))
            {
                tallies[item] = tally = new PhraseTally();
            }
            // A tally made before a type was first seen is shorter than the type list. It is grown
            // to the full current count, which always covers typeIndex.
            if (tally.ByType.Length <= typeIndex)
            {
                Array.Resize(ref tally.ByType, _typeNames.Count);
            }
            tally.Total++;
            tally.ByType[typeIndex]++;
        }

        /// <summary>
        /// The pairs of structural markers worth tallying on this page: every two markers that
        /// are neither printed shapes nor titles, and each of them beside each title.
        /// </summary>
        internal static IReadOnlyList<string> CuesOf(Page page)
        {
            bool Evidence(string cue) =>
                !TypePageCues.IsPrintedShape(cue) && !cue.StartsWith("title:", StringComparison.Ordinal);

            // Duplicate markers are removed first, so a repeated heading does not make a pair with
            // itself.
            var distinct = page.Cues.Distinct(StringComparer.Ordinal).ToList();
            var words = distinct.Where(Evidence).ToList();
            var titles = distinct.Where(cue => cue.StartsWith("title:", StringComparison.Ordinal)).ToList();
            var pairs = new List<string>();
            // With n evidence markers and t titles this yields n(n−1)/2 + n·t pairs. Titles are
            // paired only with markers, and printed shapes are never paired.
            for (var one = 0; one < words.Count; one++)
            {
                for (var other = one + 1; other < words.Count; other++)
                {
                    pairs.Add(Pair(words[one], words[other]));
                }
                foreach (var title in titles)
                {
                    pairs.Add(Pair(words[one], title));
                }
            }

            return pairs;
        }

        /// <summary>
        /// Ordering the pair ordinally means "a &amp; b" and "b &amp; a" tally as one cue.
        /// </summary>
        private static string Pair(string one, string other) => string.Compare(one, other, StringComparison.Ordinal) < 0
            ? one + " & " + other
            : other + " & " + one;

        /// <summary>The page's cue pairs answered per cue setting.</summary>
        internal Answer?[] PageCues(Page page) => Distinctive(CuesOf(page), _cues,
            CueAt,
            (cue, total, share, type) => $"The page cue \"{cue}\" is on {total} confirmed documents, {share:P0} of them {type}.",
            CueSettings);

        /// <summary>
        /// The distinctive phrases of a page, per phrase setting: a phrase answers when enough
        /// confirmed documents carry it and a large enough share of them were one type.
        /// </summary>
        internal Answer?[] Phrases(Page page) =>
            Distinctive(page.Phrases, _phrases, setting => setting.Signal, (phrase, total, share, type) =>
                $"\"{phrase}\" is printed on {total} confirmed documents, {share:P0} of them {type}.");

        private Answer?[] Distinctive(IEnumerable<string> items, Dictionary<string, PhraseTally> tallies,
            Func<PhraseSetting, string> signal, Func<string, int, double, string, string> reason,
            PhraseSetting[]? settings = null)
        {
            settings ??= PhraseSettings;
            var answers = new Answer?[settings.Length];
            if (tallies.Count == 0)
            {
                return answers;
            }

            // Items carried by fewer documents than the loosest setting are skipped before any
            // type is computed.
            var fewest = settings.Min(setting => setting.Documents);
            var chosen = new (string Item, int Type, double Share, int Total)?[settings.Length];
            foreach (var item in items)
            {
                if (!tallies.TryGetValue(item, out var tally) || tally.Total < fewest)
                {
                    continue;
                }

                var type = 0;
                // The majority type is taken, and a tie goes to the type first seen in the replay.
                for (var index = 1; index < tally.ByType.Length; index++)
                {
                    if (tally.ByType[index] > tally.ByType[type])
                    {
                        type = index;
                    }
                }
                var share = (double)tally.ByType[type] / tally.Total;

                for (var index = 0; index < settings.Length; index++)
                {
                    var setting = settings[index];
                    if (tally.Total < setting.Documents || share < setting.Share)
                    {
                        continue;
                    }
                    // Each setting keeps its own best item, so different settings may answer from
                    // different phrases on the same page.
                    if (chosen[index] is { } held && !Better(item, share, tally.Total, held.Item, held.Share, held.Total))
                    {
                        continue;
                    }
                    chosen[index] = (item, type, share, tally.Total);
                }
            }

            for (var index = 0; index < settings.Length; index++)
            {
                if (chosen[index] is { } best)
                {
                    var typeName = _typeNames[best.Type];
                    answers[index] = new Answer(signal(settings[index]), typeName, best.Total, [best.Item],
                        reason(best.Item, best.Total, best.Share, typeName));
                }
            }

            return answers;
        }

        /// <summary>Higher share first, then more documents, then the longer phrase, then ordinal order.</summary>
        private static bool Better(string phrase, double share, int total, string heldPhrase, double heldShare, int heldTotal)
        {
            if (share != heldShare)
            {
                return share > heldShare;
            }
            if (total != heldTotal)
            {
                return total > heldTotal;
            }

            // Word count is measured in spaces, so a three-term phrase outranks a one-term phrase
            // of equal share and support.
            var words = phrase.Count(letter => letter == ' ');
            var heldWords = heldPhrase.Count(letter => letter == ' ');
            if (words != heldWords)
            {
                return words > heldWords;
            }
            return string.CompareOrdinal(phrase, heldPhrase) < 0;
        }

        /// <summary>The sender field that has paid best so far, or null when none has paid.</summary>
        internal string? SenderField() => _fieldScores
            .Where(entry => entry.Value > 0)
            .OrderByDescending(entry => entry.Value)
            .ThenBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
            .Select(entry => entry.Key)
            .FirstOrDefault();

        internal Answer? Sender(Page page)
        {
            var field = SenderField();
            return field is null ? null : Sender(field, page);
        }

        /// <summary>
        /// The type every confirmed document from this page's sender was, as the field names
        /// the sender: at least two documents, all of one type.
        /// </summary>
        internal Answer? Sender(string field, Page page)
        {
            if (!_senders.TryGetValue(field, out var senders) || senders.Find(page) is not { } found)
            {
                return null;
            }
            // A name marked shared prints on other senders' documents, so it identifies nobody and
            // gives no answer.
            if (_sharedNames.Contains(string.Join('\u001F', found.Terms)))
            {
                return null;
            }

            var support = found.Types.Values.Sum();
            // At least two confirmed documents must exist, all of one type. One document, or a
            // sender whose documents are mixed, says nothing.
            if (support < 2 || found.Types.Count != 1)
            {
                return null;
            }

            var type = found.Types.Keys.Single();
            return new Answer(SenderSignal, type, support, found.Terms,
                $"{support} confirmed documents from this sender ({field}) were all {type}.");
        }

        /// <summary>Marks every learned sender name this page prints besides its own sender's as shared.</summary>
        internal void RefuseNamesOthersPrint(string field, Truth truth, Page page)
        {
            if (!_senders.TryGetValue(field, out var senders))
            {
                return;
            }

            var own = truth.Values.TryGetValue(field, out var value) ? SenderKey(value) : null;
            foreach (var printed in senders.Printed(page))
            {
                // Every learned name this page prints is shared unless it is the page's own
                // sender. A page with no own value marks every name it prints.
                if (own is null || !printed.SequenceEqual(own, StringComparer.OrdinalIgnoreCase))
                {
                    _sharedNames.Add(string.Join('\u001F', printed));
                }
            }
        }

        internal string? SourceField { get; set; }

        /// <summary>Whether the hold-out ran: there were enough distinct senders to hold each out in turn.</summary>
        internal bool SendersHeldBack { get; set; }

        internal void CountHeldBack(string item, string type, Outcome outcome)
        {
            var (putRight, turnedWrong) = _heldBackItems.GetValueOrDefault((item, type));
            _heldBackItems[(item, type)] = (putRight + (outcome == Outcome.PutRight ? 1 : 0),
                turnedWrong + (outcome == Outcome.TurnedWrong ? 1 : 0));
        }

        internal Answer? Proved(Page page, Current current) =>
            ProvedOn(page).Select(answer => Decide(answer, current, page)).OfType<Answer>().FirstOrDefault();

        internal IEnumerable<Answer> ProvedOn(Page page) =>
            Phrases(page).Concat(PageCues(page))
                .OfType<Answer>()
                .Where(ProvedElsewhere)
                .Select(answer => answer with { Signal = ProvedSignal });

        /// <summary>Whether the answer's phrase or cue is licensed on held-back documents for its type.</summary>
        internal bool ProvedElsewhere(Answer answer) =>
            answer.Cues.Count > 0
            && _heldBackItems.TryGetValue((answer.Cues[0], answer.Type), out var held)
            && Licenses(Confirmed, Kinds, held.PutRight, held.TurnedWrong);

        internal IReadOnlyList<string>? PrintedSender(string field, Page page)
        {
            if (!_senders.TryGetValue(field, out var senders) || senders.Find(page) is not { } found)
            {
                return null;
            }
            return found.Terms;
        }

        /// <summary>Whether the page's sender is one the confirmed documents know.</summary>
        internal bool KnownSender(Page page)
        {
            // Without a hold-out there is nothing to tell known senders from unknown ones, so
            // every sender counts as known.
            if (!SendersHeldBack)
            {
                return true;
            }

            if (SourceField is not { } source)
            {
                // With no source field, resemblance to some confirmed document above NeighbourBar
                // stands in for knowing the sender.
                return Neighbour(page) is not null;
            }

            var printed = PrintedSender(source, page);
            return printed is not null && !_sharedNames.Contains(string.Join('\u001F', printed));
        }

        /// <summary>Scores a sender field: one for an answer put right, minus four for one turned wrong.</summary>
        internal void ScoreField(string field, Outcome outcome)
        {
            // This uses the same four-to-one rate as Licenses: a field needs four put right to
            // cover one turned wrong.
            _fieldScores[field] = _fieldScores.GetValueOrDefault(field) + outcome switch
            {
                Outcome.PutRight => 1,
                Outcome.TurnedWrong => -4,
                _ => 0,
            };
        }

        internal Answer? Decide(Answer? answer, Current current, Page page)
        {
            return WhyHeld(answer, current, page) is null ? answer : null;
        }

        /// <summary>
        /// Why the answer may not change the page's type: the first disqualifying fact, or null
        /// when the answer is adoptable.
        /// </summary>
        internal string? WhyHeld(Answer? answer, Current current, Page page)
        {
            // The checks run in order and the first applicable reason is returned. Callers showing
            // WhyHeld therefore see the most basic reason.
            if (answer is null)
            {
                return "no answer";
            }
            if (!_configured.Contains(answer.Type))
            {
                return "not a configured type";
            }
            if (answer.Type.Equals(current.Type, StringComparison.OrdinalIgnoreCase))
            {
                return "already that type";
            }
            // Confidence rules apply only when the reader's type is a configured one. Any other
            // current type can always be replaced.
            if (current.ReaderAnswered && _configured.Contains(current.Type))
            {
                if (current.Confidence >= ConfidentReader)
                {
                    return "the reader was confident";
                }
                // Only the exact flat confidence of 0.5 triggers this. Other low confidences stay
                // open to change.
                if (IsFlat(current.Confidence) && FlatReaderDecisive(current.Type))
                {
                    return $"the reader's flat {current.Type} answer is decisive here";
                }
            }

            // The page prints another configured type's decisive name, and not the answer's own.
            if (!Prints(page, answer.Type) && _configured.Any(type =>
                    !type.Equals(answer.Type, StringComparison.OrdinalIgnoreCase) && Prints(page, type) && NameDecisive(type)))
            {
                return "the page prints another type's decisive name";
            }

            return null;
        }

        private sealed class PhraseTally
        {
            internal int Total;
            internal int[] ByType = Array.Empty<int>();
        }
    }

    #endregion

    #region Senders

    /// <summary>
    /// One field's learned senders: their words, what type their documents were, and which
    /// identifiers printed beside them.
    /// </summary>
    private sealed class Senders
    {
        private readonly Rarity _rarity;
        private readonly Dictionary<string, (string[] Terms, Dictionary<string, int> Types)> _keys;
        private readonly Dictionary<string, List<string>> _byRarest;
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, int>>> _identifiers;

        public Senders(Rarity rarity)
        {
            _rarity = rarity;
            _keys = new Dictionary<string, (string[] Terms, Dictionary<string, int> Types)>(StringComparer.OrdinalIgnoreCase);
            _byRarest = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            _identifiers = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>(StringComparer.Ordinal);
        }

        internal void Add(string[] terms, string type)
        {
            var key = string.Join("\u001F", terms);
            if (!_keys.TryGetValue(key, out var entry))
            {
                _keys[key] = entry = (terms, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
                // Each sender name is indexed under its rarest term only. Matched scans the page's
                // terms against these index entries and then checks that every term of the name is
                // present.
                var rarest = terms
                    .OrderByDescending(_rarity.Weight)
                    .ThenBy(term => term, StringComparer.OrdinalIgnoreCase)
                    .First();
                if (!_byRarest.TryGetValue(rarest, out var keys))
                {
                    _byRarest[rarest] = keys = new List<string>();
                }
                keys.Add(key);
            }
            entry.Types[type] = entry.Types.GetValueOrDefault(type) + 1;
        }

        internal void AddIdentifiers(string[] terms, IReadOnlyList<string> identifiers, string type)
        {
            var key = string.Join("\u001F", terms);
            foreach (var identifier in identifiers)
            {
                if (!_identifiers.TryGetValue(identifier, out var bySender))
                {
                    _identifiers[identifier] = bySender = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
                }
                if (!bySender.TryGetValue(key, out var types))
                {
                    bySender[key] = types = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                }
                types[type] = types.GetValueOrDefault(type) + 1;
            }
        }

        /// <summary>
        /// The sender the page's identifiers name: an identifier counts where one sender carried
        /// it four times as often as all others together, and the identifiers must not disagree.
        /// </summary>
        private (IReadOnlyList<string> Terms, Dictionary<string, int> Types)? FindByIdentifier(Page page)
        {
            string? chosen = null;
            var types = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var identifier in page.Identifiers)
            {
                if (!_identifiers.TryGetValue(identifier, out var bySender))
                {
                    continue;
                }

                var ranked = bySender
                    .Select(pair => (Key: pair.Key, Count: pair.Value.Values.Sum(), Types: pair.Value))
                    .OrderByDescending(item => item.Count)
                    .ThenBy(item => item.Key, StringComparer.Ordinal)
                    .ToList();
                // An identifier names a sender only when that sender carried it at least four
                // times as often as all others together. Counts of 8 against 2 pass; 7 against 2
                // do not.
                if (ranked[0].Count < 4 * ranked.Skip(1).Sum(item => item.Count))
                {
                    continue;
                }

                // Two identifiers naming different senders cancel each other out, and the page
                // gets no sender.
                if (chosen is not null && chosen != ranked[0].Key)
                {
                    return null;
                }

                chosen = ranked[0].Key;
                foreach (var (type, count) in ranked[0].Types)
                {
                    // Type counts from several identifiers of one sender are merged by maximum,
                    // not sum. The same documents would otherwise be counted once per identifier.
                    types[type] = Math.Max(types.GetValueOrDefault(type), count);
                }
            }

            if (chosen is null)
            {
                return null;
            }
            return (chosen.Split('\u001F'), types);
        }

        private List<(string[] Terms, Dictionary<string, int> Types)> Matched(Page page)
        {
            var matched = new List<(string[] Terms, Dictionary<string, int> Types)>();
            // A name can be found once per rarest term, so the same entry can be listed more than
            // once only if distinct names share a rarest term. Each stored name is reached from a
            // single term.
            foreach (var term in page.Terms)
            {
                if (!_byRarest.TryGetValue(term, out var keys))
                {
                    continue;
                }
                foreach (var key in keys)
                {
                    var entry = _keys[key];
                    if (entry.Terms.All(page.Terms.Contains))
                    {
                        matched.Add(entry);
                    }
                }
            }
            return matched;
        }

        internal IEnumerable<string[]> Printed(Page page) => Matched(page).Select(entry => entry.Terms);

        /// <summary>
        /// The longest learned sender name the page prints, with the types of all senders of that
        /// length together; by identifier when the page prints no learned name.
        /// </summary>
        internal (IReadOnlyList<string> Terms, Dictionary<string, int> Types)? Find(Page page)
        {
            var matched = Matched(page);
            if (matched.Count == 0)
            {
                return FindByIdentifier(page);
            }

            // The longest printed name wins, and names of equal length pool their type counts. Two
            // equally long names of different types therefore make Sender's single-type test fail.
            var longest = matched.Max(entry => entry.Terms.Length);
            var types = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in matched.Where(entry => entry.Terms.Length == longest))
            {
                foreach (var (type, count) in entry.Types)
                {
                    types[type] = types.GetValueOrDefault(type) + count;
                }
            }
            // The terms reported are those of the first longest match in page-term order.
            return (matched.First(entry => entry.Terms.Length == longest).Terms, types);
        }
    }

    #endregion

    /// <summary>What one signal cost across the measured span: its answers, how many were right, and what it moved.</summary>
    private sealed class Tally
    {
        internal int Answers;
        internal int AnswersRight;
        internal int PutRight;
        internal int TurnedWrong;
        internal int Other;
    }
}
