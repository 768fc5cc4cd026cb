using System.Buffers;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Picks the candidate signals a learner sees — and, for a field, the evidence and
/// senders it trusts — from a held-out search by validation (right − 4·wrong), staying
/// blind to the test slice. Settings come from the job picture, so they travel with it.
/// </summary>
public static class CaseDiscovery
{
    /// <summary>A signal must appear among at least this many labelled documents to enter the shortlist.</summary>
    private const int MinimumSupport = 5;

    /// <summary>How many of the strongest candidates the search is allowed to choose among.</summary>
    private const int ShortlistSize = 15;

    /// <summary>Up to this many signals are taken per family when the shortlist is built — see <c>Family</c>.</summary>
    private const int PerFamily = 3;

    /// <summary>The most signals a finished selection is allowed to reach.</summary>
    private const int MostKept = 6;

    /// <summary>How many extra points a larger selection must be worth before a signal is added, so a one-off gain is not kept.</summary>
    private const int NeededPay = 8;

    /// <summary>
    /// Returns, for each entry of groups, its slice: 0 for training, 1 for tuning, 2 for test. With
    /// fewer than four distinct groups the test slice is empty, and with fewer than five the tuning
    /// slice may be too.
    /// </summary>
    public static int[] Split(IReadOnlyList<string> groups, int seed = 5)
    {
        Random random = new(seed);
        // Groups are first put in ordinal order so the shuffle depends only on the seed and the
        // set of distinct names, never on the order documents arrive in; the same seed always
        // gives the same split.
        var order = groups.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).OrderBy(_ => random.Next()).ToList();
        Dictionary<string, int> slice = new(StringComparer.Ordinal);
        for (int i = 0; i < order.Count; i++)
        {
            // Every fifth shuffled group cycles through three to slice 0, one to slice 1 and one
            // to slice 2, so about 60/20/20 by group: with 10 groups, positions 0–2 and 5–7 train,
            // 3 and 8 tune, 4 and 9 test.
            slice[order[i]] = i % 5 < 3 ? 0 : i % 5 == 3 ? 1 : 2;
        }
        // Every document of a group lands in its group's slice, so no group straddles training and
        // test.
        return groups.Select(group => slice[group]).ToArray();
    }

    /// <summary>Smaller, quicker trees for the many trainings a search runs.</summary>
    private static CaseLearnerOptions Fast => new(Folds: 3, FactRounds: 40, JudgeRounds: 40, WrongCostsRight: 4.0, SpotlightSize: 128, Seed: 17);

    /// <summary>
    /// Chooses the signals a splitter reads: cross-validated mistakes on the first slice
    /// nominate candidate signals, the strongest of them are added one at a time while they
    /// raise the score on the second slice by at least <see cref="NeededPay"/>, up to
    /// <see cref="MostKept"/>, and the third slice then measures a reader trained on the
    /// first two slices, with and without the chosen signals. The search is what keeps a
    /// library from relying on a signal of the labelled documents alone.
    /// <para/>
    /// The search uses <see cref="Fast"/> trees rather than the full ones, so that its many
    /// trainings stay quick.
    /// </summary>
    public static CaseDiscoveryResult Search(IReadOnlyList<CaseDocument> documents, IReadOnlyList<string> answers, int[] slices, CaseSignalOptions? signals = null, JobPicture? picture = null)
    {
        signals ??= CaseSignalOptions.All;
        var first = Enumerable.Range(0, documents.Count).Where(i => slices[i] == 0).ToArray();
        var train = Enumerable.Range(0, documents.Count).Where(i => slices[i] == 1).ToArray();
        var test = Enumerable.Range(0, documents.Count).Where(i => slices[i] == 2).ToArray();

        // The split's own classifier is trained without it, so its mistakes mean signals, not a missing learned layer.
        picture ??= JobPicture.Learn(documents);

        string[] labels = first.Select(i => answers[i]).ToArray();
        List<(int Row, string Chosen)> wrong = new();
        List<string> typeIndex = labels.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        // The held-out mistakes of a cross-validation over the first slice are what the
        // candidate signals are drawn from.
        foreach ((int[] trainRows, int[] testRows) in CaseLearner.Folds(labels.Select(label => typeIndex.IndexOf(label)).ToArray(), typeIndex.Count, 3, 11))
        {
            // Settings an earlier split proved on this slice would memorise it rather than learn
            // signals, so they stay off here.
            CaseLearner oof = CaseLearner.Train(trainRows.Select(i => documents[first[i]]).ToList(), trainRows.Select(i => labels[i]).ToList(), Fast, signals);
            foreach (int i in testRows)
            {
                string guess = oof.Answer(documents[first[i]]).Type;
                if (guess != labels[i])
                {
                    wrong.Add((first[i], guess));
                }
            }
        }

        Dictionary<int, HashSet<string>> found = new();

        // How many held-out mistakes of each true type carry each candidate signal.
        Dictionary<(string Family, string Type), int> mistakes = new();
        foreach ((int row, _) in wrong)
        {
            foreach (string candidate in Candidates(row))
            {
                // A mistake counts once per signal it carries, keyed by its true type rather than
                // the wrongly chosen one.
                mistakes[(candidate, answers[row])] = mistakes.GetValueOrDefault((candidate, answers[row])) + 1;
            }
        }
        // A signal met by at least two mistakes of a type, and seen on enough documents of the
        // first slice, is weighed by how much more often than usual its documents have that
        // type, times those mistakes; each signal keeps its best type.
        Dictionary<string, double> opinion = new(StringComparer.Ordinal);
        foreach (var ((family, type), sows) in mistakes)
        {
            // A signal met by a single mistake is taken for chance, not a pattern.
            if (sows < 2)
            {
                continue;
            }
            int said = 0, usedSaid = 0;
            foreach (int i in first)
            {
                if (!Candidates(i).Contains(family))
                {
                    continue;
                }
                said++;
                if (answers[i] == type)
                {
                    usedSaid++;
                }
            }
            if (said < MinimumSupport)
            {
                continue;
            }
            // The type's base rate over the first slice; gain is the lift above it. For example, 3
            // mistakes, a signal on 10 documents of which 6 have the type, base rate 0.2: 3 × (0.6
            // − 0.2) = 1.2.
            double rate = (double)labels.Count(label => label == type) / labels.Length;
            double gain = sows * ((double)usedSaid / said - rate);
            // Only a positive gain is ever kept, since a missing entry reads as zero; a signal
            // that goes with its type less often than usual never enters the opinion.
            if (gain > opinion.GetValueOrDefault(family))
            {
                opinion[family] = gain;
            }
        }

        // The strongest candidates — ranked by their gain — with up to three from each
        // family: a family (the signal's kind, or its CSP keyword) is where the repeated forms
        // of "the same" signal live, so a ranking by raw gain would spend the list's room on
        // one family's spellings and leave the rest out.
        var shortlist = opinion.GroupBy(item => Family(item.Key)).SelectMany(family => family.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).Take(PerFamily)).OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).Take(ShortlistSize).Select(item => item.Key).ToList();

        // Builds a model with the given signals, trained on the given rows, scored by how many
        // test documents it gets right against four times how many it gets wrong.
        var pictures = new Dictionary<int[], JobPicture>(ReferenceEqualityComparer.Instance);
        int Validation(int[] test, int[] train, IReadOnlySet<string> keep, out int rightCount)
        {
            List<CaseDocument> trained = train.Select(i => documents[i]).ToList();
            // Pictures are cached by the array instance, not its contents, so only calls that pass
            // the very same train array share one; the picture is learned from the rows being
            // trained on so the test rows never shape it.
            if (!pictures.TryGetValue(train, out JobPicture? trainPicture))
            {
                pictures[train] = trainPicture = JobPicture.Learn(trained);
            }
            CaseLearner learner = CaseLearner.Train(trained, train.Select(i => answers[i]).ToList(), Fast, signals, discovered: keep, picture: trainPicture);
            rightCount = test.Count(i => learner.Answer(documents[i]).Type == answers[i]);
            // A wrong answer costs four times what a right one earns: 10 right and 2 wrong out of
            // 12 scores 10 − 8 = 2.
            return rightCount - 4 * (test.Length - rightCount);
        }

        var chosen = new HashSet<string>(StringComparer.Ordinal);
        // The baseline with no signals; each candidate must beat the running score by NeededPay,
        // judged on the second slice by a learner trained on the first alone.
        int score = Validation(train, first, chosen, out _);
        foreach (string candidate in shortlist)
        {
            if (chosen.Count == MostKept)
            {
                break;
            }
            // A fresh set is built so the kept selection is only replaced when the candidate pays.
            HashSet<string> adding = [.. chosen, candidate];
            int added = Validation(train, first, adding, out _);
            if (added >= score + NeededPay)
            {
                chosen = adding;
                score = added;
            }
        }
        int[] forTest = first.Concat(train).ToArray();
        // The test slice is scored once without and once with the chosen signals, both trained on
        // the first two slices, so the chosen signals are judged on documents the search never
        // saw.
        int declaredScore = Validation(test, forTest, new HashSet<string>(StringComparer.Ordinal), out int declaredRight);
        int selectedScore = declaredScore, selectedRight = declaredRight;
        if (chosen.Count > 0)
        {
            // With nothing chosen, the selected score simply repeats the declared one rather than
            // training again.
            selectedScore = Validation(test, forTest, chosen, out selectedRight);
        }
        return new CaseDiscoveryResult(opinion.Count, shortlist.Count, chosen.ToArray(), declaredScore, selectedScore, declaredRight, selectedRight, test.Length);

        HashSet<string> Candidates(int i)
        {
            if (!found.TryGetValue(i, out HashSet<string>? known))
            {
                // Candidate sets are cached per document, since the support count walks the whole
                // first slice once for every signal and type pair.
                return found[i] = CaseSignals.Candidates(documents[i], picture);
            }
            return known;
        }
    }

    /// <summary>
    /// Chooses the signals a field judge keeps, the same way the splitter search above does:
    /// mistakes of judges cross-validated over the first slice, folded by sender, nominate
    /// signals, which are added one at a time while they raise the score on the second slice
    /// by at least <see cref="NeededPay"/>; the third slice then measures a judge trained on
    /// the first two slices — one point for each value it answers right, four off for each
    /// non-blank value it answers wrong. <paramref name="same"/> says whether a value matches
    /// an answer; a blank answer expects a blank value.
    /// </summary>
    public static CaseDiscoveryResult SearchField(IReadOnlyList<CaseDocument> documents, IReadOnlyList<string> answers, IReadOnlyList<string> reads, Func<string, string, bool> same, IReadOnlyList<string> senders, int[] slices, JobPicture? picture = null)
    {
        var all = Enumerable.Range(0, documents.Count).Where(i => slices[i] == 0).ToArray();
        var train = Enumerable.Range(0, documents.Count).Where(i => slices[i] == 1).ToArray();
        var test = Enumerable.Range(0, documents.Count).Where(i => slices[i] == 2).ToArray();
        picture ??= JobPicture.Learn(documents);

        // The search's own held-out mistakes, by cross-validation over senders — as for the
        // splitter, so no judge is built from the documents it is asked about.
        Dictionary<int, string> finals = [];
        foreach (int fold in Enumerable.Range(0, 3))
        {
            // Folds follow a hash of the sender, so every document of a sender is held out
            // together and a judge never sees the sender it is asked about.
            CaseFieldJudge current = Build(all.Where(i => Hash(senders[i]) % 3 != (uint)fold));
            foreach (int i in all.Where(i => Hash(senders[i]) % 3 == (uint)fold))
            {
                finals[i] = Decide(current, i);
            }
        }
        var wrong = all.Where(i => !Same(finals[i], i)).ToList();

        // How often each signal goes with a right answer, and with a wrong final value.
        Dictionary<int, HashSet<string>> evidence = [];
        Dictionary<string, int> rightCounts = new(StringComparer.Ordinal);
        Dictionary<string, int> badCounts = new(StringComparer.Ordinal);
        foreach (int i in all)
        {
            if (answers[i].Length > 0)
            {
                evidence[i] = [.. CaseFieldJudge.SignalsOf(documents[i], answers[i])];
            }
            // A blank answer has no evidence entry and contributes no right-answer signals.
            foreach (string signal in evidence.GetValueOrDefault(i) ?? [])
            {
                rightCounts[signal] = rightCounts.GetValueOrDefault(signal) + 1;
            }
            // Blank values that miss count as mistakes here, even though validation does not
            // charge them.
            if (!Same(finals[i], i))
            {
                foreach (string signal in CaseFieldJudge.SignalsOf(documents[i], finals[i]))
                {
                    badCounts[signal] = badCounts.GetValueOrDefault(signal) + 1;
                }
            }
        }

        // Each mistake votes for the signals that tell its right answer from its wrong value;
        // other documents of the same sender add a quarter vote for their own right-answer
        // signals that the mistake's wrong value lacks.
        Dictionary<string, List<int>> bySender = all.Where(evidence.ContainsKey).GroupBy(i => senders[i], StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
        Dictionary<string, double> opinion = new(StringComparer.Ordinal);
        foreach (int id in wrong)
        {
            HashSet<string> wrongEvidence = CaseFieldJudge.SignalsOf(documents[id], finals[id]).ToHashSet(StringComparer.Ordinal);
            HashSet<string> rightEvidence = evidence.GetValueOrDefault(id) ?? [];
            foreach (string signal in rightEvidence.Where(signal => !wrongEvidence.Contains(signal)))
            {
                opinion[signal] = opinion.GetValueOrDefault(signal) + 1;
            }
            foreach (string signal in wrongEvidence.Where(signal => !rightEvidence.Contains(signal)))
            {
                opinion[signal] = opinion.GetValueOrDefault(signal) + 1;
            }
            // Only senders with at least one non-blank answer appear in bySender, so
            // evidence[other] is always present for these documents.
            foreach (int other in bySender.GetValueOrDefault(senders[id]) ?? [])
            {
                if (other == id)
                {
                    continue;
                }
                foreach (string signal in evidence[other].Where(signal => !wrongEvidence.Contains(signal)))
                {
                    opinion[signal] = opinion.GetValueOrDefault(signal) + 0.25;
                }
            }
        }
        // A signal seen on too few documents, right or wrong, is dropped; each survivor's votes
        // are weighed by how differently often it goes with right answers and with mistakes.
        foreach (string signal in opinion.Keys.ToList())
        {
            int right = rightCounts.GetValueOrDefault(signal);
            int bad = badCounts.GetValueOrDefault(signal);
            if (right + bad < MinimumSupport)
            {
                opinion.Remove(signal);
            }
            else
            {
                // The right rate is taken over documents with a non-blank answer and the bad rate
                // over mistakes, each floored at one to avoid dividing by zero: a signal right on
                // 20 of 40 and bad on 6 of 10 keeps its votes times |0.5 − 0.6| = 0.1.
                opinion[signal] *= Math.Abs((double)right / Math.Max(1, rightCounts.Count == 0 ? 1 : evidence.Count) - (double)bad / Math.Max(1, wrong.Count));
            }
        }
        // The family here is the text before the first '|', not the one Family works out for
        // splitter signals.
        List<string> shortlist = opinion.Where(item => item.Value > 0).GroupBy(item => item.Key.Split('|')[0], StringComparer.Ordinal).SelectMany(family => family.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).Take(PerFamily)).OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).Take(ShortlistSize).Select(item => item.Key).ToList();

        HashSet<string> chosenSignals = new(StringComparer.Ordinal);
        int count = Validation(train, () => Build(all, null), out _);
        foreach (string candidate in shortlist)
        {
            if (chosenSignals.Count == MostKept)
            {
                break;
            }
            HashSet<string> adding = [.. chosenSignals, candidate];
            int added = Validation(train, () => Build(all, adding), out _);
            if (added >= count + NeededPay)
            {
                chosenSignals = adding;
                count = added;
            }
        }
        int[] pooled = all.Concat(train).ToArray();
        int declaredScore = Validation([.. test], () => Build(pooled, null), out int declaredRight);
        int selectedScore = declaredScore, selectedRight = declaredRight;
        if (chosenSignals.Count > 0)
        {
            selectedScore = Validation([.. test], () => Build(pooled, chosenSignals), out selectedRight);
        }
        return new CaseDiscoveryResult(opinion.Count, shortlist.Count, chosenSignals.ToArray(), declaredScore, selectedScore, declaredRight, selectedRight, test.Length);

        CaseFieldJudge Build(IEnumerable<int> rows, IReadOnlySet<string>? keep = null)
        {
            var ordered = rows.ToList();
            CaseFieldJudge built = CaseFieldJudge.Train(ordered.Select(i => documents[i]).ToList(), ordered.Select(i => answers[i]).ToList(), 7, ordered.Select(i => reads[i]).ToList(), same, keep, picture);
            built.MayBlank = true;
            return built;
        }
        // A judge that declines gives a blank; otherwise its value, falling back to the raw read,
        // then to blank.
        string Decide(CaseFieldJudge judge, int i) => judge.Decide(documents[i], reads[i]) is (var value, false) ? value ?? reads[i] ?? "" : "";
        // A blank answer is met only by a value that is blank after trimming.
        bool Same(string value, int i) => answers[i].Length == 0 ? value.Trim().Length == 0 : same(value, answers[i]);

        int Validation(int[] test, Func<CaseFieldJudge> build, out int rightCount)
        {
            CaseFieldJudge judge = build();
            int right = 0, bad = 0;
            foreach (int i in test)
            {
                string value = Decide(judge, i);
                if (Same(value, i))
                {
                    right++;
                }
                else if (value.Trim().Length > 0)
                {
                    // A blank value that misses costs nothing, so declining is cheaper than
                    // guessing wrong.
                    bad++;
                }
            }
            rightCount = right;
            return right - 4 * bad;
        }
    }

    private static uint Hash(string text)
    {
        uint state = 2166136261;
        foreach (char character in text)
        {
            // FNV-1a over the string's UTF-16 chars, with uint arithmetic wrapping on overflow, so
            // the same sender always falls in the same fold across runs.
            state = (state ^ character) * 16777619;
        }
        return state;
    }

    /// <summary>
    /// Groups a candidate signal under the kind of thing it is, so the search shortlist
    /// holds a few of each rather than the few strongest: the kind, plus the CSP keyword
    /// that produced it.
    /// </summary>
    private static string Family(string candidate)
    {
        string[] parts = candidate.Split(':', 3);
        // Any candidate holding '>' goes to one shared "beside" family; otherwise the second ':'
        // part is the family, an "s" kind also keeping its third part, and a candidate with no ':'
        // is its own family.
        return !candidate.Contains('>') ? parts.Length > 2 && parts[1] == "s" ? $"s:{parts[2]}" : parts.Length > 1 ? parts[1] : candidate : "beside";
    }
}
