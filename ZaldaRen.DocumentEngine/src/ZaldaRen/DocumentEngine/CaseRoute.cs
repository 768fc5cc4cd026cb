
namespace ZaldaRen.DocumentEngine;

/// <summary>The learner's route on one job: the types, gaps and fields it has
/// learned, spoken only where they clear their bars.</summary>
internal sealed class CaseRoute(
    CaseLearner? types,
    CaseGapLearner? gaps,
    int answers,
    IReadOnlyDictionary<(string, string), (CaseValueLearner Values, bool Literal)>? fields = null,
    IReadOnlyDictionary<(string, string), CaseFieldJudge>? judges = null,
    IReadOnlyDictionary<(string, string), (IReadOnlySet<string> Published, Func<string, string> Onto)>? held = null)
{
    internal const double SuggestFrom = 0.6;
    internal const int TrainsFrom = 6;
    private const double OverrulesLayoutFrom = 0.9;
    internal const string GapReasonPrefix = "The case learner read this gap as ";

    /// <summary>Whether an "asked:right" stamp clears the bar: asked often
    /// enough to train from, or right at least twelve times.</summary>
    internal static bool CanEarn(string stamp)
    {
        var counts = stamp.Split(':');
        // A stamp with fewer than two parts or a part that is not an integer never clears; extra
        // parts are ignored. For example "6:0" and "3:12" clear, "5:11" does not.
        return counts.Length >= 2
            && int.TryParse(counts[0], out var asked) && int.TryParse(counts[1], out var right)
            && (asked >= TrainsFrom || right >= 12);
    }

    /// <summary>Whether the type learner trusts at least one of its types
    /// enough to suggest it.</summary>
    public bool AnswersTypes => types is not null && types.Types.Any(type => types.Trust(type) >= SuggestFrom);
    public bool AnswersGaps => gaps is not null;

    /// <summary>Whether the route holds learned field values or field judges.</summary>
    public bool AnswersFields => Fields is { Count: > 0 } || Judges is { Count: > 0 };

    /// <summary>False means none of the learned answers speaks and every page
    /// keeps the deterministic plan as-is.</summary>
    public bool SaysAnything => AnswersTypes || AnswersGaps || AnswersFields;

    public int Answers { get; } = answers;
    public CaseLearner? TypeLearner => types;
    public CaseGapLearner? GapLearner => gaps;
    public IReadOnlyDictionary<(string, string), (CaseValueLearner Values, bool Literal)>? Fields { get; } = fields;
    public IReadOnlyDictionary<(string, string), CaseFieldJudge>? Judges { get; } = judges;

    /// <summary>The published lists per (type, field), so a learner only names
    /// a value the list itself holds.</summary>
    public IReadOnlyDictionary<(string, string), (IReadOnlySet<string> Published, Func<string, string> Onto)>? Held { get; } = held;

    /// <summary>The measures an inheriting lane holds for the carried-forward
    /// state; carried along by <see cref="OverInherited"/>.</summary>
    internal CaseInheritedOnJob? InheritedOnJob { get; init; }

    /// <summary>What the held list makes of a reading: its mapped form where the
    /// list publishes it, null to refuse it, and the reading itself where the
    /// field has no list.</summary>
    private string? OnList(string type, string field, string? value)
    {
        if (value is not null && Held is not null
            && Held.TryGetValue((type, field), out var view))
        {
            // Membership is checked on the exact value, and a published value may be mapped onto
            // another form.
            return view.Published.Contains(value) ? view.Onto(value) : null;
        }
        return value;
    }

    /// <summary>The learner's reading of one document as a type suggestion, or
    /// null where its trust is below the bar, or where it contradicts a type the
    /// learner knows without clearing the retype bar.</summary>
    public DocumentTypeSuggestion? Suggest(DocumentResult document)
    {
        if (types is null) return null;
        var answer = types.Answer(new CaseDocument(document.Id, [.. document.Pages.Select(CasePages.Of)]));
        // The suggestion trusts no more than the reading's confidence and the
        // learner's measured trust in the type it names.
        var trust = Math.Min(answer.Confidence, types.Trust(answer.Type));
        // Types compare case-insensitively, so a difference only in case is neither a
        // contradiction nor a change.
        var contradicts = !string.Equals(answer.Type, document.DocumentType, StringComparison.OrdinalIgnoreCase)
            && types.Types.Contains(document.DocumentType, StringComparer.OrdinalIgnoreCase);
        // A retype against a type the learner knows needs the stricter retype bar on the raw
        // confidence, not only the trust floor of 0.6.
        if (trust < SuggestFrom || (contradicts && !types.RetypeBar.Allows(answer.Confidence))) return null;
        return new DocumentTypeSuggestion(
            answer.Type, trust, Answers, answer.Why,
            $"The case learner read this as {answer.Type}: {string.Join(", ", answer.Why)}.");
    }

    /// <summary>Whether the learner overrules a type read by layout: an
    /// unverified, unauthorized type at no more than half confidence, where the
    /// learner confidently reads another type it trusts.</summary>
    public bool OverrulesLayout(DocumentResult document)
    {
        // Only a layout-read type at 0.5 confidence or less, neither verified nor authorized, can
        // be overruled; source null counts as not layout.
        if (types is null || document.DocumentTypeVerified
            || document.DocumentTypeTrust == DocumentTypeTrustLevel.AuthorizedLearned
            || !(document.DocumentTypeSource ?? "").StartsWith("layout", StringComparison.Ordinal)
            || document.DocumentTypeConfidence > 0.5) return false;
        var answer = types.Answer(new CaseDocument(document.Id, [.. document.Pages.Select(CasePages.Of)]));
        // Overruling needs 0.9 confidence on the answer and 0.6 trust in its type, and never names
        // the type already read.
        return answer.Confidence >= OverrulesLayoutFrom
            && types.Trust(answer.Type) >= SuggestFrom
            && !string.Equals(answer.Type, document.DocumentType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The route's fields spoken where the trained row has them: a
    /// judge's verdict, a blank where the learned values find nothing on the
    /// page, or a learned or mapped value the held list accepts. Verified and
    /// rule-answered fields stay as they are.</summary>
    public DocumentResult WithFields(DocumentResult document)
    {
        if (!AnswersFields || document.Fields.Count == 0) return document;
        CaseDocument? read = null;
        var changed = false;
        var fields = document.Fields.Select(field =>
        {
            // A sender-verified value is their answer; a rule answer already
            // decided.
            if (field.Verified || IntakeRuleStep.IsRuleAnswer(field)) return field;
            read ??= new CaseDocument(document.Id, [.. document.Pages.Select(CasePages.Of)]);
            if (Judges?.TryGetValue((document.DocumentType, field.Name), out var judge) == true)
            {
                var (verdict, blanks) = judge.Decide(read, field.Value);
                // A blank is skipped where a lookup delivered the value or the held list publishes
                // it, so list answers survive the judge.
                if (blanks && !ListDelivered(field)
                    && !Listed(document.DocumentType, field.Name, field.Value))
                {
                    // The judge blanks the value and neither a lookup nor the
                    // list delivered it: keep only the other reading it allows.
                    changed = true;
                    // With no other reading kept, the field is written empty.
                    return Answered(field, OtherReadingKept(field, other => judge.Decide(read, other)) ?? "");
                }
                // The verdict still passes the held list; a refused or empty verdict falls through
                // to the learned values below.
                var spoken = OnList(document.DocumentType, field.Name, verdict);
                if (spoken is { Length: > 0 } && !string.Equals(spoken, field.Value, StringComparison.Ordinal))
                {
                    changed = true;
                    return Answered(field, spoken);
                }
            }
            if (Fields is null || !Fields.TryGetValue((document.DocumentType, field.Name), out var memory)) return field;
            // A held-list field already matching its list is left alone.
            if (!ListDelivered(field) && !Listed(document.DocumentType, field.Name, field.Value)
                && memory.Values.Blanks(read, field.Value))
            {
                // Nothing on this page reads as the learned values want: keep
                // only an other reading they do not blank.
                changed = true;
                return Answered(field, OtherReadingKept(
                    field, other => (other, memory.Values.Blanks(read, other))) ?? "");
            }
            // A literal field maps the present value as-is; otherwise the learner answers from the
            // page.
            var spoke = !memory.Literal
                ? memory.Values.Answer(read, field.Value).Value
                : memory.Values.Mapped(field.Value) ?? "";
            // A value the held list refuses becomes empty, which leaves the field unchanged rather
            // than blanking it.
            var better = OnList(document.DocumentType, field.Name, spoke) ?? "";
            if (better.Length == 0 || string.Equals(better, field.Value, StringComparison.Ordinal)) return field;
            changed = true;
            // A literal read is never marked by the sender; a learned answer is
            // where the page itself signs it.
            return Answered(field, better, !memory.Literal && memory.Values.SignedBy(read, better));
        }).ToList();
        // The same document instance comes back when no field changed.
        return changed ? document with { Fields = fields } : document;
    }

    /// <summary>Whether the held list already publishes the field's value.</summary>
    private bool Listed(string type, string field, string? value)
        => value is { Length: > 0 } && Held is not null
           && Held.TryGetValue((type, field), out var view) && view.Published.Contains(value.Trim());

    /// <summary>Whether a lookup delivered the value: evidence not blanked on its
    /// matched row, with no choices or with a choice equal to the value.</summary>
    private static bool ListDelivered(FieldResult field)
    {
        // An empty value never counts as delivered.
        var evidence = field.Value.Length > 0 ? field.LookupEvidence : null;
        var delivered = evidence is not null && !evidence.BlankOnMatchedRow;
        // Choices compare trimmed and case-sensitive; a null choice value never matches.
        return delivered && (evidence!.Choices is null or { Count: 0 } ||
                             evidence.Choices.Any(choice => string.Equals(
                                 choice.Value?.Trim(), field.Value.Trim(), StringComparison.Ordinal)));
    }

    /// <summary>The field's other reading as the judge keeps it: null where there
    /// is none, where it equals the route's read, or where the judge writes it
    /// empty; otherwise the judge's wanted value, or the reading itself.</summary>
    internal static string? OtherReadingKept(FieldResult field, Func<string, (string? Wanted, bool EmptyWrite)> judge)
    {
        var route = field.ValueAnsweredBy is not null ? field.RouteAnswer : null;
        if (field.OtherReading?.Value?.Trim() is not { Length: > 0 } other ||
            string.Equals(other, (route?.ValueRead ?? field.Value).Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var (wanted, emptyWrite) = judge(other);
        // An empty write wins over any wanted value; a blank wanted value falls back to the other
        // reading itself.
        return emptyWrite ? null : !string.IsNullOrWhiteSpace(wanted) ? wanted : other;
    }

    private static FieldResult Answered(FieldResult field, string value, bool bySenderMarks = false)
    {
        var route = field.ValueAnsweredBy is not null ? field.RouteAnswer : null;
        return field with
        {
            Value = value,
            CanonicalValue = null,
            Source = "case learner",
            RouteAnswer = new FieldRouteAnswer(value, route?.ValueRead ?? field.Value, route?.SourceRead ?? field.Source, bySenderMarks),
        };
    }

    /// <summary>Whether the learner reads the gaps between pages: only where the
    /// separation mode does not decide the boundaries itself, and no opening
    /// profile says documents start only on openings.</summary>
    public static bool ReadsGaps(string separationMode, string? barcodeText, IReadOnlyList<BoundaryOpeningProfile>? openings)
    {
        if (SeparationMode.DecidesBoundaries(separationMode, barcodeText)) return false;
        // A single profile demanding starts only on openings turns the learner off for every page.
        return openings is null || !openings.Any(profile => profile.StartsOnlyOnOpenings);
    }

    public IReadOnlyList<PageGroup> Regroup(IReadOnlyList<PageGroup> groups)
    {
        // With no gap learner or no groups the grouping comes back as the same instance.
        if (gaps is null || groups.Count == 0) return groups;
        var result = new List<PageGroup>();
        PageResult? previous = null;
        var open = new List<PageResult>();
        var read = new List<CasePage>();
        var confidence = 0.0;
        IReadOnlyList<string> reasons = [];
        void Close()
        {
            // Each closed document takes the confidence and reasons of its opening page, so a
            // document opened mid-group carries the learner's reason.
            if (open.Count > 0) result.Add(new PageGroup([.. open], confidence, reasons));
            open = [];
        }
        foreach (var group in groups)
        {
            for (var i = 0; i < group.Pages.Count; i++)
            {
                var page = group.Pages[i];
                var first = i == 0;
                // The very first page always starts a document; a group's first page whose reasons
                // the pages settled starts one without asking the gap learner.
                var start = previous is null || (first && Settled(group.BoundaryReasons));
                // A boundary a person taught keeps its place; only a boundary
                // nothing settled is left to the learner.
                var local = first ? group.BoundaryReasons : page.BoundaryReasons ?? [];
                var settled = Taught(local);
                IReadOnlyList<string> pageReasons = first ? group.BoundaryReasons : [];
                // A taught boundary keeps exactly what the incoming grouping said: a start on a
                // group's first page, a continuation elsewhere.
                if (settled) start = first;
                else if (!start)
                {
                    // The gap learner sees the previous page, this page and every page read since
                    // the current document opened, with the incoming start as its prior.
                    start = gaps.Answer(new CaseGap(
                        CasePages.Of(previous!), CasePages.Of(page), [.. read]), first).Item1;
                    // A reason is written only where the learner flips the incoming boundary, so
                    // agreeing with it leaves the first page's own reasons in place.
                    if (start != first) pageReasons = [$"{GapReasonPrefix}{(start ? "a new document" : "a continuation")}."];
                }
                if (start)
                {
                    Close();
                    // Only pages of the current document feed the next gap reading.
                    read.Clear();
                    // A group's first page keeps the group's confidence; a start the learner made
                    // mid-group gets 0.82.
                    confidence = first ? group.BoundaryConfidence : 0.82;
                    reasons = pageReasons;
                    open.Add(page with { StartsNewDocument = true, BoundaryConfidence = confidence, BoundaryReasons = [.. pageReasons] });
                }
                else
                {
                    open.Add(page with { StartsNewDocument = false, BoundaryConfidence = 0, BoundaryReasons = [.. pageReasons] });
                }
                read.Add(CasePages.Of(page));
                previous = page;
            }
        }
        Close();
        return result;
    }

    /// <summary>What a boundary's earlier reasons make of a predicted start: a
    /// boundary the learner already flipped reads the other way, a taught
    /// boundary or a settled start has no say, and any other keeps the
    /// prediction.</summary>
    internal static bool? ReadBefore(bool predictedStart, IReadOnlyList<string> reasons)
    {
        // A reason carrying the gap prefix means the learner already flipped this boundary, so the
        // stored outcome is the opposite of what it predicted.
        if (reasons.Any(reason => reason.StartsWith(GapReasonPrefix, StringComparison.Ordinal)))
        {
            return !predictedStart;
        }
        // A settled boundary has no say only over a predicted start; a predicted continuation at a
        // settled boundary still counts.
        if (Taught(reasons) || (predictedStart && Settled(reasons))) return null;
        return predictedStart;
    }

    /// <summary>Wraps this lane's own route over an inherited one: the inherited
    /// type learner serves unless the lane's own types reach it, the inherited
    /// gap learner serves unless the lane's own has earned as much, and fields
    /// are served as <see cref="Served{T}"/> decides.</summary>
    internal static CaseRoute OverInherited(CaseRoute own, CaseRoute inherited)
    {
        var onJob = own.InheritedOnJob;
        // The carried type learner serves unless the lane's own reaches it; with no carried
        // learner the lane's own serves, even when null.
        var types = inherited.TypeLearner is { } theirs && !OwnTypesReach(own.TypeLearner, theirs, onJob?.Types)
            ? theirs : own.TypeLearner;
        // The carried gap learner serves when the lane has none, or when the lane's own has earned
        // less than the carried learner or less than the gap score this job holds for it; ties go
        // to the lane's own.
        var gaps = inherited.GapLearner is { } theirGaps && (own.GapLearner is not { } mine
            || mine.Earned < theirGaps.Earned || mine.Earned < (onJob?.Gaps ?? 0)) ? theirGaps : own.GapLearner;
        return new CaseRoute(types, gaps, own.Answers,
            Served(own.Fields, inherited.Fields, onJob?.Fields),
            Served(own.Judges, inherited.Judges, onJob?.Judges), Served(own.Held, inherited.Held, null, true))
            { InheritedOnJob = onJob };
    }

    /// <summary>Serves the carried entries not set aside by their measure, then
    /// the lane's own where the carried route lacks the (type, field), where the
    /// measure names the lane's own, or always with
    /// <paramref name="ownAlways"/>.</summary>
    private static Dictionary<(string, string), T> Served<T>(
        IReadOnlyDictionary<(string, string), T>? mine, IReadOnlyDictionary<(string, string), T>? theirs,
        IReadOnlyDictionary<(string, string), InheritedFieldMeasure>? measured, bool ownAlways = false)
    {
        var served = new Dictionary<(string, string), T>();
        foreach (var ((type, field), value) in theirs ?? new Dictionary<(string, string), T>())
        {
            // With no measures at all every carried entry is served; an entry without a measure is
            // served too, since only SetAside drops it.
            if (measured is null || measured.GetValueOrDefault((type, field))?.Verdict != InheritedFieldVerdict.SetAside)
            {
                served[(type, field)] = value;
            }
        }
        foreach (var (key, value) in mine ?? new Dictionary<(string, string), T>())
        {
            // Own entries overwrite carried ones on the same key, so with ownAlways the lane's
            // held lists always win; otherwise they fill gaps or replace a carried entry whose
            // measure says Own.
            if (ownAlways || theirs?.ContainsKey(key) != true
                || measured?.GetValueOrDefault(key)?.Verdict == InheritedFieldVerdict.Own)
            {
                served[key] = value;
            }
        }
        return served;
    }

    /// <summary>Whether the lane's own types reach the carried-forward learner:
    /// it trusts some type enough to suggest, and every type the carried learner
    /// trusts is its own with at least that trust and at least the score this
    /// job carried for it.</summary>
    private static bool OwnTypesReach(CaseLearner? own, CaseLearner inherited,
        IReadOnlyDictionary<string, double>? inheritedOnJob)
        => own is not null && own.Types.Any(type => own.Trust(type) >= SuggestFrom)
           && inherited.Types.Where(type => inherited.Trust(type) >= SuggestFrom)
               .All(type => own.Types.Contains(type, StringComparer.Ordinal)
                   && own.Trust(type) >= inherited.Trust(type)
                   && own.Trust(type) >= (inheritedOnJob?.GetValueOrDefault(type) ?? 0));

    /// <summary>Whether a boundary was taught: a person corrected or confirmed
    /// it, or the page marks it as continuing or as a start only.</summary>
    private static bool Taught(IReadOnlyList<string> reasons)
        => reasons.Any(reason => reason.Contains("corrected", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("confirmed", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("Continues the document before it", StringComparison.Ordinal)
            || reason.Contains("start only", StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the pages settled the boundary they asked them about.</summary>
    private static bool Settled(IReadOnlyList<string> reasons)
        => reasons.Any(reason => reason.StartsWith("Source ", StringComparison.Ordinal)
            || reason.Contains("page 1", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("barcode", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("sheet", StringComparison.OrdinalIgnoreCase));
}

/// <summary>What an inheriting lane holds for the carried-forward state: the
/// carried type scores and gap score, and each field's and judge's measured
/// verdict.</summary>
internal sealed record CaseInheritedOnJob(
    IReadOnlyDictionary<string, double>? Types, double? Gaps,
    IReadOnlyDictionary<(string, string), InheritedFieldMeasure>? Fields,
    IReadOnlyDictionary<(string, string), InheritedFieldMeasure>? Judges);
