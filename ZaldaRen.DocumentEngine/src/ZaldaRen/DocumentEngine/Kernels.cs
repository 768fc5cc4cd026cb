/*
 * Holds two classifiers and a reader for a bill's parties. WordVoice turns each document's tokens
 * into a sparse tf-idf row, normalised to unit length, and fits softmax regression to it.
 * BoostedTrees sorts dense numeric rows into at most 24 quantile bins per feature and grows one
 * shallow regression tree per class in each round from softmax gradients, which it sums into a
 * per-node histogram held by Grid. Both models share WordVoice.Softmax, and each Save writes
 * fields in exactly the order its Load reads them back, so the two must change together.
 * CaseParties picks the sender line and our own label from the first page's lines through
 * JobPicture.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Multinomial logistic regression over tf-idf word features, trained with
/// per-weight adaptive steps.
/// </summary>
internal sealed class WordVoice
{
    /// <summary>
    /// Maps each token to its column id; comparison is ordinal, so variants in case or culture are
    /// separate features.
    /// </summary>
    private readonly Dictionary<string, int> _index;
    /// <summary>
    /// Inverse-document-frequency weight per column id, the same length as the index.
    /// </summary>
    private readonly double[] _rarity;
    /// <summary>
    /// One weight row per class, each as long as the vocabulary, indexed [class][column].
    /// </summary>
    private readonly double[][] _weights;
    private readonly double[] _bias;
    private readonly string[] _names;

    private WordVoice(Dictionary<string, int> index, double[] rarity, double[][] weights, double[] bias)
    {
        _index = index;
        _rarity = rarity;
        _weights = weights;
        _bias = bias;
        // Rebuilds the column-to-token lookup; this requires the index ids to run densely from 0
        // to Count-1.
        _names = new string[index.Count];
        foreach (var (name, id) in index) _names[id] = name;
    }

    internal void Save(BinaryWriter writer)
    {
        // The layout is names, rarity, class count, one weight row per class, then bias; Load
        // reads the same sequence.
        CaseFile.Strings(writer, _names);
        CaseFile.Doubles(writer, _rarity);
        writer.Write(_weights.Length);
        foreach (var row in _weights) CaseFile.Doubles(writer, row);
        CaseFile.Doubles(writer, _bias);
    }

    internal static WordVoice Load(BinaryReader reader)
    {
        var names = CaseFile.Strings(reader);
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        // A token's position in the saved name list becomes its column id again, so it lines up
        // with the weight rows.
        for (var i = 0; i < names.Count; i++) index[names[i]] = i;
        var rarity = CaseFile.Doubles(reader);
        var weights = new double[reader.ReadInt32()][];
        for (var i = 0; i < weights.Length; i++) weights[i] = CaseFile.Doubles(reader);
        return new WordVoice(index, rarity, weights, CaseFile.Doubles(reader));
    }

    /// <summary>k classes, documents given as word sequences.</summary>
    public static WordVoice Train(IReadOnlyList<List<string>> documents, int[] labels, int k, int epochs, int seed)
    {
        // Counts document frequency: Distinct makes a token count once per document, however often
        // it repeats.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var tokens in documents)
            foreach (var token in tokens.Distinct(StringComparer.Ordinal))
                counts[token] = counts.GetValueOrDefault(token) + 1;
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (token, count) in counts)
            if (count >= 2) index[token] = index.Count;
        var rarity = new double[index.Count];
        foreach (var (token, id) in index)
            rarity[id] = Math.Log((1.0 + documents.Count) / (1 + counts[token])) + 1.0;
        // Rows are built once here and reused in every epoch.
        var rows = documents.Select(tokens => Row(tokens, index, rarity)).ToArray();

        var weights = new double[k][];
        var gradient = new double[k][];
        // gradient holds AdaGrad's running sum of squared gradients per weight, not the current
        // gradient.
        for (var c = 0; c < k; c++) { weights[c] = new double[index.Count]; gradient[c] = new double[index.Count]; }
        var bias = new double[k];
        // weight is indexed by row below, so Balanced yields one weight per document.
        var weight = CaseLearner.Balanced(labels, k);
        var order = Enumerable.Range(0, documents.Count).ToArray();
        var random = new Random(seed);
        var logits = new double[k];
        for (var epoch = 0; epoch < epochs; epoch++)
        {
            // The seeded shuffle makes the training order reproducible for a given seed.
            random.Shuffle(order);
            foreach (var row in order)
            {
                var (ids, values) = rows[row];
                for (var c = 0; c < k; c++)
                {
                    var linear = bias[c];
                    for (var t = 0; t < ids.Length; t++) linear += weights[c][ids[t]] * values[t];
                    logits[c] = linear;
                }
                // From here on logits holds class probabilities.
                Softmax(logits);
                for (var c = 0; c < k; c++)
                {
                    // Cross-entropy gradient on the logit, probability minus the one-hot target,
                    // scaled by the row's weight; a true class at p=0.7 gives -0.3 before
                    // weighting.
                    var delta = (logits[c] - (labels[row] == c ? 1.0 : 0.0)) * weight[row];
                    // The bias takes a fixed step of 0.05, without the adaptive scaling that the
                    // weights get.
                    bias[c] -= 0.05 * delta;
                    // Tiny deltas skip the per-feature loop to save work; the bias has already
                    // moved.
                    if (Math.Abs(delta) < 1e-4) continue;
                    for (var t = 0; t < ids.Length; t++)
                    {
                        var id = ids[t];
                        var grad = delta * values[t];
                        gradient[c][id] += grad * grad;
                        // AdaGrad step: a base rate of 0.5 is divided by the root of the
                        // accumulated squares, so often-updated features take ever smaller steps;
                        // the 1e-6 avoids division by zero.
                        weights[c][id] -= 0.5 * grad / Math.Sqrt(gradient[c][id] + 1e-6);
                    }
                }
            }
        }
        return new WordVoice(index, rarity, weights, bias);
    }

    public double[] Predict(List<string> tokens)
    {
        // Tokens outside the training vocabulary are ignored; a document with none of them yields
        // the softmax of the bias alone.
        var (ids, values) = Row(tokens, _index, _rarity);
        // Cloned so the in-place softmax does not overwrite the stored bias.
        var logits = (double[])_bias.Clone();
        for (var c = 0; c < logits.Length; c++)
            for (var t = 0; t < ids.Length; t++)
                logits[c] += _weights[c][ids[t]] * values[t];
        Softmax(logits);
        return logits;
    }

    /// <summary>Words that mark a type by themselves, for the truth pane.</summary>
    public IReadOnlyList<string> Strongest(int type, int count)
        => Enumerable.Range(0, _names.Length)
            .Where(i => !_names[i].Contains('|'))
            .OrderByDescending(i => _weights[type][i])
            .Take(count).Select(i => _names[i]).ToList();

    /// <summary>Why Predict gave this type to these tokens: the resolved features by evidence, leading with what the spotlight already lit. Tooling, not judgment.</summary>
    public IReadOnlyList<string> Why(List<string> tokens, int type, int count, Spotlight spotlight)
    {
        // Evidence is each present feature's weight for the type times its normalised value; only
        // positive evidence is kept, and features in spotlight.Signals sort ahead of the rest,
        // which are then ordered by evidence.
        var (ids, values) = Row(tokens, _index, _rarity);
        var lit = spotlight.Signals.ToHashSet(StringComparer.Ordinal);
        return ids.Select((feature, j) => (name: _names[feature], evidence: _weights[type][feature] * values[j]))
            .Where(item => item.evidence > 0).OrderByDescending(item => lit.Contains(item.name)).ThenByDescending(item => item.evidence)
            .Take(count).Select(item => item.name).ToList();
    }

    private static (int[] ids, double[] values) Row(List<string> tokens, Dictionary<string, int> index, double[] rarity)
    {
        // Term counts per column id; tokens outside the vocabulary fall away here.
        var counts = new Dictionary<int, int>();
        foreach (var token in tokens)
            if (index.TryGetValue(token, out var id)) counts[id] = counts.GetValueOrDefault(id) + 1;
        var ids = counts.Keys.ToArray();
        // Sublinear tf times idf: a token seen 3 times with rarity 2 scores (1+ln 3)·2 ≈ 4.20
        // before normalising.
        var values = ids.Select(id => (1.0 + Math.Log(counts[id])) * rarity[id]).ToArray();
        var norm = Math.Sqrt(values.Sum(value => value * value));
        // L2 normalisation stops document length from scaling the logits; an empty row has norm 0
        // and skips the division.
        if (norm > 0)
            for (var t = 0; t < values.Length; t++) values[t] /= norm;
        return (ids, values);
    }

    internal static void Softmax(double[] scores)
    {
        // Subtracting the maximum keeps Exp from overflowing without changing the result: [1000,
        // 1001] becomes exp(-1) and exp(0), about 0.27 and 0.73. Max throws on an empty array, so
        // at least one score is required.
        var peak = scores.Max();
        double sum = 0;
        for (var c = 0; c < scores.Length; c++)
        {
            scores[c] = Math.Exp(scores[c] - peak);
            sum += scores[c];
        }
        for (var c = 0; c < scores.Length; c++) scores[c] /= sum;
    }
}

/// <summary>
/// Gradient boosting over quantile-binned histograms: a tree grows by
/// summing per-(feature, bin) gradients and hessians over each node's
/// members, then scanning the histogram's bin prefixes for the split that
/// maximises the second-order gain.
/// </summary>
internal sealed class BoostedTrees
{
    private const int Bins = 24;

    /// <summary>
    /// One list of trees per class, one tree per boosting round; each tree is a flat node array
    /// rooted at index 0.
    /// </summary>
    private readonly List<Node[]>[] _trees;
    /// <summary>
    /// Starting score per class; Train leaves it all zero.
    /// </summary>
    private readonly double[] _base;
    private readonly double _rate;

    private BoostedTrees(List<Node[]>[] trees, double[] start, double rate)
    {
        _trees = trees;
        _base = start;
        _rate = rate;
    }

    internal void Save(BinaryWriter writer)
    {
        writer.Write(_rate);
        CaseFile.Doubles(writer, _base);
        writer.Write(_trees.Length);
        foreach (var perType in _trees)
        {
            writer.Write(perType.Count);
            foreach (var tree in perType)
            {
                writer.Write(tree.Length);
                foreach (var node in tree)
                {
                    writer.Write(node.Feature);
                    writer.Write(node.Threshold);
                    writer.Write(node.Left);
                    writer.Write(node.Right);
                    writer.Write(node.Value);
                }
            }
        }
    }

    internal static BoostedTrees Load(BinaryReader reader)
    {
        var rate = reader.ReadDouble();
        var start = CaseFile.Doubles(reader);
        var trees = new List<Node[]>[reader.ReadInt32()];
        for (var t = 0; t < trees.Length; t++)
        {
            trees[t] = new List<Node[]>();
            var rounds = reader.ReadInt32();
            for (var r = 0; r < rounds; r++)
            {
                var nodes = new Node[reader.ReadInt32()];
                for (var n = 0; n < nodes.Length; n++)
                    nodes[n] = new Node(reader.ReadInt32(), reader.ReadDouble(), reader.ReadInt32(),
                        reader.ReadInt32(), reader.ReadDouble());
                trees[t].Add(nodes);
            }
        }
        return new BoostedTrees(trees, start, rate);
    }

    /// <param name="weights">Per-row (already normalised) class weights.</param>
    public static BoostedTrees Train(double[][] rows, int[] labels, int k, double[] weights,
                                     int rounds, int depth = 3, double rate = 0.1, int seed = 0)
    {
        var count = rows.Length;
        // Every row is assumed to have the first row's length.
        var features = count == 0 ? 0 : rows[0].Length;
        // Quantile edges per feature over its distinct values; interior
        // edges only — the top bin holds the field maximum and never splits.
        var cutsMatrix = new double[features][];
        var sample = new double[count];
        for (var f = 0; f < features; f++)
        {
            for (var r = 0; r < count; r++) sample[r] = rows[r][f];
            Array.Sort(sample);
            var distinct = 0;
            for (var r = 0; r < count; r++)
                if (distinct == 0 || !sample[r].Equals(sample[distinct - 1])) sample[distinct++] = sample[r];
            // bin is the number of distinct values per bucket, ceil(distinct/24): with 50 distinct
            // values bin is 3 and the cuts are sample[3], sample[6] … sample[48], giving 16 cuts
            // and 17 bins.
            var bin = Math.Max(1, (distinct + 23) / 24);
            // Every distinct count yields at most 23 cuts, so bin indexes 0..23 fit in a byte and
            // within Stride; a single distinct value gives no cut.
            var cuts = new double[(distinct - 1) / bin];
            for (var i = 0; i < cuts.Length; i++) cuts[i] = sample[(i + 1) * bin];
            cutsMatrix[f] = cuts;
        }
        // Grid drops features without cuts, so those can never be split.
        var grid = new Grid(rows, cutsMatrix, count);
        var start = new double[k];
        var scores = new double[count][];
        for (var r = 0; r < count; r++) scores[r] = new double[k];
        var trees = new List<Node[]>[k];
        for (var c = 0; c < k; c++) trees[c] = new List<Node[]>();
        var gradients = new double[k][];
        var hessians = new double[k][];
        var sums = new double[k][];
        for (var c = 0; c < k; c++)
        {
            gradients[c] = new double[count];
            hessians[c] = new double[count];
            sums[c] = grid.NewSums();
        }
        var score = new double[k];
        var all = Enumerable.Range(0, count).ToArray();
        // Probabilities for all classes are taken before any tree of this round is added, so the k
        // class trees see the same snapshot; row r's class t sits at r*k+t.
        var probabilities = new double[count * k];
        var grown = new Node[k][];
        for (var round = 0; round < rounds; round++)
        {
            for (var r = 0; r < count; r++)
            {
                Array.Copy(scores[r], score, k);
                WordVoice.Softmax(score);
                Array.Copy(score, 0, probabilities, r * k, k);
            }
            // Classes grow in parallel; each class writes only its own gradient, hessian, sums and
            // grown slots and its own column of scores, while rows, grid and probabilities are
            // only read.
            CaseWork.For(k, t =>
            {
                var gradient = gradients[t];
                var hessian = hessians[t];
                for (var r = 0; r < count; r++)
                {
                    var p = probabilities[r * k + t];
                    // This is the negative loss gradient, target minus probability, so the leaf
                    // value g/(h+1) is added to the score rather than subtracted.
                    gradient[r] = weights[r] * ((labels[r] == t ? 1.0 : 0.0) - p);
                    // The 1e-6 floor keeps confident rows from contributing exactly zero
                    // curvature.
                    hessian[r] = Math.Max(1e-6, weights[r] * p * (1.0 - p));
                }
                var nodes = new List<Node>();
                Grow(nodes, all, 0, depth, grid, sums[t], gradient, hessian);
                var tree = nodes.ToArray();
                grown[t] = tree;
                // Training scores advance by the shrunk tree output, matching what Predict adds.
                for (var r = 0; r < count; r++) scores[r][t] += rate * Walk(tree, rows[r]);
            });
            // Trees are appended after the parallel loop, in class order.
            for (var t = 0; t < k; t++) trees[t].Add(grown[t]);
        }
        return new BoostedTrees(trees, start, rate);
    }

    public double[] Predict(double[] row)
    {
        // Starts from the base score and adds rate times each class tree's leaf, then applies
        // softmax to get probabilities.
        var score = (double[])_base.Clone();
        for (var c = 0; c < score.Length; c++)
            foreach (var tree in _trees[c]) score[c] += _rate * Walk(tree, row);
        WordVoice.Softmax(score);
        return score;
    }

    private static double Walk(Node[] tree, double[] row)
    {
        var i = 0;
        // Feature -1 marks a leaf; values at or below the threshold go left.
        while (tree[i].Feature >= 0)
            i = row[tree[i].Feature] <= tree[i].Threshold ? tree[i].Left : tree[i].Right;
        return tree[i].Value;
    }

    private static int Grow(List<Node> nodes, int[] members, int level, int depth, Grid grid,
                            double[] sums, double[] gradient, double[] hessian)
    {
        // Node totals; g/(h+1) is the Newton leaf value with an L2 penalty of 1.
        double g = 0, h = 0;
        foreach (var r in members) { g += gradient[r]; h += hessian[r]; }
        var id = nodes.Count;
        // The node is added as a leaf first to reserve its id in preorder, so children get larger
        // indexes and the root stays at 0.
        nodes.Add(new Node(-1, 0, 0, 0, g / (h + 1.0)));
        // Growth stops at the depth limit or with fewer than 4 members.
        if (level >= depth || members.Length < 4) return id;
        var parent = g * g / (h + 1.0);
        // A single histogram in sums serves the whole recursion: it is filled here and read by
        // Best before the children's calls overwrite it.
        grid.Add(members, gradient, hessian, sums);
        // With g=4 and h=4 the parent scores 16/5=3.2; a split into (3,1) and (1,3) gains
        // 9/2+1/4−3.2=1.55. Lambda and the minimum hessian are both 1.
        var (feature, bin) = grid.Best(sums, g, h, parent, 1.0, 1.0);
        if (feature < 0) return id;
        var (left, right) = grid.Split(members, feature, bin);
        var leftChild = Grow(nodes, left, level + 1, depth, grid, sums, gradient, hessian);
        var rightChild = Grow(nodes, right, level + 1, depth, grid, sums, gradient, hessian);
        // Once both children exist, the placeholder becomes an internal node; its Value of 0 is
        // never read by Walk.
        nodes[id] = new Node(feature, Threshold(grid.Cuts(feature), bin), leftChild, rightChild, 0);
        return id;
    }

    /// <summary>
    /// A value equal to a cut snaps to the next bin, so members in bins up to bin hold values below
    /// cuts[bin], and the threshold sits just under that cut for Walk's &lt;= test.
    /// </summary>
    private static double Threshold(double[] cuts, int bin) => bin >= cuts.Length ? double.MaxValue : cuts[bin] - 1e-12;

    private sealed record Node(int Feature, double Threshold, int Left, int Right, double Value);

    /// <summary>Per-feature bin indexes for every row; each node's per-(feature, bin) gradients and hessians are summed, and the split is then read off the histogram's bin prefixes.</summary>
    private sealed class Grid
    {
        /// <summary>
        /// Leaves room for 26 bins per feature, more than the 24 that Train's binning can produce.
        /// </summary>
        private const int Stride = 26 * 2;                 // 26 bins x (gradient, hessian)
        /// <summary>
        /// When members × features reaches 2^20 = 1,048,576 cells, Add switches to several threads.
        /// </summary>
        private const long SharedFrom = 1L << 20;
        /// <summary>
        /// Column c is the position in _features, not the original feature number.
        /// </summary>
        private readonly byte[] _cells;                    // rows x features, row-major
        private readonly int[] _features;                  // features with at least one cut
        private readonly double[][] _cuts;

        /// <summary>Snaps every row's value of each feature that has cuts to its bin.</summary>
        public Grid(double[][] rows, double[][] cuts, int count)
        {
            _cuts = cuts;
            _features = Enumerable.Range(0, cuts.Length).Where(feature => cuts[feature].Length > 0).ToArray();
            _cells = new byte[count * _features.Length];
            for (var c = 0; c < _features.Length; c++)
            {
                var column = _features[c];
                var edges = cuts[column];
                for (var r = 0; r < count; r++)
                {
                    // An exact match on cut i gives bin i+1; otherwise ~at is the count of cuts
                    // below the value. Either way the bin counts the cuts at or below the value:
                    // with cuts [2,5], the value 5 gives bin 2 and the value 3 gives bin 1.
                    var at = Array.BinarySearch(edges, rows[r][column]);
                    _cells[r * _features.Length + c] = (byte)(at >= 0 ? at + 1 : ~at);
                }
            }
        }

        public double[] NewSums() => new double[_features.Length * Stride];

        public double[] Cuts(int feature) => _cuts[feature];

        /// <summary>Accumulates gradient and hessian per (feature, bin): large nodes spread disjoint feature ranges over threads, small nodes stay on one.</summary>
        public void Add(int[] members, double[] gradient, double[] hessian, double[] sums)
        {
            var width = _features.Length;
            var runs = (long)members.Length * width >= SharedFrom ? Math.Min(CaseWork.Threads, width) : 1;
            CaseWork.For(runs, run =>
            {
                // Each run owns features [from, to); with width 100 and 8 runs, run 0 takes 0–11
                // and run 1 takes 12–24, so no two runs write the same slot and sums needs no
                // locking.
                var from = run * width / runs;
                var to = (run + 1) * width / runs;
                var cells = _cells;
                // Only this run's slice is cleared, which wipes stale sums from the previous node
                // before accumulating.
                Array.Clear(sums, from * Stride, (to - from) * Stride);
                foreach (var r in members)
                {
                    var g = gradient[r];
                    var h = hessian[r];
                    var row = r * width;
                    for (var c = from; c < to; c++)
                    {
                        // Each bin takes two adjacent doubles, gradient then hessian.
                        var slot = c * Stride + cells[row + c] * 2;
                        sums[slot] += g;
                        sums[slot + 1] += h;
                    }
                }
            });
        }

        public (int feature, int bin) Best(double[] sums, double g, double h,
                                           double parent, double lambda, double minimumHessian)
        {
            // A gain must beat 1e-6; otherwise the feature stays -1 and the node remains a leaf.
            double best = 1e-6;
            var bestFeature = -1;
            var bestBin = -1;
            for (var c = 0; c < _features.Length; c++)
            {
                var feature = _features[c];
                var bins = _cuts[feature].Length + 1;
                double leftG = 0, leftH = 0;
                // The last bin is never part of a left prefix, so each side always has at least
                // one bin; the right side's totals come from subtracting from the node's g and h.
                for (var b = 0; b < bins - 1; b++)
                {
                    leftG += sums[c * Stride + b * 2];
                    leftH += sums[c * Stride + b * 2 + 1];
                    var rightH = h - leftH;
                    // minimumHessian sets the curvature mass each side needs.
                    if (leftH < minimumHessian || rightH < minimumHessian) continue;
                    var rightG = g - leftG;
                    var gain = leftG * leftG / (leftH + lambda) + rightG * rightG / (rightH + lambda) - parent;
                    if (gain > best) { best = gain; bestFeature = feature; bestBin = b; }
                }
            }
            return (bestFeature, bestBin);
        }

        public (int[] left, int[] right) Split(int[] members, int feature, int bin)
        {
            // Maps the original feature number back to its byte column.
            var column = Array.IndexOf(_features, feature);
            var stride = _features.Length;
            var left = new List<int>(members.Length);
            var right = new List<int>(members.Length);
            // Rows whose bin is at most the chosen one go left, matching Best's prefix and
            // Threshold.
            foreach (var r in members) (_cells[r * stride + column] <= bin ? left : right).Add(r);
            return (left.ToArray(), right.ToArray());
        }
    }
}

/// <summary>
/// Reads the parties of a bill off its first page: who sent it and how our
/// own side is labelled. No document type is consulted.
/// </summary>
public static class CaseParties
{
    /// <summary>
    /// The bill's sender: among the lines in the top of the first page that
    /// consist mostly of words and are not ours, the tallest one, topmost first.
    /// </summary>
    public static string? Sender(CaseDocument document, JobPicture picture)
    {
        if (document.Pages.Count == 0) return null;
        // A Y below 0.35 counts as the top of the page.
        return document.Pages[0].Lines
            .Where(line => line.Y < 0.35)
            .Select(line => (line, words: CaseSignals.Words(line.Text)))
            .Where(item => item.words.Count > 0 && !picture.IsOurs(item.words)
                           && item.words.Sum(word => word.Length) >= 0.6 * item.line.Text.Length)
            .OrderByDescending(item => Math.Round(item.line.Height, 3)).ThenBy(item => item.line.Y)
            .Select(item => item.line.Text).FirstOrDefault();
    }

    /// <summary>
    /// The label printed on the line directly before the first line of ours on
    /// the first page, when that line holds one to three words.
    /// </summary>
    public static string OurSide(CaseDocument document, JobPicture picture)
    {
        // Placeholder strings rather than null mark each reason no label was found.
        if (document.Pages.Count == 0) return "(no page)";
        var lines = document.Pages[0].Lines;
        for (var i = 0; i < lines.Count; i++)
        {
            // The loop returns at the first line of ours, so later ones are never considered.
            if (!picture.IsOurs(CaseSignals.Words(lines[i].Text))) continue;
            // When our line is the page's first, there is no line before it, and the result is
            // "(no label)".
            var before = i > 0 ? CaseSignals.Words(lines[i - 1].Text) : new List<string>();
            var label = before.Count is > 0 and <= 3 ? string.Join(' ', before) : "(no label)";
            return label;
        }
        return "(not on the page)";
    }

    public static bool IsUs(string? value, JobPicture picture)
        => picture.IsOurs(CaseSignals.Words(value));

    /// <summary>
    /// Whether the value's words name us, as judged by the picture with the
    /// optional kept words.
    /// </summary>
    public static bool IsOurName(string? value, JobPicture picture, IReadOnlySet<string>? kept = null)
        => picture.IsOurName(CaseSignals.Words(value), kept);
}
