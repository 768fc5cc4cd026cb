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
        if (_knowledge is null || _inForce.Count == 0) return null;
        var page = TypeEvidenceLearning.Page.Of(document, json);
        var current = new TypeEvidenceLearning.Current(document.DocumentType, document.DocumentTypeConfidence, true);
        var answers = new List<TypeEvidenceLearning.Answer?>
        {
            _knowledge.Decide(_knowledge.Sender(page), current, page),
            TypeEvidenceLearning.AtAdoptedBar(_inForce, _knowledge.Decide(_knowledge.Neighbour(page), current, page)),
            _knowledge.Proved(page, current),
        };
        answers.AddRange(_knowledge.Phrases(page).Select(answer => _knowledge.Decide(answer, current, page)));
        answers.AddRange(_knowledge.PageCues(page).Select(answer => _knowledge.Decide(answer, current, page)));
        if (TypeEvidenceLearning.Combine(_inForce, [.. answers]) is not { } said) return null;
        return new DocumentTypeSuggestion(said.Type,
            said.Similarity > 0 ? said.Similarity : TypeEvidenceLearning.DecisiveShare,
            said.Support, said.Cues, said.Reason);
    }
}
