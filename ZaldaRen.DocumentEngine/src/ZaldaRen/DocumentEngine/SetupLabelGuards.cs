using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal static partial class SetupLabelGuards
{
    internal enum Verdict { Silent, Challenge, Reject }

    internal static Verdict Judge(
        string typeName, SetupSchemaLibrary.Family family,
        SetupSchemaLibrary.Role role, string label)
    {
        var words = LabelWords(label);
        // A label with no non-numeric words cannot be judged, so it is challenged rather than
        // passed.
        if (words.Count == 0) return Verdict.Challenge;
        if (NotWords(role).Overlaps(words)) return Verdict.Reject;
        // A label that names a sibling role is rejected even if it also fits this role.
        if (family.Roles.Any(other => other.Id != role.Id && Names(typeName, other, words)))
            return Verdict.Reject;
        var full = Key(typeName, role.Name, family);
        var specific = full.Where(word => !SetupEssentialFields.GenericWords.Contains(word))
            .ToHashSet(StringComparer.Ordinal);
        if (specific.Count > 0)
            return specific.IsSubsetOf(words) ? Verdict.Silent : Verdict.Challenge;
        // With no specific words, the label stays silent only when it carries
        // the whole key and nothing beyond the role's and the type's own words.
        var wear = SetupSchemaAlignment.Words(role.Name).Concat(SetupSchemaAlignment.Words(typeName))
            .ToHashSet(StringComparer.Ordinal);
        // An empty key is never silent, because an empty set is a subset of any label.
        return full.Count > 0 && full.IsSubsetOf(words) && words.IsSubsetOf(wear)
            ? Verdict.Silent : Verdict.Challenge;
    }

    /// <summary>
    /// The first Tier-1 role whose specific key words the label carries and
    /// which the label passes silently.
    /// </summary>
    internal static SetupSchemaLibrary.Role? CriticalRoleNamed(
        string typeName, SetupSchemaLibrary.Family family, string label)
    {
        var words = LabelWords(label);
        return family.Roles.Where(role => role.Tier == 1).FirstOrDefault(role =>
        {
            var key = Key(typeName, role.Name, family)
                .Where(word => !SetupEssentialFields.GenericWords.Contains(word)).ToHashSet(StringComparer.Ordinal);
            // The key must be non-empty here; otherwise the subset test would pass for any label.
            return key.Count > 0 && key.IsSubsetOf(words)
                && Judge(typeName, family, role, label) == Verdict.Silent;
        });
    }

    /// <summary>
    /// The first role whose key holds all of the label's specific words,
    /// provided none of them is a word the role excludes.
    /// </summary>
    internal static SetupSchemaLibrary.Role? OwnWordsRole(
        string typeName, SetupSchemaLibrary.Family? family, string label)
    {
        if (family is null) return null;
        var words = LabelWords(label).Where(word => !SetupEssentialFields.GenericWords.Contains(word))
            .ToHashSet(StringComparer.Ordinal);
        // A label made only of generic or numeric words matches no role.
        return words.Count == 0 ? null
            : family.Roles.FirstOrDefault(role => words.IsSubsetOf(Key(typeName, role.Name))
                && !NotWords(role).Overlaps(words));
    }

    /// <summary>True when the name's role key equals the key of some role in the family.</summary>
    internal static bool WearsRoleName(
        string typeName, SetupSchemaLibrary.Family? family, string name)
    {
        if (family is null) return false;
        var key = SetupSchemaAlignment.RoleKey(name, typeName);
        // An empty key never matches, so a name whose key is empty never wears a role name.
        return key is { Length: > 0 } && family.Roles.Any(role => SetupSchemaAlignment.RoleKey(role.Name, typeName) == key);
    }

    internal static string NameFromLabel(string label)
    {
        List<string> words = [];
        var run = "";
        // Labels holding non-ASCII letters are split on anything but letters,
        // marks, digits and '#'; words with non-ASCII characters are kept
        // whole, lowercased. Single letters are joined into one upper-case run.
        var stemmed = Possessive().Replace(label, "");
        // Only labels with a non-ASCII letter take this split; pure ASCII labels go straight to
        // the shared word splitter.
        IEnumerable<string> sorted = stemmed.Any(letter => letter > 127 && char.IsLetter(letter))
            ? AnyAlphabetWords().Split(stemmed).Where(word => word.Length > 0)
                .SelectMany(word => !word.All(char.IsAscii)
                    ? new[] { word.ToLowerInvariant() }
                    : SetupSchemaAlignment.Words(word, false))
            : SetupSchemaAlignment.Words(stemmed, false);
        foreach (var word in sorted)
        {
            // Numbers are dropped from display names, and a label made only of numbers falls back
            // to the trimmed label.
            if (word.All(char.IsDigit))
                continue;
            // Single letters such as "a b c" become the run "ABC", which closes at the next longer
            // word or at the end.
            if (word.Length == 1) { run += word.ToUpperInvariant(); continue; }
            if (run.Length > 0) { words.Add(run); run = ""; }
            // Words with a letter but no vowel are upper-cased, so "qty" becomes "QTY"; other
            // words only get a capital first letter.
            words.Add(word == "identification" ? "ID"
                : word.Any(char.IsLetter) && !word.Any(IsVowel)
                ? word.ToUpperInvariant() : char.ToUpperInvariant(word[0]) + word[1..]);
        }
        if (run.Length > 0) words.Add(run);
        return words.Count == 0 ? label.Trim() : string.Join(' ', words);
    }

    private static bool IsVowel(char letter)
    {
        // Decomposing first lets an accented vowel such as 'é' count as a vowel through its base
        // letter.
        var text = letter.ToString().Normalize(NormalizationForm.FormD);
        return text.Length > 0 && "aeiouy".Contains(char.ToLowerInvariant(text[0]));
    }

    [GeneratedRegex("[^\\p{L}\\p{M}\\p{Nd}#]+")]
    private static partial Regex AnyAlphabetWords();

    /// <summary>
    /// True when at least two thirds of the values look like date ranges
    /// (<c>06/23/20-8/28/20</c>).
    /// </summary>
    internal static bool IsDateRange(IReadOnlyList<string> values)
        => values.Count > 0 && values.Count(v => RangeShape().IsMatch(v.Trim())) * 3 >= values.Count * 2;

    [GeneratedRegex(@"^\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}\s*(-|–|—|to|through|thru)\s*\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}$", RegexOptions.IgnoreCase)]
    private static partial Regex RangeShape();

    [GeneratedRegex(@"(?<=\p{L})['’]s\b", RegexOptions.IgnoreCase)]
    private static partial Regex Possessive();

    private static HashSet<string> LabelWords(string label)
        => SetupSchemaAlignment.Words(label).Where(word => !word.All(char.IsDigit))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>The words of the role key for the name under the type.</summary>
    private static HashSet<string> Key(string typeName, string name)
        => SetupSchemaAlignment.RoleKey(name, typeName).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The role's key without the non-generic words that at least three of the
    /// family's role names share, unless nothing would remain.
    /// </summary>
    private static HashSet<string> Key(string typeName, string name, SetupSchemaLibrary.Family family)
    {
        var key = Key(typeName, name);
        // Each role name counts a word once because of the Distinct, so the three-name threshold
        // counts names, not repeats.
        IEnumerable<string> wear = family.Roles.SelectMany(role =>
            SetupSchemaAlignment.Words(role.Name).Distinct())
            .Where(word => !SetupEssentialFields.GenericWords.Contains(word))
            .GroupBy(word => word, StringComparer.Ordinal)
            .Where(group => group.Count() >= 3).Select(group => group.Key);
        var remainder = key.Except(wear, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        // If every key word is shared, the full key is kept so the role still has something to
        // match on.
        return remainder.Count > 0 ? remainder : key;
    }

    private static bool Names(string typeName, SetupSchemaLibrary.Role other, HashSet<string> words)
    {
        var otherKey = Key(typeName, other.Name);
        var specific = otherKey.Where(word => !SetupEssentialFields.GenericWords.Contains(word)
            || word == "to").ToHashSet(StringComparer.Ordinal);
        return (otherKey.Count > 0 && otherKey.SetEquals(words))
            || (specific.Count > 1 && specific.IsSubsetOf(words));
    }

    private static HashSet<string> NotWords(SetupSchemaLibrary.Role role)
    {
        var own = SetupSchemaAlignment.Words(role.Name).ToHashSet(StringComparer.Ordinal);
        var negation = SetupFieldDescriptions.NotClause(role.Meaning);
        return negation is null ? []
            : SetupSchemaAlignment.Words(negation)
                .Where(word => !Stop.Contains(word) && !own.Contains(word) && word.Length > 1)
                .ToHashSet(StringComparer.Ordinal);
    }

    private static readonly HashSet<string> Stop = new(StringComparer.Ordinal)
    {
        "not", "the", "a", "an", "or", "and", "of", "alone", "only", "this", "that", "these",
        "by", "to", "from", "for", "in", "on", "any", "each", "its", "it", "automatically", "necessarily", "as",
        "be", "is", "are", "when", "if", "every", "s"
    };

}
