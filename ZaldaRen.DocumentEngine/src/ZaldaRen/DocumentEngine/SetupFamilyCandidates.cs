
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Which setup families travel together as candidates for one document type. At most
/// <see cref="Max"/> come along.
/// </summary>
internal static class SetupFamilyCandidates
{
    internal const int Max = 3;

    /// <summary>
    /// A family whose name matches the type name wins outright when the match is certain, or when
    /// at least half of the sample pages print its name in their first source block. Otherwise the
    /// library's families are ranked by how many of those first blocks print their name, keeping
    /// only those printed by at least half. The leading family's neighbours are then added when the
    /// pages make them plausible.
    /// </summary>
    internal static IReadOnlyList<SetupSchemaLibrary.Family> For(string typeName, IReadOnlyList<string> sampleTexts)
    {
        // Each head is the first source block's words joined by single spaces and padded with a
        // space at both ends, so a later " name " search matches whole words only; a page with no
        // blocks gives "  ", which matches nothing.
        var heads = sampleTexts.Select(text => " " + string.Join(' ', SetupSchemaAlignment.Words(SetupSchemaCoverage.SourceBlocks(text).FirstOrDefault() ?? "")) + " ").ToArray();

        var named = SetupSchemaAlignment.NameMatch(typeName);
        // With no sample pages, heads.Length is zero and 0 * 2 >= 0 holds, so any matched family
        // wins.
        if (named.Family is { } named_found && (named.Exact || Printed(named_found, heads) * 2 >= heads.Length))
            return new[] { named_found };

        var ranked = SetupSchemaLibrary.Families.Select(family => (family, Printed(family, heads)))
            .Where(item => item.Item2 > 0 && item.Item2 * 2 >= heads.Length)
            .OrderByDescending(item => item.Item2)
            .Select(item => item.Item1).ToList();

        if (ranked.Count > 0)
            ranked.AddRange(Plausible(Neighbours(ranked[0].DistinguishFrom).Select(SetupSchemaAlignment.DecisiveFamily).OfType<SetupSchemaLibrary.Family>(), sampleTexts));

        // Distinct drops a neighbour already ranked before Take caps the list, so the leading
        // family always stays first.
        return ranked.Distinct().Take(Max).ToList();
    }

    /// <summary>
    /// A family is plausible when its name, or the names of at least two of its roles, are printed
    /// by at least half of the sample pages.
    /// </summary>
    internal static IReadOnlyList<SetupSchemaLibrary.Family> Plausible(IEnumerable<SetupSchemaLibrary.Family> families, IReadOnlyList<string> sampleTexts)
    {
        string[] texts = sampleTexts.Select(text => " " + string.Join(' ', SetupSchemaAlignment.Words(text)) + " ").ToArray();
        bool WellNamed(IReadOnlyList<string> words) =>
            words.Count > 0 && texts.Length > 0 &&
            texts.Count(text => text.Contains(" " + string.Join(' ', words) + " ", StringComparison.Ordinal)) * 2 >= texts.Length;
        return families.Where(family => WellNamed(SetupSchemaAlignment.Words(family.Id.Replace('-', ' '))) ||
            family.Roles.Select(role => SetupSchemaAlignment.Words(role.Name)).Count(WellNamed) >= 2).ToList();
    }

    private static int Printed(SetupSchemaLibrary.Family family, IReadOnlyList<string> heads)
    {
        var words = string.Join(' ', SetupSchemaAlignment.Words(family.Id.Replace('-', ' ')));
        // A family id with no words is never counted as printed.
        return words.Length == 0 ? 0 : heads.Count(head => head.Contains(" " + words + " ", StringComparison.Ordinal));
    }

    /// <summary>
    /// A contrast written as "Not an X or Y" names the family's neighbours: the first sentence is
    /// taken, the "Not" lead-in stripped, and the rest split on "or", "and" and commas.
    /// </summary>
    internal static IEnumerable<string> Neighbours(string distinguishFrom)
    {
        // Only text before the first full stop counts; an empty string yields no neighbours.
        var text = distinguishFrom.Split('.')[0];
        // "Not an " is tried before "Not a " and "Not ", so "Not an invoice" loses the article
        // instead of leaving "an invoice".
        foreach (var prefix in new[] { "Not an ", "Not a ", "Not " })
            if (text.StartsWith(prefix, StringComparison.Ordinal)) { text = text[prefix.Length..]; break; }
        return text.Replace(" or ", ",", StringComparison.Ordinal).Replace(" and ", ",", StringComparison.Ordinal)
            .Split(',').Select(part => part.Trim()).Where(part => part.Length > 0);
    }
}
