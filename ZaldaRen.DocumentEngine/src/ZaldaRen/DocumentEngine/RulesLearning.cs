namespace ZaldaRen.DocumentEngine;

/// <summary>What the suggestion list's learning still owes a suggestion.</summary>
internal static class RulesLearning
{
    /// <summary>A document-type suggestion whose proposed name is still a guess waits for its pictures
    /// to be classified; the list holds it back until then.</summary>
    internal static bool NeedsPictureType(JobSuggestion suggestion) =>
        suggestion.Kind == "document-type" && suggestion.ProposedLabelIsGuess;
}
