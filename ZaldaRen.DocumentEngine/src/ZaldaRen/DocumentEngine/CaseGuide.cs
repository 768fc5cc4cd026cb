namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The question asked of the model about a learner's document types, and the reading of its
/// answer - the guessing's two ends, kept off the model so both can be
/// tested without one beyond its reply as words.
/// </summary>
/// <remarks>
/// Idea 8, part 4: the clues learning kept are each type's literal words; the model is
/// asked to write the guide a person would use - what a type is and how to tell it from
/// the others - from those clues and a few examples of each type.
/// </remarks>
public static class CaseGuide
{
    /// <summary>Said to the model before the request.</summary>
    public const string System = "An office files its documents into types. You are writing that office's filing guide from what it has actually filed. Be general: describe what kind of document each type is and how to tell it from the others. Don't name companies or people.";

    /// <summary>Examples shown of each type a learner filed.</summary>
    private const int ExamplesPerType = 5;

    /// <summary>
    /// Each example is cut to 450 characters of its first two pages to keep the request short.
    /// </summary>
    private const int ExampleCharacters = 450;
    private const int SignalsPerType = 18;

    /// <summary>One request naming every one of the learner's types, each with its own examples - asked once.</summary>
    public static string Request(CaseLearner learner, IReadOnlyList<CaseDocument> documents, IReadOnlyList<string> answers, int seed = 1)
    {
        var random = new Random(seed);
        List<string> descriptions = [];
        foreach (var type in learner.Types)
        {
            // The answers list is read by position, so it must be as long as documents and in the
            // same order.
            IEnumerable<string> examples = documents
                .Where((_, i) => answers[i] == type)
                .OrderBy(_ => random.Next())
                .Take(ExamplesPerType)
                .ToList()
                .Select((document, i) => $"Example {i + 1}:\n{Excerpt(document)}");
            descriptions.Add($"TYPE {type}\nClues that stood out for this type: {string.Join(", ", learner.StrongestSignals(type, SignalsPerType))}\n{string.Join('\n', examples)}");
        }

        // The closing line asks for 'Name: description', the form Read parses.
        return string.Join("\n\n", descriptions)
            + "\n\nWrite exactly one short paragraph of at most two sentences for each of these types: " + string.Join(", ", learner.Types) + ". Format: 'Name: description'.";
    }

    /// <summary>The reply read into one description per named type.</summary>
    public static Dictionary<string, string> Read(string reply, IEnumerable<string> types)
    {
        var list = types.ToList();
        Dictionary<string, string> described = new(StringComparer.Ordinal);
        // Lines without a colon, or starting with one, are skipped; the text before the first
        // colon is the name.
        foreach (var line in reply.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            // Spaces, asterisks and dashes are trimmed so list or bold markers around a name still
            // match a type.
            var name = line[..colon].Trim(' ', '*', '-');
            // Names match case-insensitively but are stored under the learner's own spelling;
            // unknown names are ignored.
            var type = list.FirstOrDefault(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
            if (type is not null
                && line[(colon + 1)..].Trim() is { Length: > 0 } description)
            {
                // A type named twice keeps its last non-empty description.
                described[type] = description;
            }
        }

        return described;
    }

    private static string Excerpt(CaseDocument document)
    {
        var text = string.Join('\n', document.Pages.Take(2).SelectMany(page => page.Lines).Select(line => line.Text));
        return text.Length > ExampleCharacters ? text[..ExampleCharacters] : text;
    }
}
