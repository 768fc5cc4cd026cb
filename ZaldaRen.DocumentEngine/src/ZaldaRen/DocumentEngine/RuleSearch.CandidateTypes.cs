using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal static partial class RuleSearch
{
    /// <summary>What a candidate read looks like once the field's own delivery shaping
    /// has run, for judging — mirrors Form.FillAs's sanction, and deliberately not Form.</summary>
    internal sealed record Candidate(ScalarReadingRecipe Recipe, string Description, string? Layout = null)
    {
        /// <summary>Where the field was learned to answer on: the reference is a page, and a
        /// reading is meaningful only as judged on the page it came from.</summary>
        public string? Page { get; init; }

        /// <summary>The candidate's own acceptance — the page layouts its reading is
        /// allowed to answer to. None: the Layout above, the contract unchanged.</summary>
        public IReadOnlyList<string>? Layouts { get; init; }

        /// <summary>The candidate's own exception — the layouts, within an acceptance the
        /// rule takes by inference, it must never be sanctioned for.</summary>
        public IReadOnlyList<string>? NotLayouts { get; init; }

        /// <summary>The field's own name map — each reading passes the reader's separate
        /// acceptance step before sanction, derived from the same rule a recipe proposes
        /// with, from the same judged corrections the field answers by.</summary>
        public IReadOnlyList<NameMapEntry>? Names { get; init; }

        /// <summary>The field's own anchored reader — member and rule in lockstep. None:
        /// the rule's own behavior, the contract unchanged.</summary>
        public LabelReadSpec? LabelRead { get; init; }

        /// <summary>The field's own date reading — its parts and composition and its
        /// delivery format. None: no native date reading, the contract unchanged.</summary>
        public DateReadingSpec? Dates { get; init; }

        /// <summary>The field's own value convention — the full answer's way. None: no
        /// native convention, the contract unchanged.</summary>
        public ConventionSpec? Convention { get; init; }

        /// <summary>The field's own identity reading — patient name or mrn from a banner area.
        /// None: no native identity, the contract unchanged.</summary>
        public IdentityReadSpec? Identity { get; init; }

        /// <summary>The field's own reading of the absent — which rows infer a mark and the
        /// rule that reads it. None: no native blank rule, the contract unchanged.</summary>
        public BlankSpec? Blank { get; init; }

        /// <summary>The field's own reading of the document as a whole — the page's face and
        /// its family. None: no native whole-document reading, the contract unchanged.</summary>
        public DocumentFactSpec? Fact { get; init; }

        /// <summary>True when the candidate carries an identity, blank or whole-document
        /// reading — shapes that take a whole document, not a row's value.</summary>
        internal bool Historical => Identity is not null || Blank is not null || Fact is not null;

        /// <summary>The judged example that generated this proposal (-1 for an inferred one)
        /// — excluded from scoring, so a rule cannot win by reproducing its own answer: the
        /// seed is judged Seed and carries no score.</summary>
        public int Seed { get; init; } = -1;

        /// <summary>The candidate's rank in the candidate file its expansion came from: what
        /// the recipe's variants inherit to tell each other apart. Zero for a recipe read
        /// anywhere but off a ranked candidate.</summary>
        public int Rank { get; init; }

        /// <summary>
        /// Layout checks are delegated to a SearchedRule built with placeholder scoring values, so
        /// a candidate and a searched rule always accept the same layouts.
        /// </summary>
        internal bool AppliesTo(string layout) =>
            new SearchedRule(Recipe, "", 0, 0, 0, 0, Layout) { Layouts = Layouts, NotLayouts = NotLayouts }.AppliesTo(layout);

        /// <summary>Identifies what was run, for a model being given the same candidates
        /// again to judge nothing by re-running.</summary>
        internal string Key =>
            JsonSerializer.Serialize(Recipe) + "|" + Layout + "|" + Page + "|" +
            string.Join(",", Layouts ?? Array.Empty<string>()) + "|" + string.Join(",", NotLayouts ?? Array.Empty<string>()) +
            (Names is null ? "" : "|names:" + NameMap.Stamp(Names)) +
            (LabelRead is null ? "" : "|labels:" + ZaldaRen.DocumentEngine.LabelRead.Stamp(LabelRead)) +
            (Dates is null ? "" : "|dates:" + DateReading.Stamp(Dates)) +
            (Convention is null ? "" : "|convention:" + ValueConvention.Stamp(Convention)) +
            (Identity is null ? "" : "|identity:" + IdentityRead.Stamp(Identity)) +
            (Blank is null ? "" : "|blank:" + BlankRule.Stamp(Blank)) +
            (Fact is null ? "" : "|fact:" + DocumentFactRule.Stamp(Fact));
    }

    internal static ScalarRecipeOperation Trim() => new("trim");
    internal static ScalarRecipeOperation TrimTrailingPunctuation() => new("trim-right", ".,;:");

    /// <summary>
    /// Separators are trimmed from each end with its own set, left then right.
    /// </summary>
    internal static ScalarRecipeOperation[] TrimSeparators() =>
        new ScalarRecipeOperation[] { new("trim-left", LeadingSeparators), new("trim-right", TrailingSeparators) };

    /// <summary>
    /// Shared across threads, hence a concurrent dictionary keyed by the pair of tallies.
    /// </summary>
    private static readonly ConcurrentDictionary<(int Wrong, int Answered), double> Bounds = new();

    /// <summary>
    /// Each pair maps a letter or mark that scans like a digit to that digit, for instance "O" and
    /// "D" to "0".
    /// </summary>
    private static readonly (string From, string To)[] Confusables =
    {
        ("O", "0"), ("o", "0"), ("D", "0"),
        ("l", "1"), ("I", "1"), ("|", "1"),
        ("S", "5"), ("B", "8"), ("Z", "2"), ("G", "6"),
    };

    /// <summary>The recipe box the search's every recipe reads, and what the score built
    /// on it means: whole page.</summary>
    private static readonly ScalarRecipeBox Everything = new(0.0, 0.0, 1.0, 1.0);

    /// <summary>The recipe interpreter's live source revision — what every recipe actually executes
    /// against, folded into search-run integrity so a revision change never reads as stale.</summary>
    private static readonly string LearnerBuild = typeof(RuleSearch).Assembly.ManifestModule.ModuleVersionId.ToString("N");

    /// <summary>
    /// One candidate's verdicts, values and raw readings, with one slot per example in the same
    /// order as the examples.
    /// </summary>
    private sealed class Scored
    {
        internal int Right;
        internal int Wrong;
        internal int Seeds;
        internal int Declined;
        internal bool Held;

        public Scored(Candidate candidate, int examples)
        {
            Candidate = candidate;
            Verdicts = new Verdict?[examples];
            Values = new string[examples];
            Raw = new string[examples];
        }

        internal Candidate Candidate { get; }
        internal Verdict?[] Verdicts { get; }
        internal string[] Values { get; }
        internal string[] Raw { get; }

        internal int Score => RuleSearch.Score(Right, Wrong);

        /// <summary>A prior run's judgments to copy where this run's cleanup matches them
        /// exactly; corrections and first judgments still reach the model to be answered.</summary>
        internal JudgedCandidate? Remembered { get; set; }

        /// <summary>The run's own tally of judgments copied and judgments paid — the same
        /// thirty copied are not thirty passes, and the average says how long one took.</summary>
        internal JudgmentTally? Tally { get; set; }

        /// <summary>A remembered judgment is copied where one exists for the example; any
        /// other example is judged afresh.</summary>
        internal void Judge(int index, SearchExample example, string kind, AnswerForm form)
        {
            // An example already judged this run is never judged or counted twice, so Right,
            // Wrong, Seeds and Declined stay one per example even when Judge is called again for
            // the same index.
            if (Verdicts[index] is not null) return;
            var remembered = Remembered;
            Verdict verdict;
            string value;
            string raw;
            // '?' marks an example the prior run never judged; only a real letter is copied, so a
            // remembered run can never overwrite a fresh judgment with an empty one.
            if (remembered is not null && remembered.Verdicts[index] != '?')
            {
                verdict = remembered.Verdicts[index] switch
                {
                    'R' => Verdict.Right,
                    'W' => Verdict.Wrong,
                    _ => Verdict.Declined,
                };
                value = remembered.Values[index];
                // Older judgment files carry no Raw when every raw reading equalled its value, so
                // the value stands in for the raw text.
                raw = remembered.Raw is null ? remembered.Values[index] : remembered.Raw[index];
                var memory = Tally;
                // Interlocked because one tally may be shared by candidates judged in parallel;
                // the counts are only incremented, never reset here.
                if (memory is not null) Interlocked.Increment(ref memory.Remembered);
            }
            else
            {
                (verdict, value, raw) = JudgeRead(Candidate, example, kind, form);
                var memory = Tally;
                if (memory is not null) Interlocked.Increment(ref memory.Judged);
            }
            // Held is overwritten by each judged example, so it reflects the last one judged.
            Held = example.Held;
            // The seed's own reading reaches Score as Seed, so that copies of the same
            // reading cannot win by reproduction.
            if (verdict == Verdict.Right && index == Candidate.Seed) verdict = Verdict.Seed;
            Values[index] = value;
            Raw[index] = raw;
            Verdicts[index] = verdict;
            switch (verdict)
            {
                case Verdict.Right: Right++; break;
                case Verdict.Wrong: Wrong++; break;
                case Verdict.Seed: Seeds++; break;
                default: Declined++; break;
            }
        }

        /// <summary>What this run's judging of the candidate amounts to, for a judgment file.</summary>
        internal JudgedCandidate Judgments()
        {
            int count = Verdicts.Length;
            char[] letters = new char[count];
            string[] values = new string[count];
            string[] raw = new string[count];
            for (int i = 0; i < count; i++)
            {
                if (Verdicts[i] is Verdict verdict)
                {
                    // Seed is written back as 'R', so the file records the plain judgment and the
                    // seed demotion is reapplied on reading, from the candidate's own Seed.
                    letters[i] = verdict is Verdict.Right or Verdict.Seed ? 'R' : verdict == Verdict.Wrong ? 'W' : 'D';
                    values[i] = Values[i];
                    raw[i] = Raw[i];
                }
                else if (Remembered is { } remembered && remembered.Verdicts[i] != '?')
                {
                    letters[i] = remembered.Verdicts[i];
                    values[i] = remembered.Values[i];
                    raw[i] = remembered.Raw is null ? remembered.Values[i] : remembered.Raw[i];
                }
                else letters[i] = '?';
            }
            // Raw is dropped from the file when it matches the values at every index, which is the
            // case the null Raw fallbacks above read back.
            bool differs = Enumerable.Range(0, count).Any(index => raw[index] != values[index]);
            // Judgments are filed under a hash of the candidate's Key, so any change to a recipe,
            // layout, page or attached spec gives a new key and no prior judgments are reused.
            return new JudgedCandidate(ShortHash(Candidate.Key), new string(letters), values, differs ? raw : null);
        }
    }

    internal sealed class JudgmentTally
    {
        internal long Judged;
        internal long Remembered;
    }

    internal sealed record IntakeAnswer(string Value, SearchedRule Rule, PageResult Page, IReadOnlyList<ScalarRecipeSpan>? Spans);

    /// <summary>Ticks from another thread and tells this one where it must stop — the pass
    /// stops between examples, never inside one, so what it leaves holds copies everything
    /// else reads, and what it does not has nothing in it.</summary>
    private sealed class YieldWatch
    {
        /// <summary>Coalesces the forwarder's row-by-row polling under a parallel pass.</summary>
        private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);

        private Func<bool>? _yield;
        private readonly object _gate = new();
        private readonly Stopwatch _since = Stopwatch.StartNew();
        private volatile bool _stopped;

        public YieldWatch(Func<bool>? @yield) => this._yield = @yield;

        internal bool Stopped => this._stopped;

        /// <summary>Polls now — for a check at a seam of the pass rather than inside one.</summary>
        internal bool Now()
        {
            if (this._yield is null) return false;
            lock (this._gate)
            {
                // The callback is not asked again once stopped, so a true answer latches even if
                // the callback would later return false.
                if (!this._stopped && this._yield()) this._stopped = true;
                // Restarting here means a forced poll also resets the interval, so a Stopping call
                // just after Now does not call the callback a second time.
                this._since.Restart();
                return this._stopped;
            }
        }

        internal bool Stopping()
        {
            // Fast path without the lock: once stopped, the answer never changes, so later callers
            // return true without taking the gate or calling the callback again.
            if (this._yield is null || this._stopped) return this._stopped;
            lock (this._gate)
            {
                // Re-checked under the lock because another thread may have stopped the watch or
                // polled within the interval while this one waited; in that case the callback is
                // not called again.
                if (this._stopped || this._since.Elapsed < Interval) return this._stopped;
                if (this._yield()) this._stopped = true;
                this._since.Restart();
                return this._stopped;
            }
        }
    }
}
