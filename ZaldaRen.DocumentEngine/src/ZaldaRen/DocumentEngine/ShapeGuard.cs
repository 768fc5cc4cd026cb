using System.Text;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The per-field shape guard, learned from the training set alone. Two facts
/// about a text field:
///
///   A SHAPE. The answers all look alike: every one is six digits, or two
///   letters, digits, and the same letters at the end.
///
///   A REJECTION. The reader repeatedly makes the same error, giving a
///   reading whose shape (and leading letters) no answer ever has.
///
/// <see cref="Skeletons"/> is the shape a value has to have to exist: it is
/// how a misread value is mended into a real one. <see cref="Rejected"/> and
/// <see cref="RejectedValues"/> are how a value is recognised as one to
/// throw away.
///
/// <paramref name="Blank"/> licenses throwing away a value that fails the
/// guard when nothing better can be found; otherwise the reading is kept.
/// <paramref name="Labels"/> are the words the training pages print before
/// the answer, used to choose among several printed values.
/// </summary>
internal sealed record ShapeGuard(
    IReadOnlyList<string> Skeletons,
    IReadOnlyList<RejectedShape> Rejected,
    IReadOnlyList<string> Labels,
    bool Blank)
{
    /// <summary>Exact readings, in answer-key form, that the training shows are always wrong.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? RejectedValues { get; init; }
    // Fewer than this many clean training answers and nothing is learnt.
    internal const int MinimumAnswers = 20;

    // The share of clean answers that must share the chosen shapes.
    internal const double Support = 0.95;

    // The most shapes a task may keep. The cap is what stops a task with
    // a genuinely mixed answer set from keeping all of them and so
    // "repairing" everything.
    internal const int MostSkeletons = 4;

    // A reading must repeat itself this often before it counts as an error
    // the reader keeps making.
    internal const int RejectAfter = 3;

    internal static string Skeleton(string value) => FieldShape.Skeleton(value);

    /// <summary>
    /// The first two letters of a value, upper-cased, or empty when the value
    /// does not begin with two letters.
    /// </summary>
    internal static string Lead(string value)
    {
        string letters = new(value.Trim().TakeWhile(char.IsLetter).Take(2).Select(char.ToUpperInvariant).ToArray());
        return letters.Length == 2 ? letters : "";
    }

    /// <summary>
    /// Whether a value has the shape of a value that exists. With nothing
    /// learnt to be a shape there is nothing to fail it, which is how a
    /// task that cannot be learnt keeps its old behaviour.
    /// </summary>
    internal bool Fits(string value) =>
        Skeletons.Count == 0 || Skeletons.Contains(Skeleton(value), StringComparer.Ordinal);

    /// <summary>
    /// Whether the value is one the training shows to be a misreading: either
    /// an exact rejected reading, or a rejected shape with the same leading
    /// letters.
    /// </summary>
    internal bool IsRejected(string value)
    {
        if (RejectedValues is { Count: > 0 } values &&
            values.Contains(AnswerForm.Key(value), StringComparer.Ordinal))
            return true;
        // A value whose skeleton matches a rejected shape escapes rejection when its leading
        // letters differ: "AB" and "CD" with the same skeleton are judged apart.
        string skeleton = Skeleton(value);
        // Lead is compared exactly, so a reading with no two leading letters matches only rejected
        // shapes whose Lead is also empty.
        string lead = Lead(value);
        return Rejected.Any(shape => shape.Skeleton == skeleton && shape.Lead == lead);
    }

    // A value worth offering: a shape was learnt, the value has it, and it
    // is not a known misreading.
    private bool Good(string value) =>
        Skeletons.Count > 0 && Fits(value) && !IsRejected(value);

    /// <summary>Learn the task's shape and its rejections, or none: both need evidence.
    /// Pairs the train answers with the readings the operative extractor made.</summary>
    internal static ShapeGuard? Learn(
        IReadOnlyList<SearchExample> train,
        IReadOnlyList<string> readings,
        string kind,
        bool blank)
    {
        if (!kind.Trim().Equals("text", StringComparison.OrdinalIgnoreCase)) return null;
        List<string> answers = train.Select(example => example.Answer.Trim()).Where(answer => answer.Length > 0).ToList();
        if (answers.Count < MinimumAnswers) return null;

        // Exact readings the record has learnt to mend away.
        List<string> never = NeverValues(train, readings, kind);

        // How many clean answers share each skeleton, in order of how
        // common it is, keeping at most MostSkeletons and only when
        // they cover the support. The digit requirement confines this
        // half to values: a letter-only word must not become a shape.
        List<IGrouping<string, string>> shapes = answers.GroupBy(Skeleton, StringComparer.Ordinal)
                                                      .OrderByDescending(group => group.Count()).ToList();
        List<string> skeletons = [];
        int covered = 0;
        foreach (IGrouping<string, string> group in shapes.Take(MostSkeletons))
        {
            // Shapes are taken most common first, so the first letter-only shape ends the list,
            // and any rarer digit-bearing shapes after it are never kept.
            if (!group.Key.Contains('9')) break;
            // The coverage check comes before adding, so shapes stop being added once 95% is
            // reached. With 40 answers, 38 must be covered: groups of 30, 6 and 4 keep all three,
            // since 36 falls short before the third.
            if (covered >= answers.Count * Support) break;
            skeletons.Add(group.Key);
            covered += group.Count();
        }
        // Falling short of support after four shapes, or stopping early at a letter-only shape,
        // keeps no shape at all, so Fits passes everything and no repair is tried.
        if (covered < answers.Count * Support) skeletons.Clear();

        // THE REJECTION half. A reading shape is rejected when ALL of these hold.
        //   1. The reading differs from its answer and contains a digit.
        //   2. Its skeleton and leading letters are never those of an answer.
        //   3. It recurs at least RejectAfter times.
        //   4. It has leading letters, or its skeleton is never an answer's
        //      skeleton at all.
        HashSet<(string Skeleton, string Lead)> confirmed = answers.Select(answer => (Skeleton(answer), Lead(answer))).ToHashSet();
        Dictionary<(string Skeleton, string Lead), int> rejections = [];
        for (int i = 0; i < train.Count; i++)
        {
            // readings is indexed alongside train, so it must be at least as long as train; a null
            // reading counts as empty and is skipped.
            string read = readings[i]?.Trim() ?? "";
            string value = train[i].Answer.Trim();
            // Readings equal to their answer under SameValue are correct and give no evidence of
            // an error.
            if (read.Length == 0 || AnswerComparison.SameValue(read, value, kind, false)) continue;
            (string Skeleton, string Lead) key = (Skeleton(read), Lead(read));
            // A reading with no digit in its skeleton, or with a skeleton and lead some answer
            // has, is never counted, so a true value the reader gave for the wrong document is not
            // rejected.
            if (!key.Skeleton.Contains('9') || confirmed.Contains(key)) continue;
            rejections[key] = rejections.GetValueOrDefault(key) + 1;
        }
        // Rule 4: a lead-less reading shape is kept only when no answer has that skeleton, since
        // without letters it could not be told apart from real answers.
        List<RejectedShape> rejected = rejections
            .Where(pair => pair.Value >= RejectAfter &&
                           (pair.Key.Lead.Length > 0 ||
                            !confirmed.Any(item => item.Skeleton == pair.Key.Skeleton)))
            // The strongest signal first.
            .Select(pair => new RejectedShape(pair.Key.Skeleton, pair.Key.Lead, pair.Value))
            .OrderByDescending(shape => shape.Replaced).ToList();

        // Null when neither half learnt anything, so a field with no evidence keeps no guard.
        return skeletons.Count == 0 && rejected.Count == 0 && never.Count == 0
            ? null : new ShapeGuard(skeletons, rejected, LearnLabels(train), blank)
            { RejectedValues = never.Count == 0 ? null : never };
    }

    /// <summary>The exact readings the record knows to mend away. A reading counts only when
    /// it is never itself a training answer, is at least four characters long, recurs at
    /// least RejectAfter times, and stood in for at least two different answers.</summary>
    private static List<string> NeverValues(
        IReadOnlyList<SearchExample> train,
        IReadOnlyList<string> readings,
        string kind)
    {
        HashSet<string> kept = train.Select(example => AnswerForm.Key(example.Answer)).Where(key => key.Length > 0).ToHashSet(StringComparer.Ordinal);
        Dictionary<string, HashSet<string>> replacedBy = new(StringComparer.Ordinal);
        Dictionary<string, int> rejected = new(StringComparer.Ordinal);
        for (int i = 0; i < train.Count; i++)
        {
            string read = readings[i]?.Trim() ?? "";
            // Here SameValue takes true as its last argument where the shape half passes false, so
            // which readings count as differing may not be the same in the two halves.
            if (read.Length == 0 || AnswerComparison.SameValue(read, train[i].Answer.Trim(), kind, true))
                continue;
            string key = AnswerForm.Key(read);
            // Readings shorter than four characters in key form, or equal to some training
            // answer's key, are never rejected outright, so a real answer is never thrown away.
            if (key.Length < 4 || kept.Contains(key)) continue;
            rejected[key] = rejected.GetValueOrDefault(key) + 1;
            if (!replacedBy.TryGetValue(key, out HashSet<string>? answers))
                replacedBy[key] = answers = new(StringComparer.Ordinal);
            answers.Add(AnswerForm.Key(train[i].Answer));
        }
        // Requiring two distinct answers means a reading tied to one answer, perhaps a plain
        // variant of it, is not treated as a recurring misreading. Ordinal sorting keeps the list
        // stable between runs.
        return rejected
            .Where(pair => pair.Value >= RejectAfter && replacedBy[pair.Key].Count >= 2)
            .Select(pair => pair.Key)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>What the task prints before a value: the words on the line
    /// that carries it, or the line just above when nothing precedes it.
    /// Labels seen for at least three training answers are kept, the most
    /// common first, at most twelve.</summary>
    private static List<string> LearnLabels(IReadOnlyList<SearchExample> train)
    {
        Dictionary<string, int> counted = new(StringComparer.Ordinal);
        foreach (SearchExample example in train)
        {
            string answer = example.Answer.Trim();
            // Answers under three characters are skipped, since Contains would match them inside
            // unrelated text.
            if (answer.Length < 3) continue;
            foreach (PageResult page in example.AllPages)
            {
                List<string> lines = page.Lines.Select(line => line.Text).ToList();
                int index = lines.FindIndex(line => line.Contains(answer, StringComparison.OrdinalIgnoreCase));
                if (index < 0) continue;
                string? label = LabelBefore(lines, index, answer);
                // A page holding the answer with no label ends the search for this example, so a
                // later page is never used in its place.
                if (label is null || label.Length == 0) break;
                counted[label] = counted.GetValueOrDefault(label) + 1;
                // Only the first page carrying the answer counts: one
                // document counts once.
                break;
            }
        }
        return [.. counted.Where(pair => pair.Value >= 3)
                           .OrderByDescending(pair => pair.Value)
                           .Select(pair => pair.Key)
                           .Take(12)];
    }

    /// <summary>The words before a value on its line, at most the last two;
    /// failing that, the whole line above when it holds at most 30
    /// characters.</summary>
    private static string? LabelBefore(List<string> lines, int index, string value)
    {
        string line = lines[index];
        int at = line.IndexOf(value, StringComparison.OrdinalIgnoreCase);
        // Math.Max guards a value not found on the line (at = -1), which then yields an empty
        // prefix.
        string before = Norm(line[..Math.Max(0, at)]);
        // Only the last two words are kept, so "TOTAL AMOUNT DUE" and "AMOUNT DUE" give the same
        // label "AMOUNT DUE".
        if (before.Length > 0) return string.Join(' ', before.Split(' ').TakeLast(2));
        if (index <= 0) return null;
        string above = Norm(lines[index - 1]);
        // "above is [_, ..]" requires a non-empty line; a long line above is more likely running
        // text than a label.
        return above is [_, ..] && above.Length <= 30 ? above : null;
    }

    /// <summary>Letters only, upper-cased, every other character a word
    /// break, words single-spaced.</summary>
    private static string Norm(string text) =>
        string.Join(' ', new string(text.ToUpperInvariant().Select(c => char.IsLetter(c) ? c : ' ').ToArray())
                                       .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The shape mend of a value the guard refuses, or the printed
    /// value so shaped; else blank or the reading as it is.</summary>
    internal string Apply(string value, IReadOnlyList<PageResult> pages)
    {
        string trimmed = value.Trim();
        if (trimmed.Length == 0) return value;
        // A value is left as it is, untrimmed, only when it fits a learnt shape and is not a known
        // misreading; with no shapes learnt, Fits passes everything, so only rejection can stop a
        // value.
        if (!IsRejected(trimmed) && Fits(trimmed)) return value;
        if (Skeletons.Count > 0)
        {
            // A character repair first: misread letters and digits put
            // back where the learnt shape expects them.
            if (Repaired(trimmed) is { } repaired) return repaired;
            // Then the pour: the value's letters and digits laid into a
            // learnt shape, marks and splits dropped.
            if (Poured(trimmed) is { } poured) return poured;
            // Then the search for a printed value of the shape.
            if (Candidate(pages) is { } candidate) return candidate;
        }
        // With no shape learnt, a rejected value goes straight to blank or is kept, and the pages
        // are never searched.
        return Blank ? "" : value;
    }

    // Letters OCR output reads in place of digits, and the reverse.
    private static readonly Dictionary<char, char> ToDigit = new(){
        ['O'] = '0', ['o'] = '0', ['D'] = '0', ['Q'] = '0',
        ['l'] = '1', ['I'] = '1', ['i'] = '1', ['L'] = '1', ['|'] = '1',
        ['S'] = '5', ['s'] = '5', ['B'] = '8', ['Z'] = '2', ['z'] = '2', ['G'] = '6', ['b'] = '6',
        ['g'] = '9', ['q'] = '9'};
    private static readonly Dictionary<char, char> ToLetter = new(){
        ['0'] = 'O', ['1'] = 'I', ['5'] = 'S', ['8'] = 'B', ['2'] = 'Z', ['6'] = 'G'};

    /// <summary>Transcribe a letters/digits value into a learnt skeleton.</summary>
    internal string? Repaired(string value)
    {
        HashSet<string> repairs = [];
        // Only shapes of the same length are tried; repair swaps characters in place and never
        // inserts or drops one.
        foreach (string skeleton in Skeletons.Where(item => item.Length == value.Length))
        {
            char[] characters = value.ToCharArray();
            bool possible = true;
            for (int at = 0; at < characters.Length && possible; at++)
            {
                char slot = skeleton[at];
                // A character that already has the slot's kind is left as it is. Marks must match
                // the skeleton exactly, since they have no mapping.
                if (Skeleton(characters[at].ToString()).Length == 1 && Skeleton(characters[at].ToString())[0] == slot || slot == ' ' && char.IsWhiteSpace(characters[at])) continue;
                if (slot == '9' && ToDigit.TryGetValue(characters[at], out char digit)) characters[at] = digit;
                else if (slot == 'A' && ToLetter.TryGetValue(characters[at], out char letter)) characters[at] = letter;
                else possible = false;
            }
            string candidate = new(characters);
            if (possible && Good(candidate)) repairs.Add(candidate);
        }
        // Repairing into more than one shape is ambiguous, so nothing is returned.
        return repairs.Count == 1 ? repairs.First() : null;
    }

    /// <summary>The value's letters and digits poured into a learnt skeleton:
    /// letter and digit at the slots the skeleton expects, the skeleton's own
    /// marks inserted, the value's marks dropped. Only a single fitting
    /// result is returned.
    /// </summary>
    private string? Poured(string value)
    {
        char[] letters = value.Where(char.IsLetterOrDigit).ToArray();
        HashSet<string> poured = [];
        foreach (string skeleton in Skeletons)
        {
            // The count of letters and digits must equal the skeleton's slot count, since every
            // slot takes exactly one character in order.
            if (skeleton.Count(slot => slot == '9' || slot == 'A') != letters.Length) continue;
            StringBuilder built = new(skeleton.Length);
            int at = 0;
            bool possible = true;
            foreach (char slot in skeleton)
            {
                if (slot != '9' && slot != 'A') { built.Append(slot); continue; }
                char character = letters[at++];
                bool fits = slot == '9' ? char.IsDigit(character) : char.IsLetter(character);
                if (!fits) { possible = false; break; }
                built.Append(character);
            }
            if (possible && Good(built.ToString())) poured.Add(built.ToString());
        }
        // A value that pours into two shapes, "AB12" into "AA99" and "AA-99", is ambiguous, so
        // nothing is returned.
        return poured.Count == 1 ? poured.First() : null;
    }

    /// <summary>The printed value whose context looks like the field.</summary>
    internal string? Candidate(IReadOnlyList<PageResult> pages)
    {
        if (Skeletons.Count == 0) return null;
        List<(string Value, string? Label)> words = [];
        foreach (PageResult page in pages)
        {
            List<string> lines = page.Lines.Select(line => line.Text).ToList();
            for (int i = 0; i < lines.Count; i++)
            foreach (string word in lines[i].Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            {
                // Trimming punctuation lets "#123456," or "(AB12)" count as candidates; inner
                // marks stay, so they must match the skeleton.
                string token = word.Trim([':', ';', ',', '.', '#', '(', ')', '[', ']', '"', '\'', '*']);
                if (token.Length == 0 || !Good(token)) continue;
                words.Add((token, LabelBefore(lines, i, token)));
            }
        }
        List<string> distinct = words.Select(item => item.Value).Distinct(StringComparer.Ordinal).ToList();
        // One distinct printed value of the shape is taken even with no label, however many times
        // it appears.
        if (distinct.Count == 1) return distinct[0];
        if (distinct.Count == 0 || Labels.Count == 0) return null;
        // Several printed values: accept one only when its own words say
        // it is this field. A value with no nearby words is not chosen.
        List<string> labelled = words.Where(item => item.Label is { } label &&
                                               Labels.Any(known => label.EndsWith(known, StringComparison.Ordinal) ||
                                                                   known.EndsWith(label,  StringComparison.Ordinal)))
                                     .Select(item => item.Value)
                                     .Distinct(StringComparer.Ordinal).ToList();
        // Two values both under a known label are ambiguous, so nothing is chosen.
        return labelled.Count == 1 ? labelled[0] : null;
    }

    internal string Describe()
    {
        string? shape = Skeletons.Count == 0 ? null
            : $"shaped {string.Join(" or ", Skeletons)} (repaired, else the printed value so shaped, else {(Blank ? "blank" : "as read")})";
        string? never = Rejected.Count == 0 ? null
            : "never " + string.Join(", ", Rejected.Take(4).Select(shape => shape.Lead.Length > 0
                ? shape.Lead + shape.Skeleton[2..] : shape.Skeleton));
        string? mended = RejectedValues is { Count: > 0 } values
            ? $"never the value{(values.Count == 1 ? "" : "s")} \"{string.Join("\", \"", values.Take(3))}\"" +
              (values.Count > 3 ? $" and {values.Count - 3} more" : "") : null;
        return string.Join("; ", new[] { shape, never, mended }.OfType<string>());
    }
}
