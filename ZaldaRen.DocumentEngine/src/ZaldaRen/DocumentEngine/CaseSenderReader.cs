
namespace ZaldaRen.DocumentEngine;

// The sender's NAME, provided it is written on the document somewhere. It is not always where you expect,
// so this finds every PLAUSIBLE name on the document, scores each candidate by what surrounds it and whether
// it looks printed, and picks the one a person would read as the sender, or none when no candidate is
// convincing enough.
public sealed class CaseSenderReader
{
    private readonly BoostedTrees _trees;
    private readonly Spotlight _spotlight;
    private readonly JobPicture _picture;
    private readonly List<Name> _names;
    private readonly Dictionary<string, double> _wordRarity;
    private readonly Dictionary<string, int> _answered;
    private readonly Dictionary<string, Dictionary<string, int>> _byHeading;

    // For every known name printed on an answered document, the answers given for those documents.
    private readonly Dictionary<string, HashSet<string>> _printedFor;

    // The bars an answer has to clear: for headings seen in training, and for headings never seen.
    private readonly CaseBars _known, _stranger;
    private const int LabelWords = 40, NamesWeighed = 24;
    private const double SureOfFirm = 0.6;
    private const double TellingWord = 3;

    private CaseSenderReader(BoostedTrees trees, Spotlight spotlight, JobPicture picture, List<Name> names,
        Dictionary<string, double> wordRarity, Dictionary<string, int> answered,
        Dictionary<string, Dictionary<string, int>> byHeading, Dictionary<string, HashSet<string>> printedFor,
        CaseBars known, CaseBars stranger)
    {
        _trees = trees;
        _spotlight = spotlight;
        _picture = picture;
        _names = names;
        _wordRarity = wordRarity;
        _answered = answered;
        _byHeading = byHeading;
        _printedFor = printedFor;
        _known = known;
        _stranger = stranger;
    }

    // A document's heading: the first three words of the sender its layout names.
    public static string Heading(CaseDocument document, JobPicture picture) =>
        string.Join(' ', CaseSignals.Words(CaseParties.Sender(document, picture) ?? "").Take(3));

    // Learns from answered documents which senders each heading was answered with, which answers stand
    // beside each printed name, and a model that scores every candidate name on a page.
    public static CaseSenderReader Train(IReadOnlyList<CaseDocument> documents, IReadOnlyList<string> answers,
        IEnumerable<string> list, IReadOnlyList<string>? reads = null, JobPicture? picture = null, int seed = 7)
    {
        var job = picture ?? JobPicture.Learn(documents);

        // The named people and companies the office deals with — the whole name file, but also every
        // answer, because a sender the name file doesn't list yet still has the right to be named.
        var names = (list ?? Array.Empty<string>()).Concat(answers).Where(value => value.Length > 0)
            .DistinctBy(Key)
            .Select(value => new Name(value,
                [.. CaseSignals.Words(value).Where(word => word.Length >= 2).Distinct(StringComparer.Ordinal)],
                Squeeze(value)))
            .Where(name => name.Words.Length > 0)
            .ToList();

        // How rare a word is across the whole named collection: a word that begins a hundred names is no
        // evidence of which one a document's own name is.
        var byWord = new Dictionary<string, int>(StringComparer.Ordinal);
        // Name words are already distinct per name, so this counts names, not occurrences.
        foreach (var word in names.SelectMany(name => name.Words)) byWord[word] = byWord.GetValueOrDefault(word) + 1;
        // Smoothed inverse document frequency: with 99 names and a word in 9 of them, log(100 / 9)
        // is about 2.4; a word in every name scores close to 0.
        var wordRarity = byWord.ToDictionary(item => item.Key, item => Math.Log((1.0 + names.Count) / item.Value),
            StringComparer.Ordinal);

        var answered = new Dictionary<string, int>(StringComparer.Ordinal);
        var byHeading = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        var printedFor = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        // How often each answer was given, under which heading, and beside which printed names.
        var printed = documents.Select(document => new Paper(document, job)).ToArray();
        var headings = documents.Select(document => Heading(document, job)).ToArray();
        for (var document = 0; document < documents.Count; document++)
        {
            // Documents without an answer add nothing to the counts but are still weighed below,
            // with every candidate labelled wrong.
            if (answers[document].Length == 0) continue;
            var answer = Key(answers[document]);
            answered[answer] = answered.GetValueOrDefault(answer) + 1;
            if (!byHeading.TryGetValue(headings[document], out var known))
                byHeading[headings[document]] = known = new(StringComparer.Ordinal);
            known[answer] = known.GetValueOrDefault(answer) + 1;

            foreach (var name in Printed(printed[document], names, wordRarity))
            {
                if (!printedFor.TryGetValue(Key(name.Value), out var department))
                    printedFor[Key(name.Value)] = department = new(StringComparer.Ordinal);
                department.Add(answer);
            }
        }

        // One answer in three is weighed as an unseen one, without what was learned about it or its
        // heading; the rest are weighed with their own answer taken out of the counts.
        var scan = new CaseSenderReader(null!, null!, job, names, wordRarity, answered, byHeading, printedFor,
            CaseBars.Silent, CaseBars.Silent);
        var found = new List<(int Document, Found Found, bool Correct)>();
        for (var document = 0; document < documents.Count; document++)
        {
            // Held documents are weighed with hide set and no own answer, so counts, heading
            // shares and printed-beside answers play no part; the rest pass their answer so Weigh
            // subtracts it from every count.
            foreach (var option in scan.Weigh(printed[document], headings[document], reads?[document],
                         Held(document) ? null : answers[document], Held(document)))
            {
                found.Add((document, option,
                    answers[document].Length > 0 && Key(option.Name.Value) == Key(answers[document])));
            }
        }

        // Each candidate is labelled by whether it is the document's answer.
        var labels = found.Select(item => item.Correct ? 1 : 0).ToArray();
        var spotlight = Spotlight.Choose([.. found.Select(item => item.Found.Near)], labels,
            2, LabelWords);
        double[][] rows = found.Select(item => spotlight.With(item.Found.Facts, item.Found.Near)).ToArray();
        var weights = CaseLearner.Balanced(labels, 2);
        BoostedTrees trees = null!;

        // Each candidate answer is judged by a model that never trained on it: three models, each trained
        // on two thirds of the work, and every candidate answered at a third that it didn't see. The fourth
        // fold trains the model that is kept, on everything.
        bool Held(int document) => Hash(Key(answers[document])) % 3 == 0;
        var unseen = new double[rows.Length];
        // Folds 0 to 2 build the out-of-fold scores in unseen; fold 3 trains the kept model on
        // every row. The folds may run at once, so each writes only its own slots of unseen or the
        // trees variable.
        CaseWork.For(4, fold =>
        {
            if (fold == 3)
            {
                trees = BoostedTrees.Train(rows, labels, 2, weights, 60, 4, 0.12, seed);
                return;
            }
            // The fold is chosen from a hash of the answer, so every candidate of every document
            // with the same answer lands in the same fold and is scored only by a model that never
            // saw that answer.
            var train = Enumerable.Range(0, rows.Length).Where(n => Hash("fold" + Key(answers[found[n].Document])) % 3 != fold).ToArray();
            var model = BoostedTrees.Train([.. train.Select(n => rows[n])], [.. train.Select(n => labels[n])],
                2, [.. train.Select(n => weights[n])], LabelWords, 4, 0.12, seed);
            for (var n = 0; n < rows.Length; n++)
                if (Hash("fold" + Key(answers[found[n].Document])) % 3 == fold) unseen[n] = model.Predict(rows[n])[1];
        });

        var answering = found.Select((item, n) => (item.Document, item.Found.Name.Value, item.Correct, Odds: unseen[n]))
            .ToList();

        // The known bars come from documents weighed with their learned counts, the stranger bars
        // from held documents, matching how Answer picks between them by whether the heading was
        // seen.
        return new CaseSenderReader(trees, spotlight, job, names, wordRarity, answered, byHeading, printedFor,
            CaseBars.Set([.. answering.Where(item => !Held(item.Item1))], answers, reads, Ours),
            CaseBars.Set([.. answering.Where(item => Held(item.Item1))], answers, reads, Ours));
    }

    internal static bool Ours(string? value, string truth) => Key(value ?? "") == Key(truth);

    // The sender, when a known name other than the reading clears the bars above the reading's own score;
    // otherwise null.
    public string? Answer(CaseDocument document, string? read)
    {
        var paper = new Paper(document, _picture);
        var heading = Heading(document, _picture);
        var names = Weigh(paper, heading, read).Select(item => (item.Name.Value, Odds: _trees.Predict(_spotlight.With(item.Facts, item.Near))[1]))
            .ToList();
        if (names.Count == 0) return null;

        var said = Key(read ?? "");
        // The reading's own score is 0 when the reading was removed or never printed, so the lead
        // is then measured from zero.
        var ownReading = names.Where(item => Key(item.Value) == said)
            .Select(item => item.Odds).DefaultIfEmpty(0).Max();
        // When no other name remains, the default tuple has a null Value, which the check below
        // turns into null.
        var runnerUp = names.Where(item => Key(item.Value) != said)
            .OrderByDescending(item => item.Odds).FirstOrDefault();

        // Headings seen in training have their own bars; new ones the stricter ones.
        var doubtful = _byHeading.ContainsKey(heading) ? _known : _stranger;

        // Null unless the best other name clears the absolute bar, beats the reading's own score
        // by the lead, and is a known name rather than a reading that entered as a candidate of
        // its own.
        if (runnerUp.Value == null || runnerUp.Odds < doubtful.Speak
            || runnerUp.Odds < ownReading + doubtful.Lead
            || !_names.Any(name => Key(name.Value) == Key(runnerUp.Value))) return null;

        return runnerUp.Value;
    }

    public (string? Answer, double Odds) Best(CaseDocument document, string? read)
    {
        var paper = new Paper(document, _picture);
        var heading = Heading(document, _picture);
        var names = Weigh(paper, heading, read).Select(item => (item.Name.Value, Odds: _trees.Predict(_spotlight.With(item.Facts, item.Near))[1]))
            .ToList();
        return names.Count == 0 ? (null, 0) : names.MaxBy(item => item.Odds);
    }

    // When the reading names the office itself, the best other name if the model is sure enough of it,
    // otherwise an inconclusive answer; any other reading goes to Answer.
    //
    // Returns the answer and whether that answer is honestly just "forward this document unchanged."
    public (string? Answer, bool Inconclusive) Decide(CaseDocument document, string? read)
    {
        // Readings that are not the office go through the bars; only an office reading falls back
        // to the best non-office name at the fixed SureOfFirm level.
        if (!IsUs(read)) return (Answer(document, read), false);

        var paper = new Paper(document, _picture);
        var ranked = Weigh(paper, Heading(document, _picture), null)
            .Where(item => !_picture.IsOurs(item.Name.Words)).Select(item => (item.Name.Value, Odds: _trees.Predict(_spotlight.With(item.Facts, item.Near))[1]))
            .OrderByDescending(item => item.Odds).ToList();
        // Inconclusive is true only when the reading named the office and no other candidate
        // reached 0.6.
        return ranked.Count > 0 && ranked[0].Odds >= SureOfFirm ? (ranked[0].Value, false) : ((string?)null, true);
    }

    // Whether a reading names the office itself rather than any known name.
    public bool IsUs(string? value) => value != null && value.Length > 0
        && _picture.IsOurName(CaseSignals.Words(value))
        && _names.All(name => Key(name.Value) != Key(value));

    private List<Found> Weigh(Paper paper, string heading, string? read, string? own = null, bool hide = false)
    {
        var candidates = Printed(paper, _names, _wordRarity).ToList();
        var said = Key(read ?? "");
        var soundChoice = _names.FirstOrDefault(name => Key(name.Value) == said);

        // A reading that is no known name still competes, as a candidate of its own.
        if (said.Length > 0 && soundChoice == null)
        {
            var words = read!.Trim();
            soundChoice = new(words,
                [.. CaseSignals.Words(read!).Where(word => word.Length >= 2).Distinct(StringComparer.Ordinal)],
                Squeeze(read!));
        }

        if (soundChoice != null)
        {
            // Other names that share a rare word with the reading, or begin the same way, stand for the
            // reading itself and give way to it.
            var telling = soundChoice.Words.Where(word => word.Length >= 3
                && _wordRarity.GetValueOrDefault(word, 9) >= TellingWord).ToHashSet(StringComparer.Ordinal);
            // Names that share a telling word with the reading, or whose squeezed form is a prefix
            // of it or it of theirs, are dropped, but the reading's own entry is kept. With
            // reading "ACME" and names "Acme Ltd" and "Acme", only "Acme" remains.
            candidates.RemoveAll(name => Key(name.Value) != said
                && (name.Words.Any(telling.Contains)
                    || name.Squeezed.StartsWith(Squeeze(read!), StringComparison.Ordinal)
                    || Squeeze(read!).StartsWith(name.Squeezed, StringComparison.Ordinal)));
            // The reading is added after the removal, so it always competes even when the page
            // does not print it.
            if (candidates.All(name => Key(name.Value) != said)) candidates.Add(soundChoice);
        }

        // The document's own answer, while training, is not counted as evidence for itself.
        var ownKey = own != null ? Key(own) : null;
        var byWriter = hide ? null : _byHeading.GetValueOrDefault(heading);

        var found = new List<Found>();
        // Only the NamesWeighed best-covered names are weighed, which bounds the work per
        // document.
        foreach (var name in candidates.OrderByDescending(candidate => paper.Cover(candidate, _wordRarity)).Take(NamesWeighed))
        {
            var key = Key(name.Value);
            var (seen, written, line, lines) = paper.Find(name);
            // How often this name was given as an answer before.
            var claims = hide ? 0 : _answered.GetValueOrDefault(key) - (key == ownKey ? 1 : 0);

            // shops is the number of answers for this heading without the document's own; share is
            // this name's fraction of them.
            var shops = byWriter != null
                ? byWriter.Values.Sum() - (ownKey != null && byWriter.ContainsKey(ownKey) ? 1 : 0) : 0;
            var share = byWriter != null && shops > 0
                ? 1.0 * (byWriter.GetValueOrDefault(key) - (key == ownKey ? 1 : 0)) / shops : 0;

            // How many different answers were given for documents that print this name.
            var ours = 0;
            if (_printedFor.TryGetValue(key, out var firms))
            {
                // Removes the document's own answer, and the name itself when it is its own
                // answer, so ours counts only other answers seen beside this name.
                ours = firms.Count - (ownKey != null && firms.Contains(ownKey) ? 1 : 0)
                    - (firms.Contains(key) && key != ownKey ? 1 : 0);
            }

            var near = new List<string>();
            // Defaults when no line matches: top 2 and distance 2 lie outside the page's 0 to 1
            // range, so absence reads as far from everything.
            double top = 2, left = 0, height = 0, wording = 0, distance = 2;
            if (line != null)
            {
                top = line.Y;
                left = line.X;
                // Height relative to the median line; 1 when the page has no median.
                height = paper.Median > 0 ? line.Height / paper.Median : 1;

                var lineWords = CaseSignals.Words(line.Text);
                wording = lineWords.Count == 0 ? 0 : 1.0 * name.Words.Count(lineWords.Contains) / lineWords.Count;
                near.AddRange(lineWords.Where(word => !name.Words.Contains(word)).Take(6).Select(word => "same|" + word));
                var at = paper.Lines.IndexOf(line);
                if (at > 0) near.AddRange(CaseSignals.Words(paper.Lines[at - 1].Text).TakeLast(3).Select(word => "before|" + word));
                // Manhattan distance to the nearest line naming the office, capped at the default
                // 2.
                foreach (var point in paper.Ours) distance = Math.Min(distance, Math.Abs(point.X - line.X) + Math.Abs(point.Y - line.Y));
            }

            // The order of these facts is the model's column order; saved trees depend on it, so
            // adding or moving one needs retraining.
            found.Add(new Found(name,
            [
                seen, written ? 1 : 0, name.Words.Length, name.Words.Sum(word => _wordRarity.GetValueOrDefault(word)),
                top, left, height, wording, lines, paper.Rank(line), paper.InAddress(name) ? 1 : 0, distance,
                Math.Min(Math.Max(0, claims), 50), share,
                Math.Min(Math.Max(0, ours), 30),
                key == said
                    ? 1 : 0,
                said.Length == 0
                    ? 1 : 0,
                _picture.IsOurs(name.Words) ? 1 : 0,
                _names.Any(item => Key(item.Value) == key) ? 1 : 0,
            ], near));
        }

        return found;
    }

    // The known names a page prints most of.
    private static IEnumerable<Name> Printed(Paper paper, List<Name> names, Dictionary<string, double> rarity)
    {
        foreach (var name in names)
            if (paper.Cover(name, rarity) >= .5) yield return name;
    }

    private static string Key(string value) => AnswerComparison.NormalizedName(value);

    // Letters and digits only, upper-cased.
    private static string Squeeze(string text) =>
        new([.. text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);

    // A hash that cannot change between builds, which GetHashCode can and does.
    private static uint Hash(string text)
    {
        unchecked
        {
            // The 32-bit FNV-1a offset and prime, with wraparound expected under unchecked.
            var hash = 2166136261u;
            foreach (var character in text) hash = (hash ^ character) * 16777619u;
            return hash;
        }
    }

    // A candidate name with its words and its squeezed form, computed once.
    private sealed record Name(string Value, string[] Words, string Squeezed);

    // One candidate's reading of its own surroundings: its facts, and the words that stand near it.
    private sealed record Found(Name Name, double[] Facts, List<string> Near);

    // The first page of a document, read once rather than once per candidate.
    private sealed class Paper
    {
        public Paper(CaseDocument document, JobPicture picture)
        {
            Lines = document.Pages.Count == 0 ? [] : [.. document.Pages[0].Lines];
            Squeezed = [.. Lines.Select(line => Squeeze(line.Text))];
            // Lines naming the office are left out of All, so the office's own name never covers a
            // candidate.
            All = string.Concat(Squeezed.Where((_, i) => !picture.IsOurs(CaseSignals.Words(Lines[i].Text))));
            Addresses = string.Concat(Lines.Where(line => line.Text.Contains('@')
                || line.Text.Contains("www", StringComparison.OrdinalIgnoreCase) || line.Text.Contains(".com", StringComparison.OrdinalIgnoreCase)).Select(line => Squeeze(line.Text)));
            Ours = [.. Lines.Where(line => picture.IsOurs(CaseSignals.Words(line.Text))).Select(line => (line.X, line.Y))];
            var heights = Lines.Select(line => line.Height).Order().ToList();
            // The upper median for an even count; 0 on an empty page.
            Median = heights.Count == 0 ? 0 : heights[heights.Count / 2];
            // Only lines in the top 40 percent of the page are ranked by size.
            ByHeight = Lines.Where(line => line.Y < 0.4).OrderByDescending(line => line.Height).ToList();
        }

        public List<CaseLine> Lines { get; }
        public List<string> Squeezed { get; }
        public string All { get; }
        public string Addresses { get; }
        public List<(double X, double Y)> Ours { get; }
        public double Median { get; }
        private List<CaseLine> ByHeight { get; }

        // A line's place by print size among the lines of the upper page.
        public int Rank(CaseLine? line) => line == null ? 99 : Math.Min(99, Math.Max(0, ByHeight.IndexOf(line)));

        // How much of a name's words reach this page, rarer words counting more.
        public double Cover(Name name, Dictionary<string, double> rarity)
        {
            // The tiny total keeps a name without words from dividing by zero.
            double seen = 0, total = 1e-9;
            foreach (var word in name.Words)
            {
                // The 0.1 gives common words a little weight, so a name made only of them can
                // still be covered.
                var weight = rarity.GetValueOrDefault(word) + .1;
                total += weight;
                if (word.Length >= 3 && All.Contains(word.ToUpperInvariant(), StringComparison.Ordinal)) seen += weight;
            }
            return seen / total;
        }

        public bool InAddress(Name name) => Addresses.Length > 0 && name.Words.Where(word => word.Length >= 4)
                .Any(word => Addresses.Contains(word.ToUpperInvariant(), StringComparison.Ordinal));

        // The line that best matches a name, whether any line SPELLS THE NAME whole, and how many lines
        // hold any of its words. Lines and name are both SQUEEZED, so spacing does not matter.
        public (double Seen, bool Written, CaseLine? Line, int Lines) Find(Name name)
        {
            CaseLine? line = null;
            double share = 0;
            int matched = 0;
            bool written = false;
            for (var i = 0; i < Lines.Count; i++)
            {
                // Words under three letters are never searched for, but still count in the
                // divisor.
                var fit = 1.0 * name.Words.Count(word => word.Length >= 3 && Squeezed[i].Contains(word.ToUpperInvariant(), StringComparison.Ordinal)) / name.Words.Length;
                if (fit > 0) matched++;
                // A whole-name match needs at least four squeezed characters, so short names don't
                // match inside longer words.
                var wrote = name.Squeezed.Length >= 4 && Squeezed[i].Contains(name.Squeezed, StringComparison.Ordinal);
                written |= wrote;
                // A line that spells the name whole adds 1 to its fit, so it wins over lines
                // holding only some words; the result is capped at 1.
                if (fit + (wrote ? 1 : 0) > share) { share = fit + (wrote ? 1 : 0); line = Lines[i]; }
            }
            return (Math.Min(1, share), written, line, matched);
        }
    }

    /// <summary>
    /// Load reads in exactly this order; both must change together.
    /// </summary>
    internal void Save(BinaryWriter writer)
    {
        _trees.Save(writer);
        _spotlight.Save(writer);
        _picture.Save(writer);
        writer.Write(_names.Count);
        // Only the value is saved; words and squeezed forms are rebuilt on load with the same
        // rules as Train.
        foreach (var name in _names) writer.Write(name.Value);
        CaseFile.Map(writer, _wordRarity);
        writer.Write(_answered.Count);
        foreach (var (answer, claims) in _answered) { writer.Write(answer); writer.Write(claims); }
        writer.Write(_byHeading.Count);
        foreach (var (heading, answers) in _byHeading)
        {
            writer.Write(heading);
            writer.Write(answers.Count);
            foreach (var (answer, claims) in answers) { writer.Write(answer); writer.Write(claims); }
        }
        writer.Write(_printedFor.Count);
        foreach (var (answer, firms) in _printedFor) { writer.Write(answer); CaseFile.Strings(writer, firms); }
        _known.Save(writer);
        _stranger.Save(writer);
    }

    internal static CaseSenderReader Load(BinaryReader reader)
    {
        var trees = BoostedTrees.Load(reader);
        var spotlight = Spotlight.Load(reader);
        var picture = JobPicture.Load(reader);
        var names = new List<Name>();
        for (var count = reader.ReadInt32(); count > 0; count--)
        {
            var value = reader.ReadString();
            names.Add(new(value, [.. CaseSignals.Words(value).Where(word => word.Length >= 2).Distinct(StringComparer.Ordinal)],
                Squeeze(value)));
        }
        var wordRarity = CaseFile.Map(reader, StringComparer.Ordinal);
        var answered = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var count = reader.ReadInt32(); count > 0; count--) answered[reader.ReadString()] = reader.ReadInt32();
        var byHeading = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        for (var count = reader.ReadInt32(); count > 0; count--)
        {
            var heading = reader.ReadString();
            var answers = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var one = reader.ReadInt32(); one > 0; one--) answers[reader.ReadString()] = reader.ReadInt32();
            byHeading[heading] = answers;
        }
        var printedFor = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        for (var count = reader.ReadInt32(); count > 0; count--)
        {
            var answer = reader.ReadString();
            printedFor[answer] = CaseFile.Strings(reader).ToHashSet(StringComparer.Ordinal);
        }
        // Known bars come before stranger bars, as written by Save.
        return new(trees, spotlight, picture, names, wordRarity, answered, byHeading, printedFor,
            CaseBars.Load(reader), CaseBars.Load(reader));
    }

}
