/*
 * Carries a measurement of list-on-page checks: a document count, the verdicts with text on how
 * they were measured, and optional agreement verdicts between lists with their own measure text.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record ListOnPageMeasurement(int Documents, IReadOnlyList<ListOnPageVerdict> Verdicts, string Measures)
{
    /// <summary>
    /// Empty unless set by an initializer, so a measurement without agreement leaves it out.
    /// </summary>
    public IReadOnlyList<ListAgreementVerdict> Agreement { get; init; } = [];

    public string AgreementMeasures { get; init; } =
        "Each field two lists write, on its confirmed answers, by the export measure (AnswerComparison.SameValue). Own is the field's reading through its own list; keyed is what the other field's list writes from that field's reading as it shipped. Disagree counts answers where they name different entries; ownRight and keyedRight say which was right there. Held back is the validation and test slices, which chose and judged the setting.";
}
