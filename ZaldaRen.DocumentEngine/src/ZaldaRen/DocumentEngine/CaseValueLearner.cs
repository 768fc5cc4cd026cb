namespace ZaldaRen.DocumentEngine;

// learns and answers every value at once. every candidate word either person could have printed is scored by how much
// each matters to this case (upweight) times how rare it is overall (one rarest word beats many ordinary ones),
// summed per value, so learning the parties' words at the same time sharpens the shared names.
public sealed class CaseValueLearner
{
    private readonly JobPicture _picture;
    private readonly Dictionary<string, Dictionary<string, double>> _postings; // word -> value -> upweight
    private readonly Dictionary<string, double> _rarity;
    private readonly Dictionary<string, double> _nameRarity;
    private readonly List<(string Value, string[] Words, string Squeezed)> _names; // names learned once for every value
    private readonly double _nameWeight;
    private readonly double _sureBar;
    private Dictionary<string, string> _mapped = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _documentsOf = new(StringComparer.OrdinalIgnoreCase);
    internal const double PrintedOnShare = 0.5; // a name that rarely reaches the printed sheet is not what the parties sign
    private bool? _answersArePrinted;
    internal const int SignatureMarks = 2;
    internal const int SignatureDocuments = 3;

    private CaseValueLearner(JobPicture picture, Dictionary<string, Dictionary<string, double>> postings,
        Dictionary<string, double> rarity, Dictionary<string, double> nameRarity, List<(string Value, string[] Words, string Squeezed)> names, double nameWeight, double sureBar)
    { _picture=picture; _postings=postings; _rarity=rarity; _nameRarity=nameRarity;_names = names; _nameWeight = nameWeight; _sureBar = sureBar; }

    public double SureBar => _sureBar;
    public double NameWeight => _nameWeight;
    // how the parties use the text on their printed form, learned from every letter printed on that form: a little recipe
    // for reading them where the recognizer loses its way. Blanks asks it whether the sender left a field blank.
    public CaseSenderReader Sender { get; set; }

    public bool Blanks(CaseDocument document, string read) => Sender != null && Sender.Decide(document, read).Item2;

    // learns every value and picks the name weight on held-out documents. when the recognizer's reads of the same field are
    // given too, each squeezed reading that keeps pointing at one value is remembered as mapped to that value.
    public static CaseValueLearner Train(IReadOnlyList<CaseDocument> documents, IReadOnlyList<string> values,
        IEnumerable<string> list = null, JobPicture picture = null, IReadOnlyList<string> reads = null)
    { var reader = TrainMemory(documents, values, list, picture); if (reads == null) return reader;
        var mappedFeed = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        // Readings that squeeze to fewer than 3 characters are too short to tie to a value and are
        // never mapped; reads is indexed alongside values, so both must have the same length.
        for (var i = 0; i < reads.Count; i++) { var printed = Squeeze(reads[i] ?? ""); if (printed==null || printed.Length<3) continue;
            if (!mappedFeed.TryGetValue(printed,out var byValue)) mappedFeed[printed]=byValue=new(StringComparer.OrdinalIgnoreCase);
            byValue[values[i]]=byValue.GetValueOrDefault(values[i])+1; }
        foreach (var (printed, byValue) in mappedFeed) { var leader=byValue.MaxBy(item => item.Value);
            // A reading is mapped only when it was seen at least twice and 80% of its sightings
            // give one value: 4 of 5 maps, 3 of 5 does not.
            if (leader.Value >= 2 && leader.Value >= 0.8*byValue.Values.Sum()) reader._mapped[printed]=leader.Key; }
        return reader; }

    private static CaseValueLearner TrainMemory(IReadOnlyList<CaseDocument> documents, IReadOnlyList<string> values,
        IEnumerable<string> list, JobPicture picture)
    {
        picture ??= JobPicture.Learn(documents);
        var boost = 1.0; var best = double.MinValue;
        // A fixed seed keeps the held-out split, and so the chosen name weight, the same on every
        // training of the same documents.
        var shuffle = new Random(9);
        var order = Enumerable.Range(0, documents.Count).OrderBy(_ => shuffle.Next()).ToArray();
        // Four fifths train and the rest are held out; with 50 documents that is 40 and 10.
        var trainCount = documents.Count * 4 / 5;
        if (documents.Count >= 50) // criterion too noisy on a handful of documents
        {
            var training = CaseValueLearner.Build(order.Take(trainCount).Select(i => documents[i]).ToList(), order.Take(trainCount).Select(i => values[i]).ToList(), list, picture, 1.0, 0);
            foreach (var weight in (double[])[0.25, 0.5, 1, 2, 4, 8])
            {
                var score = 0.0;
                foreach (var i in order.Skip(trainCount))
                    score += string.Equals(training.Answer(documents[i], weight).Item1, values[i], StringComparison.OrdinalIgnoreCase) ? 1 : -4;
                if (score > best) { best = score; boost = weight; }
            }
        }
        // The final model is built from every document with the weight chosen on the split; below
        // 50 documents the weight stays 1.
        return CaseValueLearner.Build(documents, values, list, picture, boost, 0);
    }

    private static CaseValueLearner Build(IReadOnlyList<CaseDocument> documents, IReadOnlyList<string> values,
        IEnumerable<string> list, JobPicture picture, double nameWeight, double sureBar)
    {
        var docCount = new Dictionary<string, int>(StringComparer.Ordinal);
        var valueCount = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal); // how often each word backs each value's documents
        var perValue = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < documents.Count; i++)
        {
            var value = values[i];
            perValue[value] = perValue.GetValueOrDefault(value) + 1;
            foreach (var token in Tokens(documents[i], picture))
            {
                docCount[token] = docCount.GetValueOrDefault(token) + 1;
                if (!valueCount.TryGetValue(token, out var byValue)) valueCount[token] = byValue = new(StringComparer.OrdinalIgnoreCase);
                byValue[value] = byValue.GetValueOrDefault(value) + 1;
            }
        }
        // Rarity is log((1 + documents) / documents carrying the token); with 99 documents, a
        // token on 1 scores log(100) ≈ 4.6 and a token on all 99 scores log(100/99) ≈ 0.01, and it
        // never reaches zero or goes negative.
        var rarity = docCount.ToDictionary(item => item.Key, item => Math.Log((1.0 + documents.Count) / item.Value), StringComparer.Ordinal);
        // and each value by how many of its own documents carry it - the score backs it only where its share is high,
        // so a word spread over every value is cancelled and a word left by one external party travels
        var postings = valueCount.ToDictionary(item => item.Key, item => item.Value.ToDictionary(pair => pair.Key, pair => (double)pair.Value / perValue[pair.Key]), StringComparer.Ordinal);
        var all = values.Concat(list ?? []).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var nameCount = new Dictionary<string, int>(StringComparer.Ordinal); var names = new List<(string Value, string[] Words, string Squeezed)>();
        foreach (var value in all)
        {
            var words = CaseSignals.Words(value).Where(word => word.Length >= 2).Distinct(StringComparer.Ordinal).ToArray();
            // a listed value that never answered a document but whose words are printed on several documents is letterhead, not a name
            if (!perValue.ContainsKey(value) && words.Length > 0 && PrintedElsewhere(words, docCount)) continue;
            foreach (var word in words) nameCount[word] = nameCount.GetValueOrDefault(word) + 1;
            names.Add((value, words, Squeeze(value)));
        }
        var nameRarity = nameCount.ToDictionary(item => item.Key, item => Math.Log((1.0 + all.Count) / item.Value), StringComparer.Ordinal);
        return new CaseValueLearner(picture, postings, rarity, nameRarity, names, nameWeight, sureBar);
    }
    // a value's single word, or any pair of its adjacent words, printed on at least three documents
    private static bool PrintedElsewhere(string[] words, Dictionary<string, int> seen) =>
        words.Length == 1
            ? seen.GetValueOrDefault(words[0]) >= 3
            : Enumerable.Range(0, words.Length - 1).Any(i => seen.GetValueOrDefault(words[i] + "_" + words[i + 1]) >= 3);

    public (string Value, double Margin) Answer(CaseDocument document) => Answer(document, _nameWeight);

    internal void Save(BinaryWriter writer)
    {
        _picture.Save(writer);
        writer.Write(_postings.Count);
        // The write order here must match Load field by field; any change to one needs the same
        // change to the other.
        foreach (var (word, byValue) in _postings) { writer.Write(word); CaseFile.Map(writer, byValue); }
        CaseFile.Map(writer, _rarity);
        CaseFile.Map(writer, _nameRarity);
        writer.Write(_names.Count);
        foreach (var (value, words, squeezed) in _names) { writer.Write(value); CaseFile.Strings(writer, words); writer.Write(squeezed); }
        writer.Write(_nameWeight);
        writer.Write(_sureBar);
        writer.Write(_mapped.Count);
        foreach (var (printed, value) in _mapped) { writer.Write(printed); writer.Write(value); }
        writer.Write(Sender != null);
        Sender?.Save(writer);
    }

    internal static CaseValueLearner Load(BinaryReader reader)
    {
        var picture = JobPicture.Load(reader);
        var postings = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
        for (var count = reader.ReadInt32(); count > 0; count--) { var word = reader.ReadString(); postings[word] = CaseFile.Map(reader, StringComparer.OrdinalIgnoreCase); }
        var rarity = CaseFile.Map(reader, StringComparer.Ordinal);
        var nameRarity = CaseFile.Map(reader, StringComparer.Ordinal);
        var names = new List<(string, string[], string)>();
        for (var count = reader.ReadInt32(); count > 0; count--) names.Add((reader.ReadString(), CaseFile.Strings(reader).ToArray(), reader.ReadString()));
        // Arguments are evaluated left to right, so name weight is read before the sure bar,
        // matching the write order.
        var learner = new CaseValueLearner(picture, postings, rarity, nameRarity, names, reader.ReadDouble(), reader.ReadDouble());
        for (var count = reader.ReadInt32(); count > 0; count--) learner._mapped[reader.ReadString()] = reader.ReadString();
        if (reader.ReadBoolean()) learner.Sender = CaseSenderReader.Load(reader);
        return learner;
    }

    // the value a letter-mapped reading of the recognizer was trained to deliver in this role, or null when the reading is unknown
    public string Mapped(string read) => _mapped.GetValueOrDefault(Squeeze(read ?? ""));

    // scores for one reading the recognizer gave: a trained sender reader decides first, then a mapped reading or a name
    // that squeezes to the reading; otherwise the document's own answer, dropped when answers are printed and this one is
    // neither printed on the document nor signed by it, and replaced by a name whose words make up most of the reading
    // while the document's own answer is weak
    public (string Value, double Margin) Answer(CaseDocument document, string read)
    {
        // A trained sender reader overrides every other rule, and its value and margin are taken
        // as final.
        if (Sender != null) return (Sender.Decide(document, read).Item1 ?? "", 1);
        var printed = Squeeze(read ?? "");
        if (_mapped.TryGetValue(printed, out var mapped)) return (mapped, 1);
        if (printed.Length >= 3)
        {
            // Only a reading of 3 or more squeezed characters may match a name exactly, mirroring
            // the rule for mapped readings.
            var named = _names.FirstOrDefault(name => name.Squeezed == printed).Value;
            if (named != null) return (named, 1);
        }
        (string Value, double Margin) answer = Answer(document, _nameWeight);
        // When names are usually printed on their documents, an answer whose name is missing and
        // that carries no second party's words is more likely wrong than empty.
        if (answer.Value.Length > 0 && AnswersArePrinted && !PrintedOn(document, answer.Value) && !SignedBy(document, answer.Value)) answer = ("", 0);
        if (printed.Length < 3) return answer;
        var readWords = CaseSignals.Words(read).ToHashSet(StringComparer.Ordinal);
        // The share divides by the longer of the name and the reading, so extra words on either
        // side lower it: a two-word name matched inside a four-word reading scores 0.5.
        var ranked = _names.Select(item => (item.Value, Share: item.Words.Length == 0 ? 0.0 : (double)item.Words.Count(readWords.Contains) / Math.Max(item.Words.Length, readWords.Count)))
            .OrderByDescending(item => item.Share).Take(2).ToList();
        // The reading's name wins only when it clearly leads the runner-up by 0.25 and the
        // document's own answer is weak; it is given margin 0.5.
        if (ranked.Count > 0 && ranked[0].Share >= 0.5 && ranked[0].Share - (ranked.Count > 1 ? ranked[1].Share : 0) >= 0.25 && answer.Margin < 0.3)
            return (ranked[0].Value, 0.5);
        return answer;
    }

    internal bool SignedBy(CaseDocument document, string value)
    {
        if (DocumentsOf(value) < 3) return false; // one document's words can only be that letter's author, not their sender
        var printed = CaseSignals.Words(value).ToHashSet(StringComparer.Ordinal);
        var external = 0;
        foreach (var word in Tokens(document, _picture))
        {
            if (!_postings.TryGetValue(word, out var byValue) || byValue.Count != 1 || byValue.GetValueOrDefault(value) < 0.5) continue; // only words tied to this one value
            // Tokens made only of the value's own words, including anchored copies and pairs, are
            // skipped, since the name printing itself is not another party.
            if (word.Replace("T|", "", StringComparison.Ordinal).Split('_').All(printed.Contains)) continue; // the value's own printed words
            if (++external >= 2) return true; // one such word may be a printed heading; a second independent one is another party's signature
        }
        return false;
    }

    private int DocumentsOf(string value) // documents that carry this value, estimated from its rarest word's share
    {
        // The cache is locked because answers may run in parallel; two threads may both compute
        // the same value, which gives the same result.
        lock (_documentsOf)
        {
            if (_documentsOf.TryGetValue(value, out var cached)) return cached;
        }
        var most = 1.0;
        foreach (var byValue in _postings.Values)
            if (byValue.TryGetValue(value, out var share) && share > 0 && share < most) most = share;

        // a word on only one of the value's documents has share 1/count
        var result = (int)Math.Round(1.0 / most);
        lock (_documentsOf)
        {
            _documentsOf[value] = result;
        }
        return result;
    }

    /// <summary>
    /// Computed once and cached, since postings and names never change after construction.
    /// </summary>
    internal bool AnswersArePrinted => _answersArePrinted ??= ComputeAnswersArePrinted();

    private bool ComputeAnswersArePrinted()
    {
        var printedNames = 0;
        var reliablyPrinted = 0;
        foreach (var (value, words, _) in _names)
        {
            if (words.Length == 0) continue;
            var coverage = words.Select(word => _postings.TryGetValue(word, out var byValue) ? byValue.GetValueOrDefault(value) : 0.0).ToList();
            if (!_postings.Values.Any(byValue => byValue.ContainsKey(value))) continue; // never answered any document
            printedNames++;
            if (coverage.Min() >= PrintedOnShare) reliablyPrinted++;
        }
        // A strict majority is needed: 3 reliably printed names out of 6 is not enough.
        return printedNames > 0 && reliablyPrinted * 2 > printedNames;
    }

    private bool PrintedOn(CaseDocument document, string value)
    {
        var printed = CaseSignals.Words(value).Where(word => word.Length >= 2).ToList();
        // A value with no word of two or more letters cannot be checked and counts as printed.
        if (printed.Count == 0) return true;
        var onThePage = Tokens(document, _picture);
        return printed.All(onThePage.Contains); // the whole printed name is there; one missing word means the letterhead is an abbreviation
    }

    private ValueTuple<string, double> Answer(CaseDocument document, double nameWeight)
    {
        var words = Tokens(document, _picture);
        var valueScore = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var length = 1e-9;
        foreach (var word in words)
            if (_rarity.TryGetValue(word, out var rarity) && _postings.TryGetValue(word, out var byValue))
            {
                // Rarity is squared both here and in the score, so the score is a weighted share
                // between 0 and 1 once it is divided by length; the 1e-9 start keeps the division
                // defined for a document with no known tokens.
                length += rarity * rarity;
                foreach (var (value, share) in byValue)
                    valueScore[value] = valueScore.GetValueOrDefault(value) + rarity * rarity * share;
            }

        foreach (var word in valueScore.Keys.ToList()) valueScore[word] /= length; // normalized, so a longer list is not favoured
        var heard = new HashSet<string>(StringComparer.Ordinal); // the single words the reader actually heard
        foreach (var word in words)
            if (!word.Contains('_') && !word.Contains('|')) heard.Add(word); // pairs and anchored copies are not words a reader heard

        // the upper half of the first page outside the printed form, squeezed, so a whole name can be found inside it
        var heardSqueezed = Squeeze(string.Join(' ', document.Pages.Take(1).SelectMany(page => page.Lines).Where(line =>
            line.Y < 0.5 && !_picture.IsOurs(CaseSignals.Words(line.Text))).Select(line => line.Text)));
        foreach (var (value, printed, squeezed) in _names)
        {
            if (printed.Length == 0) continue;
            double matched = 0, total = 1e-9, distinctive = 0;
            foreach (var word in printed)
            {
                var boost = _nameRarity.GetValueOrDefault(word) + 0.1; total += boost;
                // A word never seen in training counts as rarity 6, so an unknown heard word is
                // treated as very distinctive.
                if (heard.Contains(word)) { matched += boost; distinctive += _rarity.GetValueOrDefault(word, 6); }
            }
            // A single-word name must carry at least 2 of rarity on the page, or a common word
            // would name a party.
            if (printed.Length == 1 && distinctive < 2) continue; // one word carrying almost none of this document's rarity is no signature
            var evidence = matched / total;
            // A squeezed name of 8 or more characters found whole in the upper half of page one
            // counts as more than a full word match (1.5) and as fully distinctive.
            if (squeezed.Length >= 8 && heardSqueezed.Contains(squeezed, StringComparison.Ordinal)) { evidence = 1.5; distinctive = Math.Max(distinctive, 4); }
            // Name evidence is squared and capped by distinctive/4, so a half-matched name adds a
            // quarter of nameWeight at most, and a name whose heard words carry under 4 of rarity
            // is scaled down.
            if (evidence > 0) valueScore[value] = valueScore.GetValueOrDefault(value) + nameWeight * evidence * evidence * Math.Min(1, distinctive / 4);
        }

        var ranked = valueScore.OrderByDescending(item => item.Value).Take(2).ToList();
        // Margin is the gap between the top two scores; with one candidate it is its whole score,
        // and with none the answer is empty with margin 0.
        return ranked.Count == 0 ? ("", 0) : (ranked[0].Key, ranked[0].Value - (ranked.Count > 1 ? ranked[1].Value : 0));
    }

    // words first so two documents genuinely alike (duplicate pages) match; stamps are listed beside their word when anchored low
    private static HashSet<string> Tokens(CaseDocument document, JobPicture picture)
    {
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        if (document.Pages.Count == 0) return tokens;
        foreach (var line in document.Pages[0].Lines)
        {
            var words = CaseSignals.Words(line.Text);
            if (picture.IsOurs(words)) continue; // the printed form's own lines are skipped
            // Lines above 0.35 of the page height get anchored copies, so a name near the top is
            // scored apart from the same word lower down.
            var low = line.Y < 0.35;
            for (var i = 0; i < words.Count; i++)
            {
                tokens.Add(words[i]);
                if (low) tokens.Add("T|" + words[i]); // the anchored copy backs a name to its position
                if (i + 1 < words.Count) tokens.Add(words[i] + "_" + words[i + 1]); // a phrase identifies a name where any single word of it could be dealt from an unrelated card
            }
        }
        return tokens;
    }

    private static string Squeeze(string text) => new string((text ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
