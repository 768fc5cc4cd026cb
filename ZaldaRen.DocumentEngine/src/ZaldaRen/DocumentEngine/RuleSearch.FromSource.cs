namespace ZaldaRen.DocumentEngine;

internal static partial class RuleSearch
{
    /// <summary>
    /// The candidate that reads <paramref name="source"/> in place of <paramref name="parent"/>'s
    /// recipe, its description followed by what the cut does; an empty cut note keeps the
    /// parent's description as it is.
    /// </summary>
    private static Candidate FromSource(ScalarRecipeSource source, string per, Candidate parent) =>
        parent with
        {
            Recipe = Recipe(source),
            Description = per.Length == 0 ? parent.Description : parent.Description + ", " + per,
        };
}
