namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Whether a text field held to a list is taught to take the listed entry printed on its page.
/// The place and furniture come from the train slice alone; every reach and rung is tried and
/// the one that pays best on the held-back answers is judged. A lesson is in force only when it
/// loses no right answer and pays on the held-back answers.
/// </summary>
internal static class ListOnPageLearning
{
    /// <summary>The widest reach, in bands around the learned place, that is tried.</summary>
    private const int WidestReach = 2;

    /// <summary>Answers a lesson needs to be judged at all.</summary>
    private const int AnswersNeeded = 4;

    internal static ListOnPageVerdict Judge(string type, string field, IReadOnlyList<OwnNameAnswer> answers,
        ListNames names, JobPicture picture, Func<string, string, bool> same)
    {
        List<OwnNameAnswer> used = [.. answers.Where(answer => !answer.HeldBack)];
        IReadOnlySet<string> kept = OwnNameLearning.KeptPairs(used.Select(answer => answer.Truth).Where(truth => truth.Length > 0), picture);
        List<string> trials = [];
        ListOnPageVerdict? best = null;
        foreach (bool fuzzy in names.FuzzyFloor is null ? [false] : new[] { false, true })
        {
            (HashSet<(int Page, int Band)> place, HashSet<string> furniture) = Learn(used, names, same, fuzzy);
            for (int reach = 0; reach <= WidestReach; reach++)
            {
                ListOnPageVerdict trial = Replay(type, field, answers, new ListOnPageField(names, place, reach, fuzzy, furniture, 0, picture, kept), same, trials);
                trials.Add($"reach {reach}{(fuzzy ? ", fuzzy" : "")}: {trial.Decision}");
                if (best is null || trial.InForce && !best.InForce || trial.InForce == best.InForce && Net(trial) > Net(best))
                    best = trial;
            }
        }
        return best! with { Trials = trials };
    }

    // Right answers gained less four times the ones lost or filled wrong, on the held-back answers first.
    private static int Net(ListOnPageVerdict verdict)
        => verdict.HeldBackPutRight - 4 * verdict.HeldBackSwapped + verdict.PutRight - 4 * (verdict.TurnedWrong + verdict.FilledWrong + verdict.Swapped);

    private static ListOnPageVerdict Replay(string type, string field, IReadOnlyList<OwnNameAnswer> answers,
        ListOnPageField lesson, Func<string, string, bool> same, List<string> trials)
    {
        int asked = 0, declined = 0, putRight = 0, swapped = 0, filledWrong = 0, turnedWrong = 0;
        int heldPutRight = 0, heldSwapped = 0, heldWrong = 0, unlisted = 0, unlistedChanged = 0, spokeRight = 0, spokeWrong = 0;
        foreach (OwnNameAnswer answer in answers.Where(answer => answer.Truth.Length > 0))
        {
            string read = answer.Read ?? "";
            string given = Given(lesson, answer, read);
            bool changed = !string.Equals(given, read, StringComparison.Ordinal);
            if (!lesson.Names.Lists(answer.Truth))
            {
                unlisted++;
                if (changed) unlistedChanged++;
            }
            if (lesson.Asks(read))
            {
                asked++;
                if (!changed) declined++;
            }
            if (answer.Slice == LearningSlice.Test)
            {
                // The step as if the reading had failed.
                string spoke = lesson.Answer(answer.Lines, "")?.Entry ?? "";
                if (spoke.Length > 0 && same(spoke, answer.Truth)) spokeRight++;
                else if (spoke.Length > 0) spokeWrong++;
            }
            if (!changed) continue;
            bool readRight = read.Length > 0 && same(read, answer.Truth);
            bool givenRight = same(given, answer.Truth);
            if (readRight && !givenRight) turnedWrong++;
            else if (givenRight) { putRight++; if (answer.HeldBack) heldPutRight++; }
            else if (read.Trim().Length == 0) { filledWrong++; if (answer.HeldBack) heldWrong++; }
            else { swapped++; if (answer.HeldBack) heldSwapped++; }
        }
        int heldRight = heldPutRight, heldBad = heldSwapped + heldWrong;
        double confidence = (heldRight + spokeRight + 1d) / (heldRight + spokeRight + heldBad + spokeWrong + 2d);
        string decision = lesson.Place.Count == 0 ? "Held: no confirmed answer is printed on its page from the list."
            : answers.Count < AnswersNeeded ? $"Held: confirmed answers: {answers.Count}. A lesson needs {AnswersNeeded}."
            : turnedWrong > 0 ? $"Held: it would lose {turnedWrong} right answer(s)."
            : putRight <= swapped + filledWrong ? "Held: it does not pay on the replay."
            : heldPutRight <= heldSwapped + heldWrong ? "Held: it changes nothing that pays on the held-back answers."
            : "";
        bool inForce = decision.Length == 0;
        return new ListOnPageVerdict(type, field, inForce, lesson.Reach, lesson.Fuzzy, lesson.Place.Count,
            answers.Count, asked, declined, putRight, swapped, filledWrong, turnedWrong, heldPutRight, heldSwapped,
            unlisted, unlistedChanged, spokeRight, spokeWrong, confidence,
            inForce ? $"In force: on {answers.Count} confirmed answers it put {putRight} right and lost none." : decision,
            trials,
            Score(answers, null, same), Score(answers, lesson, same),
            Score(answers.Where(answer => answer.HeldBack), null, same), Score(answers.Where(answer => answer.HeldBack), lesson, same));
    }

    // What the lesson gives for a reading: the listed entry where it asks and finds one, else the reading.
    private static string Given(ListOnPageField lesson, OwnNameAnswer answer, string read)
        => lesson.Asks(read) && lesson.Answer(answer.Lines, read) is { } hit ? hit.Entry : read;

    private static OwnNameScore Score(IEnumerable<OwnNameAnswer> scored, ListOnPageField? lesson, Func<string, string, bool> same)
    {
        int good = 0, bad = 0, blank = 0;
        foreach (OwnNameAnswer answer in scored.Where(answer => answer.Read != null))
        {
            string given = lesson is null ? answer.Read! : Given(lesson, answer, answer.Read!);
            if (same(given, answer.Truth)) good++;
            else if (given.Trim().Length == 0) blank++;
            else bad++;
        }
        return new OwnNameScore(good, bad, blank);
    }

    /// <summary>
    /// The page-one band cells where the taught answers' listed entries are printed, and the
    /// listed names printed there on two or more taught documents that were never the answer.
    /// </summary>
    internal static (HashSet<(int Page, int Band)> Place, HashSet<string> Furniture) Learn(
        IReadOnlyList<OwnNameAnswer> used, ListNames names, Func<string, string, bool> same, bool fuzzy)
    {
        HashSet<(int Page, int Band)> place = [];
        List<(OwnNameAnswer Answer, List<ListHit> Hits)> found = [.. used
            .Where(answer => answer.Truth.Length > 0)
            .Select(answer => (answer, names.Find(answer.Lines, fuzzy)))];
        foreach ((OwnNameAnswer answer, List<ListHit> hits) in found)
            foreach (ListHit hit in hits.Where(hit => same(hit.Entry, answer.Truth)))
                place.Add((1, ListOnPageField.BandOf(hit.Line)));
        HashSet<string> answered = [.. found.SelectMany(item => item.Hits
            .Where(hit => same(hit.Entry, item.Answer.Truth)).Select(hit => hit.Entry))];
        HashSet<string> furniture = [.. found
            .SelectMany(item => item.Hits
                .Where(hit => place.Contains((1, ListOnPageField.BandOf(hit.Line))) && !same(hit.Entry, item.Answer.Truth))
                .Select(hit => hit.Entry).Distinct(StringComparer.Ordinal))
            .GroupBy(entry => entry, StringComparer.Ordinal)
            .Where(group => group.Count() >= 2 && !answered.Contains(group.Key))
            .Select(group => group.Key)];
        return (place, furniture);
    }
}
