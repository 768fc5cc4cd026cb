/*
 * Learns to pick one identifier-like value out of a document, and later decides whether to replace
 * an earlier reading of that value. Train gathers candidate values from the first two pages
 * through Candidates. It also records per-sender memories of where answers sat and which values
 * each sender prints. Each candidate becomes a numeric row through Facts and a Spotlight word
 * choice, and BoostedTrees are fitted on those rows, while held-out confidences grouped by sender
 * set one CaseBars threshold set for known senders and one for strangers. Decide rebuilds the same
 * candidates and facts for a new document and weighs the best other value against the earlier
 * reading. Save and Load handle every part in one fixed order, and the Facts row layout must match
 * between training and prediction.
 */
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

public sealed partial class CaseFieldJudge
{
    /// <summary>
    /// LabelWords sizes the Spotlight choice and is passed to the final BoostedTrees.Train.
    /// WrongPerDocument caps the wrong on-page candidates kept per document and is passed to each
    /// held-out model's Train. DocumentsMost bounds training to the latest documents, and
    /// FormsTried caps how many answer shapes Fitted searches for.
    /// </summary>
    const int LabelWords = 60, WrongPerDocument = 40, DocumentsMost = 3000, FormsTried = 6;

    /// <summary>
    /// Leads the names that tell of layout and form rather than of
    /// words, so the spotlight leaves them out when it chooses.
    /// </summary>
    internal const char Wide = '~';

    /// <summary>
    /// Used when mending a token to a form: a digit standing where the form wants a letter becomes
    /// the letter it resembles, e.g. '0' becomes 'O'.
    /// </summary>
    static readonly Dictionary<char, char> LooksLikeLetter = new() { ['0'] = 'O', ['1'] = 'I', ['5'] = 'S', ['8'] = 'B', ['2'] = 'Z' };
    /// <summary>
    /// The reverse table, looked up with the character upper-cased, so a lower-case 'o' or 'l' also
    /// mends to a digit where the form wants one.
    /// </summary>
    static readonly Dictionary<char, char> LooksLikeDigit = new() { ['O'] = '0', ['I'] = '1', ['L'] = '1', ['S'] = '5', ['B'] = '8', ['Z'] = '2' };

    /// <summary>
    /// Final model fitted on every training row; index 1 of Predict is read as the confidence that
    /// a candidate is the answer.
    /// </summary>
    readonly BoostedTrees _trees;
    readonly Spotlight _spotlight;
    /// <summary>
    /// Side knowledge read by Facts and Candidates, built once in Train or Load and then only read.
    /// </summary>
    readonly Memory _memory;
    /// <summary>
    /// Decide uses _known when the sender has remembered answer positions and _stranger otherwise.
    /// </summary>
    readonly CaseBars _known, _stranger;

    /// <summary>
    /// Private; instances come only from Train or Load.
    /// </summary>
    CaseFieldJudge(BoostedTrees trees, Spotlight spotlight, Memory memory, CaseBars known, CaseBars stranger)
    {
        _trees = trees;
        _spotlight = spotlight;
        _memory = memory;
        _known = known;
        _stranger = stranger;
    }

    // ------------------------------------------------------------------
    //  Saving
    // ------------------------------------------------------------------

    internal void Save(BinaryWriter writer)
    {
        // Every write here is mirrored by a read in Load in the same order, so moving or adding
        // one part without the other misreads everything after it.
        _trees.Save(writer);
        _spotlight.Save(writer);
        _memory.Picture.Save(writer);
        CaseFile.Map(writer, _memory.Shapes);
        CaseFile.Strings(writer, _memory.Forms);
        CaseFile.Map(writer, _memory.Avoided);

        // Senders are written as a count, then each sender name with its entries' positions and
        // forms; the document index is dropped because it only matters while training.
        writer.Write(_memory.Senders.Count);
        foreach (var (sender, entries) in _memory.Senders)
        {
            writer.Write(sender);
            writer.Write(entries.Count);
            foreach (var (_, x, y, form) in entries)
            {
                writer.Write(x);
                writer.Write(y);
                writer.Write(form);
            }
        }

        // Printed is written as value, number of senders, then each sender with its document
        // count.
        writer.Write(_memory.Printed.Count);
        foreach (var (value, parties) in _memory.Printed)
        {
            writer.Write(value);
            writer.Write(parties.Count);
            foreach (var (party, count) in parties)
            {
                writer.Write(party);
                writer.Write(count);
            }
        }

        _known.Save(writer);
        _stranger.Save(writer);
        writer.Write(MayBlank);
    }

    internal static CaseFieldJudge Load(BinaryReader reader)
    {
        var trees = BoostedTrees.Load(reader);
        var spotlight = Spotlight.Load(reader);
        var picture = JobPicture.Load(reader);
        var shapes = CaseFile.Map(reader, StringComparer.Ordinal);
        var forms = CaseFile.Strings(reader).ToList();
        var avoided = CaseFile.Map(reader, StringComparer.Ordinal);

        var senders = new Dictionary<string, List<(int Document, double X, double Y, string Form)>>(StringComparer.Ordinal);
        for (var count = reader.ReadInt32(); count > 0; count--)
        {
            var sender = reader.ReadString();
            var entries = new List<(int, double, double, string)>();
            for (var left = reader.ReadInt32(); left > 0; left--)
                entries.Add((-1, reader.ReadDouble(), reader.ReadDouble(), reader.ReadString()));
            senders[sender] = entries;
        }

        var printed = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        for (var count = reader.ReadInt32(); count > 0; count--)
        {
            var value = reader.ReadString();
            var parties = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var left = reader.ReadInt32(); left > 0; left--)
                parties[reader.ReadString()] = reader.ReadInt32();
            printed[value] = parties;
        }

        var memory = new Memory
        {
            Picture = picture,
            Shapes = shapes,
            Forms = forms,
            Avoided = avoided,
            Senders = senders,
            Printed = printed
        };
        var known = CaseBars.Load(reader);
        var stranger = CaseBars.Load(reader);

        // MayBlank is the last field, matching the end of Save.
        return new CaseFieldJudge(trees, spotlight, memory, known, stranger)
        {
            MayBlank = reader.ReadBoolean()
        };
    }

    // ------------------------------------------------------------------
    //  Learning
    // ------------------------------------------------------------------

    public static CaseFieldJudge Train(
        IReadOnlyList<CaseDocument> documents,
        IReadOnlyList<string> answers,
        int seed = 7,
        IReadOnlyList<string>? reads = null,
        Func<string, string, bool>? same = null,
        IReadOnlySet<string>? discovered = null,
        JobPicture? picture = null,
        Func<CaseDocument, string>? senderOf = null)
    {
        // Unless supplied, the job picture is learned from all documents passed in, not only the
        // recent window.
        var job = picture ?? JobPicture.Learn(documents);
        // The default sender key is the first three words of the detected sender, or empty when
        // none is found, so all such documents share one key.
        senderOf ??= d => Sender(d, job);
        // The default match ignores case and everything but letters and digits, so "ab-123" equals
        // "AB 123".
        same ??= (value, truth) => Squeeze(value ?? "") == Squeeze(truth);

        // Memory of earlier work takes only recent puzzles, so it reads
        // the documents a person would meet rather than everything known.
        var memoryStart = Math.Max(0, documents.Count - DocumentsMost);

        var shapes = new Dictionary<string, double>(StringComparer.Ordinal);
        // Counts each answer shape among the recent answers; blank answers are left out.
        for (var i = memoryStart; i < documents.Count; i++)
            if (answers[i].Length > 0)
            {
                var shape = Form(answers[i]);
                shapes[shape] = shapes.GetValueOrDefault(shape) + 1;
            }
        // Max(1) keeps the division defined when every answer is blank; e.g. 40 of 80 answers
        // sharing one shape gives it 0.5.
        var total = Math.Max(1, shapes.Values.Sum());
        foreach (var key in shapes.Keys.ToList()) shapes[key] /= total;
        // Keeps at most six shapes of length five or more that cover at least 2% of answers. They
        // are ordered most frequent first, with ties broken by ordinal key so the order repeats.
        var forms = shapes.Where(item => item.Value >= 0.02 && item.Key.Length >= 5)
            .OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal)
            .Take(FormsTried).Select(item => item.Key).ToList();

        // Seeded, so the same seed samples the same wrong candidates and yields the same model.
        var thin = new Random(seed);
        var senders = new string[documents.Count];
        // Avoided, Senders and Printed start empty and fill below, while Candidates already reads
        // Shapes and Forms from this memory.
        var memory = new Memory { Picture = job, Shapes = shapes, Forms = forms, Avoided = new Dictionary<string, double>(StringComparer.Ordinal), Senders = new Dictionary<string, List<(int, double, double, string)>>(StringComparer.Ordinal), Printed = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal) };
        // The order of this list is the row order shared by labels, rows, weights, unseen and
        // scored.
        var found = new List<(int Document, Candidate Candidate, bool Wanted)>();
        var pages = new Dictionary<int, List<Candidate>>();

        // Documents before memoryStart give no rows; answers, reads and senderOf results are
        // indexed by the same position.
        for (var n = memoryStart; n < documents.Count; n++)
        {
            senders[n] = senderOf(documents[n]);
            var candidates = Candidates(documents[n], memory, reads?[n]);
            pages[n] = candidates;

            // Distinct per document, so Printed counts documents rather than occurrences;
            // earlier-reading candidates (Page -1) are left out since they were never printed.
            foreach (var value in candidates.Where(item => item.Page >= 0).Select(item => Squeeze(item.Value)).Distinct(StringComparer.Ordinal))
            {
                if (!memory.Printed.TryGetValue(value, out var parties))
                    memory.Printed[value] = parties = new Dictionary<string, int>(StringComparer.Ordinal);
                parties[senders[n]] = parties.GetValueOrDefault(senders[n]) + 1;
            }

            var wrong = 0;
            // Shuffling before the cap keeps a random sample of wrong candidates rather than the
            // first in reading order.
            foreach (var candidate in candidates.OrderBy(_ => thin.Next()))
            {
                var wanted = answers[n].Length > 0 && same(candidate.Value, answers[n]);
                // Only wrong on-page candidates count toward the cap; right ones and off-page ones
                // are always kept.
                if (!wanted && candidate.Page >= 0 && ++wrong > WrongPerDocument) continue;

                found.Add((n, candidate, wanted));
                // Only printed answers teach sender positions, since off-page candidates have no
                // real place.
                if (wanted && candidate.Page >= 0)
                {
                    if (!memory.Senders.TryGetValue(senders[n], out var entries))
                        memory.Senders[senders[n]] = entries = new List<(int, double, double, string)>();
                    entries.Add((n, candidate.X, candidate.Y, Form(candidate.Value)));
                }
            }
        }

        // Values printed in only one document in all are dropped.
        foreach (var name in memory.Printed.Where(item => item.Value.Values.Sum() < 2).Select(item => item.Key).ToList())
            memory.Printed.Remove(name);

        // How often each shape turns up on a page without being the answer.
        var slips = Math.Max(1, documents.Count - memoryStart);
        // Counted after the cap, so this is sampled wrong appearances per document; e.g. 50 over
        // 200 documents gives 0.25, and values above 1 can occur.
        foreach (var byShape in found.Where(item => !item.Wanted && item.Candidate.Page >= 0).GroupBy(item => Form(item.Candidate.Value), StringComparer.Ordinal))
            memory.Avoided[byShape.Key] = byShape.Count() / (double)slips;

        // Label 1 marks a candidate matching the answer.
        var labels = found.Select(item => item.Wanted ? 1 : 0).ToArray();
        // Names starting with '~' are withheld from Spotlight.Choose, though the full Near list is
        // still handed to With below.
        var spotlight = Spotlight.Choose([.. found.Select(item => item.Candidate.Near.Where(token => token[0] != Wide).ToList())], labels, 2, LabelWords, discovered);
        // Keyed by document index; each Page gathers repeats, same-shape kin and own-number lines
        // once for that document.
        var pageBySender = pages.ToDictionary(item => item.Key, item => new Page(item.Value, documents[item.Key], job));

        // For senders with Hash % 3 == 0, known is null, so their rows lack sender memory as a new
        // sender's would. own is the document index, so Facts can remove the document's own
        // contribution.
        var rows = found.Select(item => spotlight.With(Facts(item.Candidate, pageBySender[item.Document], memory, Hash(senders[item.Document]) % 3 == 0 ? null : senders[item.Document], senders[item.Document], item.Document, reads?[item.Document]), item.Candidate.Near)).ToArray();
        // The same weights from CaseLearner.Balanced go to every Train call below.
        var weights = CaseLearner.Balanced(labels, 2);

        // A document's own value is judged by a model that has never
        // seen that document, so the confidence it sends to the guard is
        // the honest one and not the memorised one.
        BoostedTrees? trees = null;
        // Filled by the three held-out folds; each row's sender hash puts it in exactly one, so
        // every entry is written once.
        var unseen = new double[rows.Length];
        // Fold 3 fits the final model on all rows. Folds 0 to 2 each fit a model without one third
        // of the senders and score only the rows it left out. Hashing "fold"+sender keeps these
        // thirds independent of the known/stranger split.
        CaseWork.For(4, fold =>
        {
            if (fold == 3) { trees = BoostedTrees.Train(rows, labels, 2, weights, LabelWords, seed: seed); return; }
            var keep = Enumerable.Range(0, rows.Length).Where(n => Hash("fold" + senders[found[n].Document]) % 3 != (uint)fold).ToArray();
            var cousin = BoostedTrees.Train(keep.Select(n => rows[n]).ToArray(), keep.Select(n => labels[n]).ToArray(), 2, keep.Select(n => weights[n]).ToArray(), WrongPerDocument, seed: seed);
            for (var n = 0; n < rows.Length; n++)
                if (Hash("fold" + senders[found[n].Document]) % 3 == (uint)fold) unseen[n] = cousin.Predict(rows[n])[1];
        });

        // Senders the model was shown and senders it never met each get
        // their own bars, set from the honest confidences.
        var scored = found.Select((item, n) => (item.Document, item.Candidate.Value, item.Wanted, Confidence: unseen[n])).ToList();
        // Each bar set is calibrated on the rows that were treated as known or as hidden when
        // built, so the thresholds match how Decide sees each kind of sender; trees was set by
        // fold 3.
        return new CaseFieldJudge(trees!, spotlight, memory,
            CaseBars.Set(scored.Where(item => Hash(senders[item.Document]) % 3 != 0).ToList(), answers, reads, same),
            CaseBars.Set(scored.Where(item => Hash(senders[item.Document]) % 3 == 0).ToList(), answers, reads, same));
    }

    /// <summary>
    /// When false, Decide never reports Blank; it is saved and loaded with the model.
    /// </summary>
    public bool MayBlank { get; set; }

    /// <summary>Decide one value by itself, for callers holding no form.</summary>
    /// <param name="read">What an earlier reading gave, where anything was read.</param>
    public (string? Answer, bool Blank) Decide(CaseDocument document, string? read)
    {
        // The list can be empty only when nothing was read and no token on the first two pages
        // holds a digit; then nothing is decided.
        var candidates = Candidates(document, _memory, read);
        if (candidates.Count == 0) return (null, false);

        var sender = Sender(document, _memory.Picture);
        var page = new Page(candidates, document, _memory.Picture);
        // Prediction passes the sender as known and own as -1, so every remembered entry counts
        // and printedHere is not reduced.
        var scored = candidates.Select(item => (item.Value, Confidence: _trees.Predict(_spotlight.With(Facts(item, page, _memory, sender, sender, -1, read), item.Near))[1])).ToList();

        // The earlier reading is weighed beside anything else printed,
        // and is overruled only where another value leads it clearly.
        var said = (read ?? "").Trim();
        // Confidence of the earlier reading itself; 0 when nothing was read.
        var sensing = scored.Where(item => item.Value == said).Select(item => item.Confidence).DefaultIfEmpty(0).Max();
        // When every candidate equals the reading, the default tuple has a null Value, which the
        // check below catches.
        var pair = scored.Where(item => item.Value != said).OrderByDescending(item => item.Confidence).FirstOrDefault();
        // A sender counts as known only with remembered answer positions; appearing in Printed
        // alone still gives _stranger.
        var bars = _memory.Senders.ContainsKey(sender) ? _known : _stranger;

        // With, say, Speak 0.6 and Lead 0.2 and the reading at 0.5, a rival at 0.75 passes both
        // 0.6 and 0.7 and is returned, while a rival at 0.65 fails the lead.
        if (pair.Value is not null && pair.Confidence >= bars.Speak && pair.Confidence >= sensing + bars.Lead)
            return (pair.Value, false);

        // Blank is suggested only when MayBlank is on, something was read, and its confidence is
        // under DropBelow.
        return (null, MayBlank && said.Length > 0 && sensing < bars.DropBelow);
    }

    /// <summary>
    /// With no reading, sensing is 0, so the best value wins once it reaches Speak and Lead, and
    /// Blank is never set.
    /// </summary>
    public string? Answer(CaseDocument document) => Decide(document, null).Answer;

    // ------------------------------------------------------------------
    //  Candidates and their faces
    // ------------------------------------------------------------------

    static double[] Facts(Candidate candidate, Page page, Memory memory, string? known, string sender, int own, string? read)
    {
        var value = candidate.Value;
        var squeezed = Squeeze(value);
        var shape = Form(value);

        // Starting value for the least Manhattan distance to a remembered answer position, kept
        // when the sender has no entries.
        var minimum = 2.0;
        var same = 0.0;
        var sending = 0.0;
        // While training (own >= 0), entries from the scored document are skipped so a row never
        // measures its distance to its own answer. At Decide, or for loaded entries, all count.
        if (known is not null && memory.Senders.TryGetValue(known, out var entries))
            foreach (var (document, x, y, form) in entries)
                if (document != own || own < 0)
                {
                    sending++;
                    minimum = Math.Min(minimum, Math.Abs(x - candidate.X) + Math.Abs(y - candidate.Y));
                    if (form == shape) same++;
                }

        // printedHere sums this sender's document counts for the squeezed value; printedElsewhere
        // adds one per other sender, whatever its count.
        var printedHere = 0.0;
        var printedElsewhere = 0.0;
        if (memory.Printed.TryGetValue(squeezed, out var parties))
            foreach (var (party, count) in parties)
                if (party == sender) printedHere += count;
                else printedElsewhere++;
        // In training the document itself added one to its sender's count, so that one is removed;
        // Max keeps the result from going below zero.
        if (own >= 0) printedHere = Math.Max(0, printedHere - 1);
        // Rows for hidden senders get no same-sender print count either.
        if (known is null) printedHere = 0;

        // Values of the same shape on this page in reading order; a value not among them gets
        // index -1 for feature 22.
        var twin = page.Kin.TryGetValue(shape, out var alike) ? alike : [];
        // Least distance to a same-page line that picture.IsOurs matched. It stays 2.0 when there
        // is none, and for off-page candidates, since their Page is -1.
        var collecting = 2.0;
        foreach (var (document, x, y) in page.Ours)
            if (document == candidate.Page) collecting = Math.Min(collecting, Math.Abs(x - candidate.X) + Math.Abs(y - candidate.Y));

        // The trees read features by position, so reordering or inserting changes what a saved
        // model sees; the numbered comments mark positions 15 to 26.
        return
        [
            candidate.Page, candidate.Line, candidate.X, candidate.Y, candidate.Height,
            value.Length,
            value.Count(char.IsDigit), value.Count(char.IsLetter),
            value.Contains('-') ? 1 : 0, value.Contains('/') ? 1 : 0,
            memory.Shapes.GetValueOrDefault(shape), page.Repeats.GetValueOrDefault(squeezed),
            minimum, Math.Min(sending, 20), memory.Picture.UsualNumberShapes.Contains(shape) ? 1 : 0,
            memory.Avoided.GetValueOrDefault(shape),                  // 15 how often the shape was not the answer
            value.Length > 0 && !char.IsDigit(value[0]) ? 1 : 0,      // 16 does not start with a digit
            value.StartsWith('0') ? 1 : 0,                            // 17 fixed width, written that way
            value == (read ?? "").Trim() ? 1 : 0,                     // 18 it is the earlier reading
            (read ?? "").Trim().Length == 0 ? 1 : 0,                  // 19 nothing was read at all
            candidate.How,                                            // 20 0 as printed, 1 plainer, 2 cut out, 3 mended, 4 joined
            twin.Count,                                               // 21 how many twins it sits among
            twin.IndexOf(squeezed),                                   // 22 its place among them, reading order
            sending == 0 ? 0 : same / sending,                        // 23 agreement in hand
            Math.Min(printedHere, 30), Math.Min(printedElsewhere, 30),
            collecting,                                               // 26 nearness to our own number here
            candidate.Position,
            candidate.OnLine,
            candidate.AfterMark ? 1 : 0,
            Phone().IsMatch(value) ? 1 : 0,
            CaseSignals.AmountShape(value) is null ? 0 : 1,
            DateLike().IsMatch(value) ? 1 : 0
        ];
    }

    /// <summary>
    /// Without memory or a reading there are no joined pairs, no fitted windows and no reading
    /// candidate, only printed tokens and their Plainer forms.
    /// </summary>
    internal static List<Candidate> Candidates(CaseDocument document) => Candidates(document, null, null);

    static List<Candidate> Candidates(CaseDocument document, Memory? memory, string? read)
    {
        var forms = memory?.Forms ?? [];
        var opening = Opening(document);
        var found = new List<Candidate>();

        // Only the first two pages are searched.
        for (var pageIndex = 0; pageIndex < Math.Min(2, document.Pages.Count); pageIndex++)
        {
            var lines = document.Pages[pageIndex].Lines;
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                var near = new List<string>();
                // near holds context names shared by every candidate on this line; each candidate
                // adds its own Beside names.
                foreach (var word in CaseSignals.Words(line.Text)) near.Add("same|" + word);
                if (i > 0) foreach (var word in CaseSignals.Words(lines[i - 1].Text).TakeLast(3)) near.Add("before|" + word);
                // "above" takes lines less than 0.04 higher and starting within 0.06 horizontally.
                foreach (var other in lines.Where(other => other.Y < line.Y && line.Y - other.Y < 0.04 && Math.Abs(other.X - line.X) < 0.06))
                    foreach (var word in CaseSignals.Words(other.Text)) near.Add("above|" + word);
                // Column headers are up to two lines within 0.12 above whose horizontal span
                // overlaps this line, taken nearest first by descending Y.
                var columns = lines.Where(other => other.Y < line.Y && line.Y - other.Y < 0.12 && other.X < line.X + line.Width && line.X < other.X + other.Width).OrderByDescending(other => other.Y).Take(2).ToList();
                foreach (var header in columns)
                {
                    var words = CaseSignals.Words(header.Text);
                    foreach (var word in words) near.Add("column|" + word);
                    for (var w = 0; w + 1 < words.Count; w++) near.Add("column|" + words[w] + "_" + words[w + 1]);
                }
                // With two headers, the last two words of the farther one are paired with the
                // first two of the nearer one.
                if (columns.Count == 2)
                    foreach (var top in CaseSignals.Words(columns[1].Text).TakeLast(2))
                        foreach (var left in CaseSignals.Words(columns[0].Text).Take(2))
                            near.Add("column|" + top + "_" + left);
                // "left" takes the last three words of lines on nearly the same row (within 0.01)
                // that start further left.
                foreach (var other in lines.Where(other => Math.Abs(other.Y - line.Y) < 0.01 && other.X < line.X))
                    foreach (var word in CaseSignals.Words(other.Text).TakeLast(3)) near.Add("left|" + word);
                if (i + 1 < lines.Count)
                    foreach (var word in CaseSignals.Words(lines[i + 1].Text).Take(3)) near.Add("~next|" + word);
                near.AddRange(opening);

                // Deduplicates values per line only; the same value on another line is a separate
                // candidate.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var tokens = Token().Matches(line.Text);
                for (var index = 0; index < tokens.Count; index++)
                {
                    var value = tokens[index].Value;
                    // Tokens shorter than three characters, or holding no digit, are not
                    // candidates.
                    if (!value.Any(char.IsDigit) || value.Length < 3) continue;
                    var plain = value.Trim('.', ',', ':', ';', '#');
                    var before = line.Text[..tokens[index].Index].TrimEnd();
                    // Flags a token that follows a '#' or ':' with only spaces between.
                    var afterMark = before.Length > 0 && before[^1] is '#' or ':';

                    // How 0 is the token as printed; Position and OnLine record its index and the
                    // number of tokens on the line.
                    if (seen.Add(plain)) found.Add(new Candidate(plain, pageIndex, i, line.X, line.Y, line.Height, near.Concat(Beside(line, plain, tokens[index].Index, tokens.Count)).ToList(), 0, index, tokens.Count, afterMark));

                    // Plainer variants, as How 1.
                    foreach (var bare in Plainer(plain))
                        if (seen.Add(bare)) found.Add(new Candidate(bare, pageIndex, i, line.X, line.Y, line.Height, near.Concat(Beside(line, bare, tokens[index].Index, tokens.Count)).ToList(), 1, index, tokens.Count, afterMark));

                    // Fitted windows (How 2) and mended letters (How 3) for each remembered form.
                    foreach (var (fitted, how) in Fitted(plain, forms))
                        if (seen.Add(fitted)) found.Add(new Candidate(fitted, pageIndex, i, line.X, line.Y, line.Height, near.Concat(Beside(line, fitted, tokens[index].Index, tokens.Count)).ToList(), how, index, tokens.Count, afterMark));
                }

                // Some values are printed with a space inside, so pairs
                // of words are tried where their shape was met before.
                if (memory is not null)
                {
                    // Adjacent space-separated words are joined only where the pair's shape
                    // appeared among past answers. Position is the word index, and -1 keeps Beside
                    // from reading neighbouring words.
                    var halves = line.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    for (var k = 0; k + 1 < halves.Length; k++)
                    {
                        var joined = halves[k] + " " + halves[k + 1];
                        if (!joined.Any(char.IsDigit) || !memory.Shapes.ContainsKey(Form(joined))) continue;
                        if (seen.Add(joined)) found.Add(new Candidate(joined, pageIndex, i, line.X, line.Y, line.Height, near.Concat(Beside(line, joined, -1, tokens.Count)).ToList(), 4, k, tokens.Count));
                    }
                }
            }
        }

        // What was read earlier can be the answer even when it is not on the page.
        var said = (read ?? "").Trim();
        // The reading becomes an off-page candidate at Page -1 with zero position, and its Near
        // holds only the opening and form names.
        if (said.Length > 0)
        {
            if (found.All(item => item.Value != said))
                found.Add(new Candidate(said, -1, 0, 0, 0, 0, [.. opening, .. OwnForm(said)]));
            // Fitted variants of the reading are added too, skipping values already present.
            foreach (var (fitted, how) in Fitted(said, forms).Where(item => found.All(other => other.Value != item.Value)))
                found.Add(new Candidate(fitted, -1, 0, 0, 0, 0, [.. opening, .. OwnForm(fitted)], how));
        }
        return found;
    }

    static List<string> Opening(CaseDocument document)
    {
        var names = new List<string>();
        if (document.Pages.Count == 0) return names;
        // The first short lines of a document often name who sent it.
        foreach (var line in document.Pages[0].Lines.Take(4))
        {
            var words = CaseSignals.Words(line.Text);
            // Lines with no words or more than four words are skipped; a kept line gives its words
            // joined by '_' plus each word alone.
            if (words.Count is > 4 or 0) continue;
            names.Add("~doc|" + string.Join('_', words));
            foreach (var word in words) names.Add("~doc|" + word);
        }
        return names;
    }

    static List<string> Beside(CaseLine line, string value, int at, int tokensOnLine)
    {
        var names = OwnForm(value);
        // A coarse place on the page, for layouts that repeat.
        names.Add("~x|" + ((int)(line.X * 5)).ToString());
        names.Add("~y|" + ((int)(line.Y * 6)).ToString());
        if (tokensOnLine == 1) names.Add("~alone");
        // Joined candidates pass -1 and get no neighbouring-word names.
        if (at < 0) return names;

        var before = CaseSignals.Words(line.Text[..at]);
        if (before.Count > 0) names.Add("~l1|" + before[^1]);
        if (before.Count > 1) names.Add("~l2|" + before[^2] + "_" + before[^1]);
        // Math.Min keeps the slice start within the text.
        var after = CaseSignals.Words(line.Text[Math.Min(line.Text.Length, at + value.Length)..]);
        if (after.Count > 0) names.Add("~r1|" + after[0]);
        return names;
    }

    /// <summary>
    /// E.g. "AB1234X" gives ~digits|4, ~starts|AB and ~ends|X; a letter run longer than four adds
    /// no name.
    /// </summary>
    static List<string> OwnForm(string value)
    {
        var names = new List<string>();
        names.Add("~digits|" + value.Count(char.IsDigit));
        var lead = new string(value.TakeWhile(char.IsLetter).Select(char.ToUpperInvariant).ToArray());
        if (lead.Length is > 0 and <= 4) names.Add("~starts|" + lead);
        var tail = new string(value.Reverse().TakeWhile(char.IsLetter).Select(char.ToUpperInvariant).Reverse().ToArray());
        if (tail.Length is > 0 and <= 4) names.Add("~ends|" + tail);
        return names;
    }

    /// <summary>
    /// The names seen around a value wherever it appears on the
    /// document.
    /// </summary>
    internal static IEnumerable<string> SignalsOf(CaseDocument document, string value)
    {
        // A null value counts as empty, and empty yields no names.
        var squeezed = Squeeze(value ?? "");
        // Passing the value as the reading adds a candidate for it even when it isn't printed, so
        // an unprinted value still yields its opening and form names.
        return squeezed.Length == 0
            ? Array.Empty<string>()
            : Candidates(document, null, value).Where(item => Squeeze(item.Value) == squeezed).SelectMany(item => item.Near).Distinct(StringComparer.Ordinal);
    }

    /// <summary>
    /// Windows of a certain shape inside a token. Where the printer
    /// draws a very long number, the true one is set off from the rest.
    /// </summary>
    static IEnumerable<(string Value, int How)> Fitted(string token, List<string> forms)
    {
        foreach (var form in forms)
        {
            // For a token longer than the form, every window of the form's length with that shape
            // is tried. If "AB3456" had the form's shape, in "12AB3456" it is kept because '2' and
            // 'A' differ in kind; in "XAB3456" it is rejected.
            if (token.Length > form.Length)
                for (var start = 0; start + form.Length <= token.Length; start++)
                {
                    var window = token.Substring(start, form.Length);
                    if (Form(window) != form) continue;
                    var end = start + form.Length;
                    // Framed on both sides by something it is not part of.
                    if (start != 0 && Kind(token[start - 1]) == Kind(window[0])) continue;
                    if (end != token.Length && Kind(token[end]) == Kind(window[^1])) continue;
                    yield return (window, 2);
                }

            // The same number, but with letters where the printer has
            // misread digits. The shapes then agree and it can be told.
            if (token.Length == form.Length && Form(token) != form)
            {
                // Mending compares each position, with a digit counting as '9' and a letter as
                // 'A'. Every mismatch must be bridged by a lookalike table, e.g. "AB12O4" against
                // a form written AA9999 mends to "AB1204".
                var letters = token.ToCharArray();
                var fits = true;
                for (var index = 0; index < form.Length && fits; index++)
                {
                    var want = form[index];
                    var have = char.IsDigit(token[index]) ? '9' : char.IsLetter(token[index]) ? 'A' : token[index];
                    if (have == want) continue;
                    if (want == 'A' && LooksLikeLetter.TryGetValue(token[index], out var asLetter)) { letters[index] = asLetter; continue; }
                    // Upper-casing first lets lower-case lookalikes mend too.
                    if (want == '9' && LooksLikeDigit.TryGetValue(char.ToUpperInvariant(token[index]), out var asDigit)) { letters[index] = asDigit; continue; }
                    fits = false;
                }
                if (fits) yield return (new string(letters), 3);
            }
        }
    }

    /// <summary>
    /// Fitted compares these kinds across a window's edges.
    /// </summary>
    static int Kind(char c) => char.IsDigit(c) ? 1 : char.IsLetter(c) ? 2 : 3;

    // ------------------------------------------------------------------
    //  Small helpers
    // ------------------------------------------------------------------

    static string Form(string value) => CaseSignals.IdentifierShape(value.Trim().ToUpperInvariant());

    /// <summary>
    /// E.g. "12345-AB" yields "12345", and "000123" yields "123"; "0012" yields nothing because
    /// "12" is under three characters.
    /// </summary>
    static IEnumerable<string> Plainer(string value)
    {
        var mark = MarkOnNumber().Match(value);
        if (mark.Success) yield return mark.Groups[1].Value;
        var bare = value.TrimStart('0');
        if (bare.Length >= 3 && bare.Length < value.Length && bare.All(char.IsDigit)) yield return bare;
    }

    /// <summary>
    /// 32-bit FNV-1a, which is stable across runs, unlike string.GetHashCode, so sender splits
    /// repeat between trainings.
    /// </summary>
    static uint Hash(string text) { uint h = 2166136261u; foreach (var c in text) h = (h ^ c) * 16777619u; return h; }

    /// <summary>
    /// The first three words of the detected sender, or empty when none is found.
    /// </summary>
    static string Sender(CaseDocument document, JobPicture picture) => string.Join(' ', CaseSignals.Words(CaseParties.Sender(document, picture) ?? "").Take(3));

    /// <summary>
    /// E.g. "ab-12/3" becomes "AB123".
    /// </summary>
    static string Squeeze(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());


    /// <summary>
    /// Tokens start and end with a letter or digit and may hold '-', '/', '.' or '_' inside.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z0-9][A-Za-z0-9\-/._]*[A-Za-z0-9]")]
    private static partial Regex Token();

    /// <summary>
    /// At least three digits, an optional separator, then one to four letters; group 1 is the
    /// digits.
    /// </summary>
    [GeneratedRegex(@"^(\d{3,})[-/ ]?[A-Za-z]{1,4}$")]
    private static partial Regex MarkOnNumber();

    /// <summary>
    /// Three, three and four digit groups with optional parentheses round the first, matching the
    /// whole value.
    /// </summary>
    [GeneratedRegex(@"^\(?\d{3}\)?[-. ]\d{3}[-. ]\d{4}$")]
    private static partial Regex Phone();

    /// <summary>
    /// Three numeric groups split by '-', '/' or '.', matching the whole value.
    /// </summary>
    [GeneratedRegex(@"^\d{1,4}[-/.]\d{1,2}[-/.]\d{1,4}$")]
    private static partial Regex DateLike();

    // ------------------------------------------------------------------
    //  The pieces of memory kept beside the model
    // ------------------------------------------------------------------

    internal sealed class Memory
    {
        public required JobPicture Picture { get; init; }
        /// <summary>
        /// Share of recent answers per shape; these sum to 1 when any answer was non-blank.
        /// </summary>
        public required Dictionary<string, double> Shapes { get; init; }
        /// <summary>
        /// Up to six common answer shapes that Fitted searches for.
        /// </summary>
        public required List<string> Forms { get; init; }
        /// <summary>
        /// Wrong on-page appearances of each shape per training document.
        /// </summary>
        public required Dictionary<string, double> Avoided { get; init; }
        /// <summary>
        /// Per sender, positions and shapes of printed answers; the document index is -1 after
        /// Load.
        /// </summary>
        public required Dictionary<string, List<(int Document, double X, double Y, string Form)>> Senders { get; init; }
        /// <summary>
        /// Squeezed value, then sender, then the number of documents of that sender printing it.
        /// </summary>
        public required Dictionary<string, Dictionary<string, int>> Printed { get; init; }
    }

    /// <summary>Everything on a page, sought once rather than per value.</summary>
    sealed class Page
    {
        /// <summary>
        /// On-page candidates per squeezed value, so one value on two lines counts 2.
        /// </summary>
        public Dictionary<string, int> Repeats { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Per shape, the distinct squeezed values in page-then-line order.
        /// </summary>
        public Dictionary<string, List<string>> Kin { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Lines on the first two pages whose words picture.IsOurs accepts.
        /// </summary>
        public List<(int Page, double X, double Y)> Ours { get; } = [];

        public Page(List<Candidate> candidates, CaseDocument document, JobPicture picture)
        {
            foreach (var group in candidates.Where(item => item.Page >= 0).GroupBy(item => Squeeze(item.Value), StringComparer.Ordinal))
                Repeats[group.Key] = group.Count();
            foreach (var group in candidates.Where(item => item.Page >= 0).GroupBy(item => Form(item.Value), StringComparer.Ordinal))
                Kin[group.Key] = group.OrderBy(item => item.Page).ThenBy(item => item.Line).Select(item => Squeeze(item.Value)).Distinct(StringComparer.Ordinal).ToList();

            for (var page = 0; page < Math.Min(2, document.Pages.Count); page++)
                foreach (var line in document.Pages[page].Lines)
                    if (picture.IsOurs(CaseSignals.Words(line.Text))) Ours.Add((page, line.X, line.Y));
        }
    }

    /// <summary>
    /// Page is -1 for candidates from the earlier reading, and How runs from 0 to 4 as described at
    /// feature 20.
    /// </summary>
    internal sealed record Candidate(string Value, int Page, int Line, double X, double Y, double Height, List<string> Near, int How = 0, int Position = 0, int OnLine = 1, bool AfterMark = false);
}
