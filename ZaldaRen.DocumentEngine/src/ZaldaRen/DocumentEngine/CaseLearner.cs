using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>The learned filing answer.</summary>
public sealed class CaseLearner
{
    readonly string[] _types;
    readonly JobPicture _picture;
    readonly CaseSignalOptions _signals;

    // The shapes a first encounter discovered, remembered so the same file is read the
    // same way when it comes back -- empty unless this learner was taught from a folder
    // with discovery switched on.
    readonly IReadOnlySet<string> _discovered;
    readonly Spotlight _spotlight;
    readonly WordVoice _words;
    readonly BoostedTrees _facts;
    readonly BoostedTrees _judge;
    readonly double[] _price;
    readonly double[] _trust;

    /// <summary>The retypes measured when this learner was taught.</summary>
    internal IReadOnlyList<CaseRetype> MeasuredRetypes { get; private init; } = Array.Empty<CaseRetype>();

    CaseLearner(string[] types, JobPicture picture, CaseSignalOptions signals,
        IReadOnlySet<string> discovered, Spotlight spotlight, WordVoice words,
        BoostedTrees facts, BoostedTrees judge, double[] price, double[] trust,
        CaseRetypeBar retypeBar = null)
    {
        // The retype bar falls back to Unmeasured when none is given, so RetypeBar is never null.
        _trust = trust;
        RetypeBar = retypeBar ?? CaseRetypeBar.Unmeasured;
        _types = types;
        _picture = picture;
        _signals = signals;
        _discovered = discovered;
        _spotlight = spotlight;
        _words = words;
        _facts = facts;
        _judge = judge;
        _price = price;
    }

    public IReadOnlyList<string> Types => _types;
    public JobPicture Picture => _picture;

    /// <summary>The words that most strongly mark a type, strongest first.</summary>
    public IReadOnlyList<string> StrongestSignals(string type, int count) =>
        _words.Strongest(Array.IndexOf(_types, type), count);

    /// <summary>
    /// An unknown type gives index -1, which throws on the array.
    /// </summary>
    public double Trust(string type) => _trust[Array.IndexOf(_types, type)];

    /// <summary>
    /// Whether a wrong type here can be proven by what the file says on its own, measured
    /// the way it is used -- the answer was never shown, on every out-of-fold row.
    /// </summary>
    public CaseRetypeBar RetypeBar { get; }

    /// <summary>Teach up from examples that carry their answer.</summary>
    public static CaseLearner Train(IReadOnlyList<CaseDocument> documents, IReadOnlyList<string> answers,
        CaseLearnerOptions options = null, CaseSignalOptions signals = null,
        IEnumerable<CaseDocument> unlabelled = null, IReadOnlySet<string> discovered = null,
        IReadOnlyList<string> reads = null, IReadOnlyList<string> senders = null,
        JobPicture picture = null)
    {
        options ??= CaseLearnerOptions.Default;
        signals ??= CaseSignalOptions.All;
        discovered ??= new HashSet<string>(StringComparer.Ordinal);
        // Types are sorted ordinally, so a type's index, and with it every price, trust and score
        // slot, depends only on the set of answers.
        var types = answers.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // Every answer appears in types, so no label is -1.
        var labels = answers.Select(answer => Array.IndexOf(types, answer)).ToArray();

        // One picture shared by the examples and, when given, the unlabelled folder.
        picture ??= JobPicture.Learn(unlabelled is null ? documents : documents.Concat(unlabelled));
        // Facts are a single zero when general facts are off, so rows keep a fixed width.
        var tokens = documents.Select(document => Tokens(document, picture, signals, discovered)).ToArray();
        var facts = documents.Select(document => signals.GeneralFacts
            ? CaseSignals.Facts(document, picture)
            : new[] { 0d }).ToArray();
        var weights = Balanced(labels, types.Length);
        var k = types.Length;

        // Too few teachers of some type to judge honestly out of the fold: fall back
        // to the plain read and do not retype anything.
        if (labels.GroupBy(label => label).Min(group => group.Count()) < options.Folds)
            return new CaseLearner(types, picture, signals, discovered,
                spotlight: Spotlight.Choose(tokens, labels, k, options.SpotlightSize),
                words: WordVoice.Train(tokens, labels, k, options.WordEpochs, options.Seed),
                facts: null, judge: null,
                price: Enumerable.Repeat(1d, k).ToArray(), trust: new double[k]);

        // The first hands: words and facts, out of fold, so a row meets only hands
        // that never saw it.
        var outOfFold = new double[documents.Count][];
        // The first k slots hold the word hand's scores and the next k hold the fact hand's, which
        // is the prefix of every judge row.
        for (var i = 0; i < documents.Count; i++) outOfFold[i] = new double[2 * k];
        var typeFolds = Folds(labels, k, options.Folds, options.Seed).ToList();
        // Each fold writes only its own rows, so the folds can run side by side.
        CaseWork.For(typeFolds.Count, f =>
        {
            var (inside, outside) = typeFolds[f];
            var handWords = WordVoice.Train(inside.Select(i => tokens[i]).ToArray(),
                inside.Select(i => labels[i]).ToArray(), k, options.WordEpochs, options.Seed);
            var lit = Spotlight.Choose(inside.Select(i => tokens[i]).ToArray(),
                inside.Select(i => labels[i]).ToArray(), k, options.SpotlightSize);
            var handFacts = BoostedTrees.Train(inside.Select(i => lit.With(facts[i], tokens[i])).ToArray(),
                inside.Select(i => labels[i]).ToArray(), k, inside.Select(i => weights[i]).ToArray(),
                options.FactRounds, 3, 0.1, options.Seed);
            foreach (var i in outside)
            {
                handWords.Predict(tokens[i]).CopyTo(outOfFold[i], 0);
                handFacts.Predict(lit.With(facts[i], tokens[i])).CopyTo(outOfFold[i], k);
            }
        });

        // The final judge is taught on every example.
        var spotlight = Spotlight.Choose(tokens, labels, k, options.SpotlightSize);
        var judgeRows = new double[documents.Count][];
        for (var i = 0; i < documents.Count; i++)
            judgeRows[i] = [.. outOfFold[i], .. spotlight.With(facts[i], tokens[i])];
        var judge = BoostedTrees.Train(judgeRows, labels, k, weights, options.JudgeRounds, 3, 0.08, options.Seed);

        // What it said of the rows it had not learned -- the evidence the price is measured on.
        var seen = FoldedJudge(judgeRows, labels, k, weights, options);
        // The price is tuned on folded judge output, not on the judge's own training rows, which
        // it would score too kindly.
        var price = SetPrice(seen, labels, k, options.WrongCostsRight);
        var alone = WordVoice.Train(tokens, labels, k, options.WordEpochs, options.Seed);

        // The priced judge must earn more than the plain out-of-fold read; otherwise the
        // words answer alone.
        if (Pay(seen, price, labels, options.WrongCostsRight) <=
            Pay(outOfFold, Enumerable.Repeat(1d, k).ToArray(), labels, options.WrongCostsRight))
        {
            var bet = Enumerable.Repeat(1d, k).ToArray();
            var worth = Trusted(outOfFold, bet, labels, k);
            var about = Measure(outOfFold, bet, worth, false);
            return new CaseLearner(types, picture, signals, discovered,
                spotlight: spotlight, words: alone, facts: null, judge: null, price: bet, trust: worth,
                retypeBar: about.Bar) { MeasuredRetypes = about.Retypes };
        }

        var facting = BoostedTrees.Train(tokens.Select((row, i) => spotlight.With(facts[i], row)).ToArray(),
            labels, k, weights, options.FactRounds, 3, 0.1, options.Seed);
        var trusted = Trusted(seen, price, labels, k);
        var measured = Measure(seen, price, trusted, true);
        return new CaseLearner(types, picture, signals, discovered,
            spotlight: spotlight, words: alone, facts: facting, judge: judge, price: price, trust: trusted,
            retypeBar: measured.Bar) { MeasuredRetypes = measured.Retypes };

        // Measured against what the people of the pile actually did: by sender when there
        // are enough senders to fill the folds, otherwise on the rows as they were read.
        (CaseRetypeBar Bar, List<CaseRetype> Retypes) Measure(double[][] said, double[] paid, double[] trust, bool withJudge)
        {
            // Without reads there is nothing to compare against, so the bar stays unmeasured.
            if (reads is null)
                return (CaseRetypeBar.Unmeasured, new List<CaseRetype>());

            var stopwatch = Stopwatch.StartNew();
            IReadOnlyList<string> who = senders ??
                [.. documents.Select(document => CaseParties.Sender(document, picture) ?? document.Id)];
            var distinct = who.Distinct(StringComparer.Ordinal).Count();
            // With fewer distinct senders than folds, some sender fold would be empty, so the rows
            // are measured as they were read instead.
            var bySender = distinct >= options.Folds;
            var heldIn = new int[labels.Length];
            // This default spreads rows round-robin over the folds. It is kept only when there are
            // too few senders to fold by sender.
            for (var i = 0; i < heldIn.Length; i++) heldIn[i] = i % options.Folds;
            if (bySender)
                said = SaidOfStrangers(who, labels, k, options, tokens, facts, weights, spotlight,
                    withJudge ? judgeRows : null, heldIn);
            var retypes = Retypes(said, paid, trust, types, labels, reads, heldIn);
            return (CaseRetypeBar.Measure(retypes, options.WrongCostsRight, options.Folds, labels.Length,
                distinct, bySender, stopwatch.ElapsedMilliseconds), retypes);
        }
    }

    static double[][] SaidOfStrangers(IReadOnlyList<string> senders, int[] labels, int k,
        CaseLearnerOptions options, List<string>[] tokens, double[][] facts, double[] weights,
        Spotlight spotlight, double[][] judgeRows, int[] heldIn)
    {
        // What each row says out of a learner that never saw any document of its sender.
        var said = new double[labels.Length][];
        var folds = SenderFolds(senders, options.Folds).ToList();
        // Each fold writes only its own rows, so the folds can run side by side.
        CaseWork.For(folds.Count, fold =>
        {
            var (train, held) = folds[fold];
            // Overwrites the plain row-mod-folds assignment with the sender fold, so each retype
            // records the fold its row was held in. Each row sits in exactly one held set, so no
            // two folds write the same slot.
            foreach (var i in held) heldIn[i] = fold;
            var trainLabels = train.Select(i => labels[i]).ToArray();
            var trainTokens = train.Select(i => tokens[i]).ToArray();
            var handWords = WordVoice.Train(trainTokens, trainLabels, k, options.WordEpochs, options.Seed);
            if (judgeRows is null)
                foreach (var i in held) said[i] = handWords.Predict(tokens[i]);
            else
            {
                var lit = Spotlight.Choose(trainTokens, trainLabels, k, options.SpotlightSize);
                var trainWeights = train.Select(i => weights[i]).ToArray();
                var handFacts = BoostedTrees.Train(train.Select(i => lit.With(facts[i], tokens[i])).ToArray(),
                    trainLabels, k, trainWeights, options.FactRounds, 3, 0.1, options.Seed);
                // The judge is trained on this fold's own rows.
                var handJudge = BoostedTrees.Train(train.Select(i => judgeRows[i]).ToArray(),
                    trainLabels, k, trainWeights, options.JudgeRounds, 3, 0.08, options.Seed);
                // The judge input must be laid out exactly as at training time: k word scores,
                // then k fact scores, then the spotlight features.
                foreach (var i in held)
                    said[i] = handJudge.Predict([.. handWords.Predict(tokens[i]),
                        .. handFacts.Predict(lit.With(facts[i], tokens[i])),
                        .. spotlight.With(facts[i], tokens[i])]);
            }
        });

        return said;
    }

    /// <summary>
    /// Folds by sender, balanced by size: each sender goes whole to whichever fold
    /// is smallest when its turn comes, largest senders first.</summary>
    static IEnumerable<(int[] Train, int[] Held)> SenderFolds(IReadOnlyList<string> senders, int folds)
    {
        var sizes = new int[folds];
        var foldOf = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var sender in senders.GroupBy(sender => sender, StringComparer.Ordinal)
                     .OrderByDescending(group => group.Count()).ThenBy(group => group.Key, StringComparer.Ordinal))
        {
            // On a tie, IndexOf takes the lowest-numbered fold. Senders of sizes 5, 3, 3 and 2
            // over two folds end up as 5+2 and 3+3.
            var fold = Array.IndexOf(sizes, sizes.Min());
            foldOf[sender.Key] = fold;
            sizes[fold] += sender.Count();
        }

        for (var fold = 0; fold < folds; fold++)
            yield return ([.. Enumerable.Range(0, senders.Count).Where(i => foldOf[senders[i]] != fold)],
                [.. Enumerable.Range(0, senders.Count).Where(i => foldOf[senders[i]] == fold)]);
    }

    /// <summary>
    /// What the people of the pile did, where what they did is readable: a row for
    /// each document whose read type differs from the priced answer, when both the
    /// answer's certainty and its trust clear the bar.
    /// </summary>
    static List<CaseRetype> Retypes(double[][] said, double[] price, double[] trust, string[] types, int[] labels,
        IReadOnlyList<string> reads, int[] heldIn)
    {
        var retypes = new List<CaseRetype>();
        for (var i = 0; i < said.Length; i++)
        {
            // Reads are matched to types without regard to case, unlike the ordinal matching used
            // elsewhere. A read that names no known type is skipped rather than counted.
            var readIndex = Array.FindIndex(types, type => string.Equals(type, reads[i], StringComparison.OrdinalIgnoreCase));
            if (readIndex < 0) continue;
            var answered = 0;
            double consider = 0;
            for (var t = 0; t < types.Length; t++)
            {
                consider += said[i][t] * price[t];
                if (said[i][t] * price[t] > said[i][answered] * price[answered]) answered = t;
            }
            // Certainty is the answer's share of the priced total across all types. For example,
            // priced scores 0.6, 0.3 and 0.1 give a certainty of 0.6.
            var certain = said[i][answered] * price[answered] / consider;
            // A retype is recorded only when the priced answer differs from the read and both its
            // certainty and its trust reach 0.6. Taking the smaller of the two means a confident
            // answer from a type the pile never proved still stays silent.
            if (answered == readIndex || Math.Min(certain, trust[answered]) < 0.6) continue;
            retypes.Add(new CaseRetype(certain, answered == labels[i], readIndex == labels[i], heldIn[i]));
        }
        return retypes;
    }

    internal void Save(BinaryWriter writer)
    {
        CaseFile.Strings(writer, _types);
        _picture.Save(writer);
        // These five values must be read back in this exact order and with these types: three
        // booleans, an int, then a boolean.
        writer.Write(_signals.Place);
        writer.Write(_signals.Shapes);
        writer.Write(_signals.PageRelations);
        writer.Write(_signals.MaxPages);
        writer.Write(_signals.GeneralFacts);
        CaseFile.Strings(writer, _discovered);
        _spotlight.Save(writer);
        _words.Save(writer);
        // Facts and judge are written only together, behind one flag. The word-only learner
        // carries neither.
        writer.Write(_judge is not null);
        if (_judge is not null)
        {
            _facts.Save(writer);
            _judge.Save(writer);
        }

        CaseFile.Doubles(writer, _price);
        CaseFile.Doubles(writer, _trust);
        RetypeBar.Save(writer);
    }

    /// <summary>
    /// Loading reads what wrote it, in the same order and the same shapes.
    /// <paramref name="withRetypeBar"/> says whether a retype bar is read as well.
    /// </summary>
    internal static CaseLearner Load(BinaryReader reader, bool withRetypeBar = true)
    {
        var types = CaseFile.Strings(reader).ToArray();
        var picture = JobPicture.Load(reader);
        // Arguments are evaluated left to right, matching the write order in Save.
        var signals = new CaseSignalOptions(reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean(),
            reader.ReadInt32(), reader.ReadBoolean());
        var discovered = CaseFile.Strings(reader).ToHashSet(StringComparer.Ordinal);
        var spotlight = Spotlight.Load(reader);
        var words = WordVoice.Load(reader);
        BoostedTrees facts = null;
        BoostedTrees judge = null;
        if (reader.ReadBoolean())
        {
            facts = BoostedTrees.Load(reader);
            judge = BoostedTrees.Load(reader);
        }

        return new CaseLearner(types, picture, signals, discovered, spotlight, words, facts, judge,
            CaseFile.Doubles(reader), CaseFile.Doubles(reader),
            withRetypeBar ? CaseRetypeBar.Load(reader) : null);
    }

    internal IReadOnlyDictionary<string, double> TrustOn(IReadOnlyList<CaseDocument> documents, IReadOnlyList<string> answers)
    {
        var took = new Dictionary<string, int>(StringComparer.Ordinal);
        var right = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < documents.Count; i++)
        {
            var type = Answer(documents[i]).Type;
            took[type] = took.GetValueOrDefault(type) + 1;
            if (string.Equals(type, answers[i], StringComparison.Ordinal))
                right[type] = right.GetValueOrDefault(type) + 1;
        }

        return took.ToDictionary(item => item.Key, item =>
        {
            var attempts = (double)item.Value;
            var share = right.GetValueOrDefault(item.Key) / attempts;
            // The same Wilson lower bound as Trusted, computed on the given documents and keyed
            // only by types the learner actually answered.
            return (share + 1.96 * 1.96 / (2 * attempts) - 1.96 * Math.Sqrt(share * (1 - share) / attempts + 1.96 * 1.96 / (4 * attempts * attempts))) / (1 + 1.96 * 1.96 / attempts);
        }, StringComparer.Ordinal);
    }

    /// <summary>What the learner says about one document.</summary>
    public CaseAnswer Answer(CaseDocument document)
    {
        var tokens = Tokens(document, _picture, _signals, _discovered);
        var facts = _signals.GeneralFacts ? CaseSignals.Facts(document, _picture) : [0d];
        var lit = _spotlight.With(facts, tokens);

        // Same layout the judge was taught on: word scores, fact scores, then the spotlight row.
        // Reordering these breaks every saved judge.
        var read = _judge is not null && _facts is not null
            ? [.. _words.Predict(tokens), .. _facts.Predict(lit), .. lit]
            : lit;
        // Without a judge, the words answer alone, with the prices applied.
        var says = _judge?.Predict(read) ?? _words.Predict(tokens);
        var bid = new double[says.Length];
        for (var i = 0; i < says.Length; i++) bid[i] = says[i] * _price[i];
        var total = bid.Sum();
        var best = 0;
        // Ties go to the lowest type index, the same rule used in training.
        for (var i = 1; i < bid.Length; i++) if (bid[i] > bid[best]) best = i;

        var confidence = new Dictionary<string, double>(StringComparer.Ordinal);
        for (var i = 0; i < says.Length; i++) confidence[_types[i]] = bid[i] / total;

        return new CaseAnswer(_types[best], bid[best] / total, confidence, _words.Why(tokens, best, 3, _spotlight));
    }

    static List<string> Tokens(CaseDocument document, JobPicture picture, CaseSignalOptions signals,
        IReadOnlySet<string> discovered)
    {
        var tokens = CaseSignals.Of(document, picture, signals);
        // Discovered shapes are added only when the file offers them as candidates, so a learner
        // without discovery reads exactly the plain signals.
        if (discovered.Count > 0)
            foreach (var shape in CaseSignals.Candidates(document, picture))
                if (discovered.Contains(shape)) tokens.Add(shape);
        return tokens;
    }

    /// <summary>
    /// What the judge said of the rows it had not been taught -- the honest numbers
    /// the price is measured on.
    /// </summary>
    static double[][] FoldedJudge(double[][] rows, int[] labels, int k, double[] weights, CaseLearnerOptions options)
    {
        var seen = new double[rows.Length][];
        // A different seed from the first-hand folds, so the judge is measured on a split of its
        // own.
        var folds = Folds(labels, k, options.Folds, options.Seed + 1).ToList();
        // Each fold reads its own held-back rows and writes only its own, so the folds
        // can run side by side.
        CaseWork.For(folds.Count, f =>
        {
            var (train, held) = folds[f];
            var fold = BoostedTrees.Train(train.Select(i => rows[i]).ToArray(), train.Select(i => labels[i]).ToArray(),
                k, train.Select(i => weights[i]).ToArray(), options.JudgeRounds, 3, 0.08, options.Seed);
            foreach (var i in held) seen[i] = fold.Predict(rows[i]);
        });
        return seen;
    }

    /// <summary>
    /// Coordinate ascent over a price per type: each type tries every multiple in
    /// turn and keeps the one that pays best.
    /// </summary>
    static double[] SetPrice(double[][] seen, int[] labels, int k, double wrongCostsRight)
    {
        var price = Enumerable.Repeat(1d, k).ToArray();
        double Pay()
        {
            double eager = 0;
            for (var i = 0; i < seen.Length; i++)
            {
                var choice = 0;
                for (var type = 1; type < k; type++)
                    if (seen[i][type] * price[type] > seen[i][choice] * price[choice]) choice = type;
                eager += choice == labels[i] ? 1 : -wrongCostsRight;
            }

            return eager;
        }

        var multiples = new[] { 0.25, 0.5, 0.7, 1d, 1.5, 2, 3, 5, 8 };
        // Two passes over every type.
        for (var sweep = 0; sweep < 2; sweep++)
            for (var type = 0; type < k; type++)
            {
                // A multiple replaces the kept price only when it pays strictly more, so ties keep
                // the current price. The multiple 1 is among the candidates.
                var start = price[type];
                var best = Pay();
                foreach (var multiple in multiples)
                {
                    // Prices are absolute values from the list, not scalings of the previous
                    // price, so a second sweep can only move a type to another listed value.
                    price[type] = multiple;
                    var value = Pay();
                    if (value > best)
                    {
                        best = value;
                        start = multiple;
                    }
                }

                price[type] = start;
            }

        return price;
    }

    /// <summary>
    /// What a type says is worth as much as the pile proved it is: the lower Wilson
    /// bound of the share of its answers that were right. A type never answered gets
    /// no trust.
    /// </summary>
    static double[] Trusted(double[][] seen, double[] price, int[] labels, int k)
    {
        var said = new int[k];
        var hit = new int[k];
        for (var i = 0; i < seen.Length; i++)
        {
            var answer = 0;
            for (var type = 1; type < k; type++)
                if (seen[i][type] * price[type] > seen[i][answer] * price[answer]) answer = type;
            said[answer]++;
            if (answer == labels[i]) hit[answer]++;
        }

        var trust = new double[k];
        for (var type = 0; type < k; type++)
        {
            // A type that was never the answer keeps trust 0, which then fails the 0.6 retype bar.
            if (said[type] == 0) continue;
            double n = said[type];
            var p = (double)hit[type] / said[type];
            // Lower Wilson bound at 1.96. For example, 8 right out of 10 answers gives about 0.49,
            // not 0.8, so small counts are held down.
            trust[type] = (p + 1.96 * 1.96 / (2 * n) - 1.96 * Math.Sqrt(p * (1 - p) / n + 1.96 * 1.96 / (4 * n * n))) / (1 + 1.96 * 1.96 / n);
        }

        return trust;
    }

    /// <summary>What one way of saying things was worth: the rights it won less what its errors lost.</summary>
    static double Pay(double[][] said, double[] price, int[] labels, double wrongCostsRight)
    {
        double total = 0;
        for (var i = 0; i < said.Length; i++)
        {
            var choice = 0;
            for (var type = 1; type < price.Length; type++)
                if (said[i][type] * price[type] > said[i][choice] * price[choice]) choice = type;
            total += choice == labels[i] ? 1 : -wrongCostsRight;
        }

        return total;
    }

    /// <summary>
    /// Weighs each example by the inverse frequency of its type, so every type
    /// carries equal weight.
    /// </summary>
    internal static double[] Balanced(int[] labels, int k)
    {
        var counts = new int[k];
        foreach (var label in labels) counts[label]++;
        // Each type's weights sum to n/k. For example, 10 rows split 8 and 2 over 2 types weigh
        // 0.625 and 2.5 each, and both types total 5.
        return labels.Select(label => (double)labels.Length / (k * counts[label])).ToArray();
    }

    internal static IEnumerable<(int[] Train, int[] Held)> Folds(int[] labels, int k, int folds, int seed)
    {
        var random = new Random(seed);
        var fold = new int[labels.Length];
        for (var type = 0; type < k; type++)
        {
            var indexes = Enumerable.Range(0, labels.Length).Where(i => labels[i] == type)
                .OrderBy(_ => random.Next()).ToArray();
            // Dealing each type's shuffled rows round-robin gives every fold a near-equal share of
            // every type. With 7 rows of one type and 3 folds, the folds get 3, 2 and 2.
            for (var n = 0; n < indexes.Length; n++) fold[indexes[n]] = n % folds;
        }

        for (var held = 0; held < folds; held++)
            yield return ([.. Enumerable.Range(0, labels.Length).Where(i => fold[i] != held)],
                [.. Enumerable.Range(0, labels.Length).Where(i => fold[i] == held)]);
    }
}
