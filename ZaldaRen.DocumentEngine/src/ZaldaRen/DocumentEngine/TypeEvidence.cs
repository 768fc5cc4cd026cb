using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A job's measured type evidence: the knowledge learned from its confirmed documents, the
/// measurement that licensed its signals, and the (signal, type) pairs in force. A page is
/// answered only when the in-force signals agree; the case route, when set, is consulted first.
/// </summary>
internal sealed class TypeEvidence
{
    private readonly TypeEvidenceLearning.Knowledge? _knowledge;
    private readonly IReadOnlySet<(string, string)> _inForce;

    internal TypeEvidence(TypeEvidenceLearning.Knowledge? knowledge, TypeEvidenceMeasurement? measurement,
        IReadOnlySet<(string, string)> inForce)
    {
        _knowledge = knowledge;
        Measurement = measurement;
        _inForce = inForce;
    }

    internal TypeEvidenceMeasurement? Measurement { get; }

    internal CaseRoute? CaseRoute { get; init; }

    /// <summary>Evidence that only the case route answers: no measured signal is in force.</summary>
    internal static TypeEvidence ForCaseRoute(CaseRoute route) =>
        new(null, null, new HashSet<(string, string)>()) { CaseRoute = route };

    /// <summary>
    /// The in-force signals' answer for the page, as the replay applied them, or null when no
    /// in-force signal speaks, they disagree, or the change rules hold the answer.
    /// </summary>
    internal DocumentTypeSuggestion? Suggest(DocumentResult document, JsonSerializerOptions json)
    {
        if (InForceAnswer(document, json, decide: true) is not { } said) return null;
        return new DocumentTypeSuggestion(said.Type,
            said.Similarity > 0 ? said.Similarity : TypeEvidenceLearning.DecisiveShare,
            said.Support, said.Cues, said.Reason);
    }

    /// <summary>
    /// Whether the evidence itself reads the page as the type it already has: the case route
    /// names it, or the in-force signals, read before the change rules, agree on it.
    /// </summary>
    internal bool Supports(DocumentResult document, JsonSerializerOptions json) =>
        CaseRoute?.Suggest(document)?.SuggestedType.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase) == true
        || InForceAnswer(document, json, decide: false)?.Type.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase) == true;

    private TypeEvidenceLearning.Answer? InForceAnswer(DocumentResult document, JsonSerializerOptions json, bool decide)
    {
        if (_knowledge is null || _inForce.Count == 0) return null;
        var knowledge = _knowledge;
        var page = TypeEvidenceLearning.Page.Of(document, json);
        var current = new TypeEvidenceLearning.Current(document.DocumentType, document.DocumentTypeConfidence, true);
        TypeEvidenceLearning.Answer? Ruled(TypeEvidenceLearning.Answer? answer) =>
            decide ? knowledge.Decide(answer, current, page) : answer;
        var answers = new List<TypeEvidenceLearning.Answer?>
        {
            Ruled(knowledge.Sender(page)),
            TypeEvidenceLearning.AtAdoptedBar(_inForce, Ruled(knowledge.Neighbour(page))),
            decide ? knowledge.Proved(page, current) : knowledge.ProvedOn(page).FirstOrDefault(),
        };
        answers.AddRange(knowledge.Phrases(page).Select(Ruled));
        answers.AddRange(knowledge.PageCues(page).Select(Ruled));
        return TypeEvidenceLearning.Combine(_inForce, [.. answers]);
    }
}
