namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Which course a text field that reads as the job's own name is taught:
/// the known name printed on the page, the sender, or the one then the
/// other. A course is offered only when it pays on the validation slice and
/// again on the test slice, and only when replaying the confirmed answers
/// loses none of the right ones.
/// </summary>
internal static partial class OwnNameLearning
{
    internal const string NamesOnly = "names";

    internal const string SenderOnly = "sender";

    internal const string NamesThenSender = "names, then sender";

    private const int KindsNeeded = 2;

    internal const int ShortestName = 5;

    internal const double LineShare = 0.5;

    internal const string Measures = "Each text field's confirmed answers, by the export measure " +
        "(AnswerComparison.SameValue). Read is what the product delivered with no lesson in force. " +
        "Held back is the validation and test slices, which taught nothing: the pairs a field keeps and " +
        "the names it knows come from the train slice alone. putRight, leftBlank and swapped are wrong " +
        "values replaced by the right one, by nothing, and by another wrong one; rightBlanked and " +
        "turnedWrong are right answers lost.";

    internal static OwnNameVerdict Judge(string type, string field, IReadOnlyList<OwnNameAnswer> answers,
        JobPicture picture,
        Func<string, string, bool> same, IReadOnlyCollection<string> names, Func<string, string>? deliver)
    {
        // The pairs and the known names come from the train slice alone, so the held-back answers
        // judge a lesson they did not teach.
        List<string> pairSource = [.. answers.Where(answer => !answer.HeldBack).Select(answer => answer.Truth).Where(truth => truth.Length > 0)];
        // Every answer with a truth is replayed, held back or not; the held-back list keeps blank
        // truths too, which the choice of course counts as wrong.
        List<OwnNameAnswer> replayed = [.. answers.Where(answer => answer.Truth.Length > 0)];
        List<OwnNameAnswer> held = [.. answers.Where(answer => answer.HeldBack)];
        int itsOwn = replayed.Count(answer => CaseParties.IsOurName(answer.Truth, picture));
        IReadOnlySet<string> kept = KeptPairs(pairSource, picture);
        OwnNameField lesson = new(picture, kept, OwnNameField.KnownNames(pairSource, OwnNameField.Written(names, null)),
            "", 0, deliver != null);
        // The first lesson has no course yet; it is used here only to find which readings it would
        // fire on.
        List<OwnNameAnswer> asked = [.. answers.Where(answer => lesson.Fires(answer.Read))];
        bool hasEnough = asked.Count >= 4;
        // The delivered forms of the listed names are added only once there are enough readings,
        // and before the course is chosen so the choice sees them.
        if (hasEnough && deliver != null)
            lesson = lesson with { Known = OwnNameField.KnownNames(pairSource, OwnNameField.Written(names, deliver)) };
        (string nextBest, int askedRight, int askedWrong, double askedBound) = hasEnough
            ? ChooseNext(held, lesson, same) : ("", 0, 0, 0);
        lesson = lesson with { NextBest = nextBest };
        int right = 0, neverRight = 0, damaged = 0, leftBlank = 0, swapped = 0;
        int askedHeavy = 0, askedPutRight = 0, askedDamaged = 0;
        int readNet = 0, readHeavy = 0;
        foreach (OwnNameAnswer answer in asked)
        {
            string next = lesson.Next(answer.Lines)?.Next ?? "";
            bool readWasRight = same(answer.Read, answer.Truth);
            bool nextIsRight = next.Length > 0 && same(next, answer.Truth);
            // A replacement that is right scores +1, a blank 0, a wrong one -4; the read value is
            // scored the same way and subtracted. Read wrong, next right: 1 - (-4) = +5. Read
            // right, next wrong: -4 - 1 = -5. Read right, next blank: 0 - 1 = -1.
            int change = (nextIsRight ? 1 : next.Length == 0 ? 0 : -4) - (readWasRight ? 1 : -4);
            readNet += change;
            if (answer.HeldBack) readHeavy += change;
            // The order matters: a right reading that the lesson loses is counted first, so right,
            // neverRight and damaged only ever hold readings that were wrong.
            if (readWasRight && next.Length == 0) leftBlank++;
            else if (readWasRight && !nextIsRight) swapped++;
            else if (nextIsRight) { right++; if (answer.HeldBack) askedPutRight++; }
            else if (next.Length == 0) { neverRight++; if (answer.HeldBack) askedHeavy++; }
            else { damaged++; if (answer.HeldBack) askedDamaged++; }
        }
        List<OwnNameAnswer> readableAnswers = [.. held.Where(answer => answer.Truth.Length > 0)];
        int readablePutRight = readableAnswers.Count(answer => CaseParties.IsOurName(answer.Truth, picture));
        // The held-back answers that are the job's own name stand as wrong for a rule that would
        // always replace it; with none of them wrong, the assured score can still be too low when
        // they are few.
        RuleTally behind = new(readableAnswers.Count - readablePutRight, readablePutRight, 0);
        int readDamage = askedPutRight + askedHeavy + askedDamaged;
        int distinctReadNames = replayed.Select(answer => AnswerComparison.NormalizedName(answer.Truth)).Distinct(StringComparer.Ordinal).Count();
        // Each hold is tried in this order, so the verdict names the first reason that applies; an
        // empty reason means the lesson is in force.
        string shortfall = picture.Constant.Count == 0
            ? "Held: the job has too few documents to know who it is."
            : distinctReadNames < KindsNeeded
                ? "Held: the field has one answer, so a replay cannot go wrong."
                : RuleSearch.AssuredScore(behind) <= 0
                    ? readablePutRight > 0
                        ? $"Held: {readablePutRight} of {readableAnswers.Count} held-back answers are the job's own name, so this field keeps it."
                        : $"Held: {readableAnswers.Count} held-back answers are too few to be sure this field is never the job's own name."
                : asked.Count < 4
                    ? $"Held: confirmed readings that named the job: {asked.Count}. A lesson needs 4 to beat what is in force."
                : leftBlank + swapped > 0 ? $"Held: it would lose {leftBlank + swapped} right answer(s)."
                : readNet <= 0 ? "Held: it does not pay on the replay."
                : readDamage == 0 || readHeavy <= 0 ? "Held: it changes nothing that pays on the held-back answers."
                : "";
        return new OwnNameVerdict(type, field, shortfall.Length == 0, nextBest, answers.Count, itsOwn,
            asked.Count, right, neverRight, damaged, leftBlank, swapped,
            held.Count, askedPutRight, askedHeavy, askedDamaged, askedRight, askedWrong, askedBound,
            shortfall.Length == 0
                ? $"In force: on {answers.Count} confirmed answers it put {right} right and left {neverRight} blank, and lost none."
                : shortfall,
            Score(answers, false), Score(answers, true),
            Score(held, false), Score(held, true));

        // What the answers that were read score, as read or with the lesson in force.
        OwnNameScore Score(IEnumerable<OwnNameAnswer> scored, bool withLesson)
        {
            int good = 0, bad = 0, blank = 0;
            foreach (OwnNameAnswer answer in scored.Where(answer => answer.Read != null))
            {
                // Only readings the lesson fires on are replaced; a fired lesson that finds
                // nothing gives a blank, which counts as blank, not bad.
                string given = withLesson && lesson.Fires(answer.Read)
                    ? lesson.Next(answer.Lines)?.Next ?? ""
                    : answer.Read;
                if (same(given, answer.Truth)) good++;
                else if (given.Trim().Length == 0) blank++;
                else bad++;
            }
            return new OwnNameScore(good, bad, blank);
        }
    }

    /// <summary>
    /// The course that pays best on the validation slice, as long as it pays
    /// again on the test slice, with what it got right and wrong there and
    /// how sure that is. An empty course when none pays.
    /// </summary>
    private static (string Next, int Right, int Wrong, double Bound) ChooseNext(IReadOnlyList<OwnNameAnswer> heldBack, OwnNameField lesson,
        Func<string, string, bool> same)
    {
        RuleTally Award(string source, LearningSlice slice)
        {
            OwnNameField course = lesson with { NextBest = source };
            int right = 0, wrong = 0;
            foreach (OwnNameAnswer answer in heldBack.Where(answer => answer.Slice == slice))
            {
                string? next = course.Next(answer.Lines)?.Next;
                // A course that gives nothing is neither right nor wrong; a given answer against a
                // blank truth counts as wrong.
                if (next == null || next.Length == 0) continue;
                if (answer.Truth.Length > 0 && same(next, answer.Truth)) right++;
                else wrong++;
            }
            return new(right, wrong, 0);
        }
        // The candidates are ranked on validation only; OrderByDescending is stable, so on equal
        // scores the earlier entry in this array wins.
        string? chosen = (from source in new[] { NamesThenSender, NamesOnly, SenderOnly }
                          select (source, Award(source, LearningSlice.Validation)))
                          .Where(item => Pays(item.Item2))
                          .OrderByDescending(item => RuleSearch.AssuredScore(item.Item2))
                          .Select(item => item.Item1)
                          .FirstOrDefault();
        if (chosen == null) return ("", 0, 0, 0);
        // The test slice checks only the one chosen course; if it fails there the course is
        // dropped but its test tally is still returned.
        RuleTally tested = Award(chosen, LearningSlice.Test);
        return Pays(tested) ? (chosen, tested.Right, tested.Wrong, 1 - RuleSearch.ErrorBound(tested.Wrong, tested.Right + tested.Wrong)) : ("", tested.Right, tested.Wrong, 0);
    }

    /// <summary>
    /// The line of a page that prints one of the known names and is not the
    /// job's own party, with the name it is known by. A name must fill at
    /// least half of the line.
    /// </summary>
    internal static (string Name, string Line)? PrintedName(IReadOnlyList<CaseLine> lines,
        IReadOnlyList<(string, string)> names, JobPicture picture)
    {
        (string, string, double, double, double)? best = null;
        foreach (CaseLine line in lines)
        {
            List<string> words = CaseSignals.Words(line.Text);
            // The job's own party is never offered as the replacement.
            if (picture.IsOurs(words))
                continue;
            string squeezed = Squeeze(line.Text);
            if (squeezed.Length < OwnNameLearning.ShortestName)
                continue;
            foreach ((string squeezedName, string name) in names)
            {
                // The name must hold at least half the letters and digits of the line. With 20
                // such characters in the line, a name needs at least 10 of them.
                if (squeezedName.Length < line.Text.Count(char.IsLetterOrDigit) * OwnNameLearning.LineShare
                    || !squeezed.Contains(squeezedName, StringComparison.Ordinal))
                    continue;
                double share = (double)squeezedName.Length / squeezed.Length;
                // The largest part of the line, then the larger characters, then
                // the highest in the document: what is meant is what the hand
                // sets apart.
                if (best is { } current && (share < current.Item3
                    || share == current.Item3 && (line.Height < current.Item4
                    || line.Height == current.Item4 && line.Y >= current.Item5)))
                    continue;
                best = (name, line.Text, share, line.Height, line.Y);
            }
        }
        return best is { } found ? (found.Item1, found.Item2) : null;
    }

    internal static string Squeeze(string text)
    {
        return new(text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    /// <summary>
    /// Names long enough to tell apart in one line of a page, each kept
    /// with the name as written. A name shorter than this would match words
    /// that are not it.
    /// </summary>
    internal static IReadOnlyList<(string Squeezed, string Name)> Squeezed(IEnumerable<string> names)
    {
        // Names of fewer than ShortestName squeezed characters are dropped; duplicates are kept,
        // and the first match still wins in PrintedName only if it is strictly better.
        List<(string, string)> answers = [];
        answers.AddRange(from name in names
                         let squeezed = Squeeze(name)
                         where squeezed.Length >= ShortestName
                         select (squeezed, name));
        return answers;
    }

    /// <summary>
    /// Whether a course's tally pays: an assured score above nothing, and at
    /// least four right answers for every wrong one.
    /// </summary>
    internal static bool Pays(RuleTally tally)
    {
        // Four to one: 8 right and 2 wrong pays if the assured score is positive; 8 right and 3
        // wrong never does.
        return RuleSearch.AssuredScore(tally) > 0 && tally.Right >= 4 * tally.Wrong;
    }
}

/// <summary>
/// What a free text field knows when it is filled: the job, the pairs it
/// keeps, the names it knows, the course it takes, and whether a sender must
/// be one of the known names.
/// </summary>
internal sealed record OwnNameField(JobPicture Picture, IReadOnlySet<string> Kept,
    IReadOnlyDictionary<string, string> Known, string NextBest, double NextConfidence, bool Held = false)
{
    /// <summary>
    /// Built on first use from Known and kept after, so a copy made with "with" that changes Known
    /// must not already carry a built list.
    /// </summary>
    private IReadOnlyList<(string Squeezed, string Name)>? _names;

    /// <summary>
    /// Each listed name with what it is delivered as, or itself when nothing
    /// is delivered for it. The first of each kept.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Written(IEnumerable<string> listed,
        Func<string, string>? deliver)
    {
        Dictionary<string, string> written = new(StringComparer.Ordinal);
        foreach (string template in listed)
            written.TryAdd(template, deliver?.Invoke(template) ?? template);
        return written;
    }

    /// <summary>
    /// The name each answer is known by, keyed the way AnswerComparison
    /// matches one: the confirmed answers first, then the listed names and
    /// what they are delivered as, each known by what it is delivered as.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> KnownNames(IEnumerable<string> confirmed,
        IReadOnlyDictionary<string, string> listed)
    {
        Dictionary<string, string> known = new(StringComparer.Ordinal);
        foreach (string name in confirmed)
        {
            // A confirmed answer takes a key before any listed name, so a listed name never
            // overrides how an answer was confirmed.
            string matched = AnswerComparison.NormalizedName(name);
            if (matched != null && matched.Length > 0)
                known.TryAdd(matched, name);
        }
        foreach ((string template, string name) in listed)
            foreach (string value in new[] { template, name })
            {
                string matched = AnswerComparison.NormalizedName(value);
                if (matched != null && matched.Length > 0)
                    known.TryAdd(matched, name);
            }

        return known;
    }

    /// <summary>
    /// Whether the course changes this answer at all.
    /// </summary>
    public bool Fires(string? read)
    {
        // A reading that is already a known name is left alone even if it reads as the job's own.
        return read is { Length: > 0 } && read.Trim().Length > 0
            && !Known.ContainsKey(AnswerComparison.NormalizedName(read))
            && CaseParties.IsOurName(read, Picture, Kept);
    }

    /// <summary>
    /// The answer the course gives, with the line of the page it came from:
    /// a known name printed on the page, or else the sender, as the course
    /// allows.
    /// </summary>
    public (string Next, string? Line)? Next(IReadOnlyList<CaseLine> lines)
    {
        if (NextBest.Length == 0)
            return null;
        // Every course but the sender alone looks for a printed name first.
        if (NextBest != OwnNameLearning.SenderOnly)
        {
            _names ??= OwnNameLearning.Squeezed(Known.Values);
            if (OwnNameLearning.PrintedName(lines, _names, Picture) is { } printed)
                return printed;
        }
        if (NextBest == OwnNameLearning.NamesOnly)
            return null;
        string? sender = CaseParties.Sender(new CaseDocument("", [new CasePage(lines)]), Picture)?.Trim();
        if (sender == null || sender.Length == 0 || CaseParties.IsOurName(sender, Picture))
            return null;
        // When a held lesson is in force, the sender is given only if it is one of the known
        // names, and then in the form it is known by.
        if (!Held)
            return (sender, sender);
        return Known.TryGetValue(AnswerComparison.NormalizedName(sender), out string? name)
            ? (name, sender)
            : null;
    }
}
