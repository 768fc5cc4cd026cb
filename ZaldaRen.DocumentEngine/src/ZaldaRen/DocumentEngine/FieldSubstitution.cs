namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The measure over which a group choosing one value for every document can read — both the compared pair's
/// document carry and the case field's memory and carry share it.
/// </summary>
internal sealed record InheritedFieldMeasure(InheritedFieldVerdict Verdict, int OwnPay, int InheritedPay,
    int TodayPay, int Rows)
{
    /// <summary>
    /// The margin today's reading has to overtake the inherited one by before it is taken as agreeing.
    /// </summary>
    internal const int SetAsideBy = 8;

    /// <summary>
    /// Pays and rows are stored as given whatever the verdict, so a caller can still read the raw
    /// figures behind an Inherited.
    /// </summary>
    internal static InheritedFieldMeasure Of(bool ownChosen, int ownPay, int inheritedPay, int todayPay, int rows)
    {
        // A group's own choice stands only while its pay at least matches the inherited pay, ties
        // included. Without its own choice, today must beat inherited by SetAsideBy, so inherited
        // 10 needs today 18; 17 stays Inherited.
        InheritedFieldVerdict verdict = ownChosen && ownPay >= inheritedPay ? InheritedFieldVerdict.Own
            : !ownChosen && todayPay >= inheritedPay + SetAsideBy ? InheritedFieldVerdict.SetAside
            : InheritedFieldVerdict.Inherited;
        // Inherited covers both a group whose own pay falls short and a today reading that has not
        // cleared the margin.
        return new InheritedFieldMeasure(verdict, ownPay, inheritedPay, todayPay, rows);
    }
}

/// <summary>
/// What the application carried against what it was left with: a value the search remembered that this
/// application in fact carries is right and is what the old captures never did; the one stored with the
/// captures is the document's own and is kept. The carries both paths share still live in the comparison
/// itself, where the pair compares one document's captures with another's.
/// </summary>
internal sealed record CaseFieldExample(SearchExample Example, LearningSlice Slice, string Truth, string Today);

/// <summary>
/// What the search found out about one case field of one document type: the chosen reading is right when the
/// remembered reading over these same cases is, and right when the carry of those cases' own values is,
/// whichever is the judgment that would be correct. The correct one can be neither — a document the cases
/// were not learned from can carry a value none of them carries — which is why the verdict is not always one
/// of the two.
/// </summary>
internal sealed record CaseFieldEvidence(string Type, string Field,
    IReadOnlyList<CaseFieldExample> Examples, Func<string, string, bool> Same, Func<string, string>? Deliver = null)
{
    /// <summary>
    /// The value a reading stands for before a comparison: the reading, or the compatible reading the group
    /// means. The compatibility holds a value to one of the group's own readings so an alien value never
    /// borrows its verdict; what it stands for is what the memory matched on and the search compared.
    /// </summary>
    public string? Through(string? value, IReadOnlySet<string> list) => value is null || Deliver is null ? value
        : list.Contains(value) ? Deliver(value) : null;
}

/// <summary>
/// The capture-less cases the search could not separate, and the disagreements it could: not mistakes, and
/// not the only confusions either, merely the ones which have nothing in the learning that produced them.
/// </summary>
internal sealed record CaseWaiting(int Documents, int Differ, IReadOnlyList<CaseDisagreement> First);
