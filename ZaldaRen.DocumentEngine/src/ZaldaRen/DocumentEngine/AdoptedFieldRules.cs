using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>The rule tables this engine adopts for one field kind.</summary>
internal sealed record AdoptedFieldRules(IReadOnlyList<SearchedRule> Rules, string Kind)
{
    /// <summary>Which search algorithm produced these rules (<see cref="RuleSearch.AlgorithmFor"/> for this kind when the entry
    /// was built). Stale whenever it isn't <see cref="RuleSearch.AlgorithmFor"/>'s answer for this build.</summary>
    public int Algorithm { get; init; } = RuleSearch.AlgorithmFor(Kind);

    /// <summary>
    /// Derived on every read and never serialized, so a rule table goes stale as soon as
    /// RuleSearch.AlgorithmFor answers differently for this Kind. The initializer on Algorithm runs
    /// at construction, and a deserialized value then overwrites it. An entry whose JSON lacks
    /// Algorithm therefore takes this build's value and counts as current.
    /// </summary>
    [JsonIgnore]
    public bool Current => Algorithm == RuleSearch.AlgorithmFor(Kind);

    /// <summary>What shape this field's reading has.</summary>
    public FieldShape Shape { get; init; }

    /// <summary>The form the answer for this field is written in.</summary>
    public AnswerForm Form { get; init; }

    /// <summary>The field's reading may need repair before it matches the document's text.</summary>
    public bool Repair { get; init; }

    /// <summary>A calculated field — its value is derived from the document rather than printed in it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Held { get; init; }

    /// <summary>What a tape printed the field as, written out — "FINISH", "PRINCIPAL DUE", "FRT". A column's label.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string> Labels { get; init; }

    /// <summary>Another spelling of the field's own value, seen written beside it.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string> Spellings { get; init; }

    /// <summary>The input form flattens this field's internal blanks to underscores — an account or routing number, a code.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Spaced { get; init; }

    /// <summary>The reader's surviving form rewrite for this field, or null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReaderRewrite Reader { get; init; }

    /// <summary>The last-in-pattern guard, if a search settled one.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ShapeGuard Guard { get; init; }

    /// <summary>The table-shape affix rewrite, if a search settled one.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AffixRewrite Affix { get; init; }

    /// <summary>The ANCHOR + next-token rewrite, if a search settled one.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FormRewrite Rewrite { get; init; }

    /// <summary>The echo-copy description, if a search settled one.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FieldEcho Echo { get; init; }

    /// <summary>
    /// True when the entry has anything that can change a reading: a rule table or any one settled
    /// rewrite, guard or echo. It is not persisted, because it is recomputed from those members.
    /// The ungated path in WinsWith asks for Rules.Count &gt; 0 instead, so an entry that acts only
    /// through a rewrite can win only when a gate is set.
    /// </summary>
    [JsonIgnore]
    public bool Acts => Rules.Count > 0 || Reader != null || Guard != null || Affix != null || Rewrite != null || Echo != null;

    /// <summary>Distinct documents this field's evidence rules were built from.</summary>
    public int Examples { get; init; }

    /// <summary>What the evidence searches scored across every rule they proposed.</summary>
    public RuleTally Search { get; init; } = RuleTally.Zero;

    /// <summary>What this field's evidence rules got right and wrong on the held-back rows.</summary>
    public RuleTally HeldBack { get; init; } = RuleTally.Zero;

    /// <summary>What the MODEL gave on the same rows, scored the same way, so the evidence rules can be compared against it.</summary>
    public RuleTally ModelOnAnswered { get; init; } = RuleTally.Zero;

    /// <summary>What the model's value for this field scored on the held-back rows.</summary>
    public RuleTally ModelHeldBack { get; init; } = RuleTally.Zero;

    /// <summary>How many recorded disagreements there were.</summary>
    public int Disagreed { get; init; }

    /// <summary>Documents-only checks the search replayed that passed.</summary>
    public int ChecksPassed { get; init; }

    /// <summary>See <see cref="ChecksPassed"/>; the checks that failed.</summary>
    public int ChecksFailed { get; init; }

    /// <summary>The wording under which the search ran. Recorded so a report can say which contract a measurement is from.</summary>
    public string SearchedAt { get; init; } = "";

    /// <summary>What the inherited rules scored on earlier periods. Recorded.</summary>
    public RuleTally Inherited { get; init; } = RuleTally.Zero;

    /// <summary>The model's tally on the same inherited documents. Recorded.</summary>
    public RuleTally InheritedModel { get; init; } = RuleTally.Zero;
    /// <summary>A gate the repository settled for this field. When set, it decides whether the field's rules win.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FieldGate Gate { get; init; }
    /// <summary>Shrunk hit rate over the held-back examples only (beta(1,1)). Reported, not gated.</summary>
    public double Confidence => Math.Round((HeldBack.Right + 1d) / (HeldBack.Right + HeldBack.Wrong + 2d), 4);

    /// <summary>The score the failed documents-only checks cost.</summary>
    public int ChecksScore => RuleSearch.Score(0, ChecksFailed);

    /// <summary>Would this rule win its shootout against doing nothing, at the precision floor (3 held-back evidence rows)?</summary>
    public bool Wins => WinsWith(3);

    /// <summary>Whether this rule's amount is worth its score. With a gate, the gate must license the rule and any failed
    /// check must be outweighed by the gate rule's score. Without one, the rules must have answered enough held-back rows and
    /// outscore both doing nothing and the model.</summary>
    public bool WinsWith(int minimumHeldBackAnswered)
    {
        // THE GATE IS THE DECISION when it speaks.
        FieldGate gate = Gate;
        // With a gate present, its verdict replaces every other test: the held-back floor, the
        // model comparison and the assured-score checks are all skipped. Acts stands in for the
        // non-empty rule list, so a field that has only a rewrite, guard, affix, echo or reader
        // can still win here. Failed checks do not veto on their own. They only need the gate
        // rule's score to exceed their cost, since ChecksScore is the score of zero right and
        // ChecksFailed wrong.
        if (gate != null)
            return Acts && gate.Licensed && (ChecksFailed == 0 || gate.Rule.Score + ChecksScore > 0);
        // checks align with the verdict: a held-back verdict must be
        // bought with at least the score of the held-back checks cost, and any documents-only check must settle clean.
        return Rules.Count > 0 && HeldBack.Right + HeldBack.Wrong >= minimumHeldBackAnswered && HeldBack.Score + ChecksScore > 0
            // the rule must clear the model's own yardstick or the model keeps the value path.
            && HeldBack.Score + ChecksScore >= ModelOnAnswered.Score
            && AssuredOverNothing
            && AssuredOverReader;
    }

    /// <summary>The held-back tally's assured score, with the checks' cost, is above zero.</summary>
    public bool AssuredOverNothing => RuleSearch.AssuredScore(HeldBack) + ChecksScore > 0d;

    /// <summary>
    /// The model's assured score on the answered rows is the bar here. A tie passes (&gt;=), unlike
    /// AssuredOverNothing, which needs strictly more than zero. WinsWith applies both tests only
    /// when no gate is set.
    /// </summary>
    public bool AssuredOverReader => RuleSearch.AssuredScore(HeldBack) + ChecksScore >= RuleSearch.AssuredScore(ModelOnAnswered);
}
