namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Learns from confirmed page breaks whether a gap between two pages starts a new document.
/// </summary>
/// <remarks>
/// The words on the page right of the gap and how alike the two pages' words are weigh a start
/// against a continuation (counted with add-one smoothing); the openings documents began with
/// (<see cref="CaseOpenings" />) are kept only where they pay on held-out gaps. What the learner
/// earns is the share of held-out gaps it answers right; where the boundaries were also read, the
/// changes it makes to them are weighed as <see cref="CaseGapChanges" />.
/// </remarks>
public sealed class CaseGapLearner
{
    /// <summary>How much a wrong change costs against a right one.</summary>
    private const double WrongCostsRight = 4d;
    /// <summary>How far from even a patient learner must be before it overrules what was read.</summary>
    private const double Sure = 0.25;
    private const int Bands = 5;

    private readonly Dictionary<string, (int Starts, int Continues)> _words = new(StringComparer.Ordinal);
    private readonly int[,] _alike = new int[Bands, 2];
    private int _starts;
    private int _continues;
    private CaseOpenings? _openings;
    private bool _patient = true;

    /// <summary>The share of held-out gaps answered right.</summary>
    public double Earned { get; private set; }
    /// <summary>What the learner's answers change of the boundaries as they were read; null when none were read.</summary>
    public CaseGapChanges? Changes { get; private set; }
    public bool KeepsOpenings => _openings is not null;

    /// <summary>The words two sets have in common.</summary>
    internal static int Shared(HashSet<string> a, HashSet<string> b) =>
        a.Count <= b.Count ? a.Count(b.Contains) : b.Count(a.Contains);

    private static HashSet<string> Words(CasePage page) =>
        page.Lines.SelectMany(line => CaseSignals.Words(line.Text)).ToHashSet(StringComparer.Ordinal);

    private static int Band(CaseGap gap)
    {
        var (left, right) = (Words(gap.Left), Words(gap.Right));
        var alike = left.Count == 0 || right.Count == 0 ? 0 : Shared(left, right) / Math.Sqrt((double)left.Count * right.Count);
        return Math.Min(Bands - 1, (int)(alike * Bands));
    }

    public static CaseGapLearner Train(IReadOnlyList<CaseGap> gaps, IReadOnlyList<bool> starts, int typeReplayCap,
        int folds = 4, IReadOnlyList<bool?>? reads = null, IReadOnlyList<string?>? stackKeys = null)
    {
        var learner = Fit(gaps, starts, Enumerable.Range(0, gaps.Count), withOpenings: true);
        // Held-out answers: each fold is answered by a learner trained without it; gaps of one
        // stack stay in one fold. At most typeReplayCap of the newest gaps are replayed.
        var replayed = Enumerable.Range(Math.Max(0, gaps.Count - Math.Max(1, typeReplayCap)), Math.Min(gaps.Count, Math.Max(1, typeReplayCap))).ToArray();
        folds = Math.Max(2, folds);
        int FoldOf(int i) => stackKeys?[i] is { } key ? (int)((uint)StringComparer.Ordinal.GetHashCode(key) % (uint)folds) : i % folds;
        var plain = new bool[gaps.Count];
        var opened = new bool[gaps.Count];
        for (var fold = 0; fold < folds; fold++)
        {
            var held = replayed.Where(i => FoldOf(i) == fold).ToArray();
            if (held.Length == 0) continue;
            var train = Enumerable.Range(0, gaps.Count).Where(i => FoldOf(i) != fold).ToArray();
            var heldPages = held.SelectMany(i => new[] { gaps[i].Left, gaps[i].Right }).ToHashSet();
            var partial = Fit(gaps, starts, train, withOpenings: false);
            var openings = CaseOpenings.Learn(train.Select(i => gaps[i]), train.Select(i => starts[i]), heldPages);
            foreach (var i in held)
            {
                plain[i] = partial.Probability(gaps[i]) >= 0.5;
                opened[i] = plain[i] || openings.Says(gaps[i]);
            }
        }
        var plainRight = replayed.Count(i => plain[i] == starts[i]);
        var openedRight = replayed.Count(i => opened[i] == starts[i]);
        if (openedRight <= plainRight) learner._openings = null;
        var said = learner.KeepsOpenings ? opened : plain;
        learner.Earned = replayed.Length == 0 ? 0 : Math.Max(plainRight, openedRight) / (double)replayed.Length;
        if (reads is not null)
            learner.Changes = CaseGapChanges.Measure([.. replayed.Select(i => said[i])], [.. replayed.Select(i => reads[i])],
                [.. replayed.Select(i => starts[i])], WrongCostsRight);
        return learner;
    }

    private static CaseGapLearner Fit(IReadOnlyList<CaseGap> gaps, IReadOnlyList<bool> starts, IEnumerable<int> use, bool withOpenings)
    {
        var learner = new CaseGapLearner();
        var used = use.ToArray();
        foreach (var i in used)
        {
            var start = starts[i];
            if (start) learner._starts++; else learner._continues++;
            learner._alike[Band(gaps[i]), start ? 0 : 1]++;
            foreach (var word in Words(gaps[i].Right))
            {
                var (s, c) = learner._words.GetValueOrDefault(word);
                learner._words[word] = start ? (s + 1, c) : (s, c + 1);
            }
        }
        if (withOpenings) learner._openings = CaseOpenings.Learn(used.Select(i => gaps[i]), used.Select(i => starts[i]));
        return learner;
    }

    /// <summary>How likely the gap starts a document, from the words right of it and how alike the two pages are.</summary>
    private double Probability(CaseGap gap)
    {
        if (_starts == 0 || _continues == 0) return _starts > 0 ? 1 : 0;
        var score = Math.Log((double)_starts / _continues);
        var band = Band(gap);
        score += Math.Log((_alike[band, 0] + 1d) / (_starts + Bands)) - Math.Log((_alike[band, 1] + 1d) / (_continues + Bands));
        foreach (var word in Words(gap.Right))
            if (_words.TryGetValue(word, out var seen))
                score += Math.Log((seen.Starts + 1d) / (_starts + 2)) - Math.Log((seen.Continues + 1d) / (_continues + 2));
        return 1 / (1 + Math.Exp(-score));
    }

    /// <summary>
    /// Whether the gap starts a document, and how likely. A patient learner leaves a read boundary
    /// (<paramref name="read" />) as it was unless it is sure.
    /// </summary>
    public (bool Start, double Probability) Answer(CaseGap gap, bool? read = null)
    {
        var probability = Probability(gap);
        if (_openings?.Says(gap) == true) probability = Math.Max(probability, 0.5);
        var start = probability >= 0.5;
        if (_patient && read is { } prior && Math.Abs(probability - 0.5) < Sure) start = prior;
        return (start, probability);
    }

    /// <summary>The share of the given gaps this learner answers right; null when there are none.</summary>
    internal double? EarnedOn(IReadOnlyList<CaseGap> gaps, IReadOnlyList<bool> starts, IReadOnlyList<bool?> reads) =>
        gaps.Count == 0 ? null : gaps.Select((gap, i) => Answer(gap, reads[i]).Start == starts[i]).Count(right => right) / (double)gaps.Count;

    /// <summary>This learner if it earned at least <paramref name="threshold" />; otherwise null.</summary>
    public CaseGapLearner? IfEarned(double threshold) => Earned >= threshold ? this : null;

    /// <summary>A copy carrying the earned score and changes measured where it was learned.</summary>
    internal CaseGapLearner Carrying(double earned, CaseGapChanges? changes)
    {
        var copy = (CaseGapLearner)MemberwiseClone();
        copy.Earned = earned;
        copy.Changes = changes;
        return copy;
    }

    internal void Save(BinaryWriter writer)
    {
        writer.Write(_starts);
        writer.Write(_continues);
        for (var band = 0; band < Bands; band++)
        {
            writer.Write(_alike[band, 0]);
            writer.Write(_alike[band, 1]);
        }
        writer.Write(_words.Count);
        foreach (var (word, (starts, continues)) in _words)
        {
            writer.Write(word);
            writer.Write(starts);
            writer.Write(continues);
        }
        writer.Write(Earned);
        writer.Write(Changes is not null);
        if (Changes is { } changes)
        {
            writer.Write(changes.PutRight);
            writer.Write(changes.TurnedWrong);
            writer.Write(changes.Asked);
            writer.Write(changes.WrongCostsRight);
        }
        writer.Write(_openings is not null);
        _openings?.Save(writer);
    }

    /// <summary>
    /// Reads back what <see cref="Save" /> wrote. Files before version 5 carry no asked count;
    /// learners from before version 7 answer without patience.
    /// </summary>
    internal static CaseGapLearner Load(BinaryReader reader, bool patient, bool asksCounted)
    {
        var learner = new CaseGapLearner { _patient = patient };
        learner._starts = reader.ReadInt32();
        learner._continues = reader.ReadInt32();
        for (var band = 0; band < Bands; band++)
        {
            learner._alike[band, 0] = reader.ReadInt32();
            learner._alike[band, 1] = reader.ReadInt32();
        }
        for (var count = reader.ReadInt32(); count-- > 0;)
        {
            var word = reader.ReadString();
            learner._words[word] = (reader.ReadInt32(), reader.ReadInt32());
        }
        learner.Earned = reader.ReadDouble();
        if (reader.ReadBoolean())
            learner.Changes = new CaseGapChanges(reader.ReadInt32(), reader.ReadInt32(), asksCounted ? reader.ReadInt32() : 0, reader.ReadDouble());
        if (reader.ReadBoolean()) learner._openings = CaseOpenings.Load(reader);
        return learner;
    }
}
