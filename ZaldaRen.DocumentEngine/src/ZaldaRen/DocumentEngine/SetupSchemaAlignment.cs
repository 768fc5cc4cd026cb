namespace ZaldaRen.DocumentEngine;

using System.Text.RegularExpressions;
using static SetupSchemaLibrary;

/// <summary>
/// Field-name reasoning on top of <see cref="SetupSchemaLibrary"/>. Equivalence is rule-proven,
/// never registered: abbreviation expansion, plural stemming, filler-word removal, and
/// document-type word removal - all general facts about English clerical vocabulary. Nothing in
/// this file names a specific form, field, or bundle.
/// </summary>
internal static class SetupSchemaAlignment
{
    /// <summary>Clerical shorthand, each expanded to its full word.</summary>
    private static readonly Dictionary<string, string> Abbreviations = new(StringComparer.Ordinal)
    {
        ["no"] = "number", ["num"] = "number", ["nbr"] = "number",
        ["amt"] = "amount", ["qty"] = "quantity", ["est"] = "estimated",
        ["inv"] = "invoice", ["dept"] = "department", ["id"] = "identification",
        ["addr"] = "address", ["req"] = "request", ["reqd"] = "required",
        ["hrs"] = "hours", ["tel"] = "phone", ["telephone"] = "phone",
    };

    /// <summary>Words that add no role across forms. One shared, fixed vocabulary; never extended
    /// per bundle.</summary>

    internal static readonly IReadOnlySet<string> Filler = new HashSet<string>(StringComparer.Ordinal)
    {
        "name", "amount", "the", "of", "a", "party",
    };

    private static string Stem(string word) =>
        word.Length > 3 && word.EndsWith('s') && !word.EndsWith("ss", StringComparison.Ordinal)
            && !word.EndsWith("us", StringComparison.Ordinal)
            && !word.EndsWith("is", StringComparison.Ordinal)
            ? word[..^1] : word;

    /// <summary>Normalized, abbreviation-expanded, plural-stemmed words of a form's own text (its
    /// title or a field name) - the shared vocabulary for every comparison below. A trailing "s"
    /// is dropped from words longer than three letters unless the word ends in "ss", "us" or
    /// "is".</summary>
    internal static IReadOnlyList<string> Words(string name) => Words(name, stem: true);

    internal static IReadOnlyList<string> Words(string name, bool stem)
    {
        // p.o. plus box is the post-office-box title; in every other context expand.
        string spaced = Regex.Replace(name.ToLowerInvariant().Replace("#", " number "),
            @"(?<=[a-z])-(?=\d)|(?<=\d)-(?=[a-z])", "");
        // The lookahead keeps "po box" and "p.o. box" intact, so only a bare "po" or "p.o."
        // followed by a space or the end becomes "purchase order".
        string expanded = Regex.Replace(spaced, @"\bp\.?\s?o\.?(?=\s|$)(?!\s*box\b)", " purchase order ");
        var words = new List<string>();
        foreach (string token in Regex.Split(expanded, "[^a-z0-9]+"))
        {
            if (token.Length == 0) continue;
            // Abbreviations expand to a single word in the shown table, and the split lets a value
            // hold several words.
            foreach (string word in Abbreviations.GetValueOrDefault(token, token).Split(' '))
            {
                // Stemming runs after expansion, so "hrs" becomes "hours" and then "hour".
                words.Add(stem ? Stem(word) : word);
            }
        }
        // "identification number" collapses to one word, so ID, ID # and ID number read the same.
        for (int index = words.Count - 1; index > 0; index--)
        {
            // The scan runs backward, so RemoveAt never shifts a word that has not yet been
            // checked; "id number" and "id #" both end as the single word "identification".
            if (words[index] == "number" && words[index - 1] == "identification")
            {
                words.RemoveAt(index);
            }
        }
        return words;
    }

    /// <summary>The shared role key of one field: filler words and the form's own type words
    /// removed, then distinct words in ordinal order.</summary>
    internal static string RoleKey(string field, string documentType)
    {
        var typeWords = Words(documentType).Where(word => word != "form").ToHashSet(StringComparer.Ordinal);
        List<string> content = Words(field).Where(word => !Filler.Contains(word)).ToList();
        // The type words are dropped only when other words remain.
        List<string> stripped = content.Where(word => !typeWords.Contains(word)).ToList();
        // A field made only of type words keeps them as its key, for example "Invoice" on an
        // invoice form keys as "invoice" rather than an empty key.
        if (stripped.Count > 0) content = stripped;
        return string.Join(' ', content.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
    }

    /// <summary>The type words a field carries beside other words - the second key dimension:
    /// fields of different forms merge only when their own type words agree. A field made only of
    /// type words, or naming none, yields an empty set, which agrees with anything.</summary>
    internal static HashSet<string> TypeWordsIn(string field, string documentType)
    {
        var typeWords = Words(documentType).Where(word => word != "form").ToHashSet(StringComparer.Ordinal);
        List<string> content = Words(field).Where(word => !Filler.Contains(word)).ToList();
        // A field made only of type words yields an empty set, which agrees with any other set
        // under TypeWordsAgree.
        return content.All(typeWords.Contains)
            ? []
            : content.Where(typeWords.Contains).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Type-word sets merge when one is a subset of the other (empty agrees with any).</summary>
    internal static bool TypeWordsAgree(IReadOnlySet<string> left, IReadOnlySet<string> right) =>
        left.IsSubsetOf(right) || right.IsSubsetOf(left);

    /// <summary>The single family whose title best matches this document type, or null when none
    /// matches or several tie.</summary>
    internal static Family? DecisiveFamily(string documentType) => NameMatch(documentType).Family;

    /// <summary>Scores every family's id words against the document type's words ("form"
    /// dropped): the same set of words in any order is an exact match; one word more or less is a
    /// qualified match when the shorter list is the start or end of the longer and either at least
    /// two words are shared or the id is a single shared word. Returns the one best-scoring
    /// family, or null when there is none or a tie.</summary>
    internal static (Family? Family, bool Exact) NameMatch(string documentType)
    {
        List<string> type = Words(documentType).Where(word => word != "form").Distinct(StringComparer.Ordinal).ToList();
        if (type.Count == 0) return (null, false);
        var scores = Families.Select(family =>
        {
            List<string> ids = Words(family.Id.Replace('-', ' ')).Distinct(StringComparer.Ordinal).ToList();
            int shared = ids.Count(type.Contains);
            // The sum ids + type − 2·shared counts the words in only one of the two lists, for
            // example ids {purchase, order} and type {purchase, order, request} give 2 + 3 − 4 =
            // 1.
            return (family, score: (ids.Count + type.Count - 2 * shared) switch
                // No word differs: exact. One word differs at either end: qualified.
                { 0 => 2, 1 when (shared >= 2 || ids.Count == 1 && shared == 1) && Qualified(type, ids) => 1, _ => 0 });
        }).Where(item => item.score > 0).ToArray();
        if (scores.Length == 0) return (null, false);
        int best = scores.Max(item => item.score);
        var among = scores.Where(item => item.score == best).ToArray();
        // A tie at the best score returns null rather than picking one, so an ambiguous title
        // never aligns to a family.
        return among.Length == 1 ? (among[0].family, best == 2) : (null, false);
    }

    /// <summary>
    /// Qualified holds when the shorter list is a prefix or suffix of the longer one, for example
    /// [purchase, order] against [purchase, order, request].
    /// </summary>
    private static bool Qualified(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        IReadOnlyList<string> shorter = left.Count < right.Count ? left : right;
        IReadOnlyList<string> longer = left.Count < right.Count ? right : left;
        return longer.Take(shorter.Count).SequenceEqual(shorter, StringComparer.Ordinal)
            || longer.Skip(longer.Count - shorter.Count).SequenceEqual(shorter, StringComparer.Ordinal);
    }

    /// <summary>A field names a date when one of its own words is "date".</summary>
    private static bool IsDate(string name) => Words(name).Contains("date");

    /// <summary>One form's fields made distinct: exact duplicates are dropped, and fields of the
    /// same key and agreeing type words keep a single slot. A date field never merges with a
    /// non-date field sharing its key. Within a slot, a reference role's name wins over another
    /// name; otherwise the name with fewer filler words wins.</summary>
    internal static IReadOnlyList<string> Compact(IReadOnlyList<string> fields, string documentType,
        Family? reference = null)
    {
        bool fromReference(string name) => reference?.Roles.Any(role =>
            role.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) == true;
        var names = new List<string>();
        var roles = new List<(string Key, HashSet<string> TypeWords, int Index)>();
        foreach (string field in fields.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            // The duplicate check ignores case, so "Total" and "TOTAL" keep only the first
            // spelling.
            if (names.Contains(field, StringComparer.OrdinalIgnoreCase)) continue;
            string key = RoleKey(field, documentType);
            // Fields with an empty key or made only of filler words are kept as they are and never
            // merged, because their key says nothing about role.
            if (key.Length == 0 || Words(field).All(word => Filler.Contains(word)))
            {
                names.Add(field);
                continue;
            }
            var typeWords = TypeWordsIn(field, documentType);
            int existing = roles.FindIndex(item => item.Key == key && TypeWordsAgree(item.TypeWords, typeWords));
            if (existing >= 0)
            {
                int keptIndex = roles[existing].Index;
                // A date and a non-date field with the same key both stay, so "Order Date" and
                // "Order" never share a slot.
                if (IsDate(names[keptIndex]) != IsDate(field))
                {
                    names.Add(field);
                    continue;
                }
                // The slot's type words grow with each merge, so a later field is compared against
                // the union of its members.
                roles[existing].TypeWords.UnionWith(typeWords);
                // A name from the reference family always replaces a name that is not from it;
                // between two names of the same standing, the one with strictly fewer filler words
                // wins, and a tie keeps the earlier name.
                if (fromReference(field) && !fromReference(names[keptIndex])
                    || fromReference(field) == fromReference(names[keptIndex]) && FillerCount(field) < FillerCount(names[keptIndex]))
                {
                    names[keptIndex] = field;
                }
                continue;
            }
            roles.Add((key, typeWords, names.Count));
            names.Add(field);
        }
        int FillerCount(string name) => Words(name).Count(Filler.Contains);
        return names;
    }

    /// <summary>Relabels capture fields as the reference family's own role names. A role whose key
    /// no other role shares, and whose name is not already among the fields, takes over the one
    /// field that matches it - same key, agreeing type words and date-ness, or a "&lt;role id&gt;
    /// name" field - provided that field's key belongs to no other such role. Returns the compacted
    /// fields and the (from, to) pairs applied.</summary>
    internal static (IReadOnlyList<string> Fields, IReadOnlyList<(string From, string To)> Renames)
        AlignToReference(IReadOnlyList<string> fields, string documentType, Family reference)
    {
        // Bridgeable means strict: a role that shares its key with another role is ambiguous.
        var roleKeys = reference.Roles.Select(role => (role, key: RoleKey(role.Name, documentType))).ToArray();
        var bridges = roleKeys.Where(item =>
            item.key.Length > 0 && roleKeys.Count(other => other.key == item.key) == 1).ToArray();
        var renames = new List<(string From, string To)>();
        // The fields are compacted before bridging so that duplicates cannot create several
        // matches for one role.
        var result = Compact(fields, documentType, reference).ToList();
        foreach ((SetupSchemaLibrary.Role role, string key) in bridges)
        {
            // A role whose name is already present needs no rename.
            if (result.Contains(role.Name, StringComparer.OrdinalIgnoreCase)) continue;
            var matches = result.Where(field =>
            {
                if (IsDate(field) != IsDate(role.Name)) return false;
                string fieldKey = RoleKey(field, documentType);
                // An empty field key never matches, which keeps filler-only fields from being
                // claimed.
                if (fieldKey.Length == 0) return false;
                if (fieldKey == key) return TypeWordsAgree(TypeWordsIn(field, documentType), TypeWordsIn(role.Name, documentType));
                // A "<role id> name" field bridges to a role whose id is that single word, unless
                // the role's own name is a number, identifier, code, reference or date.
                var words = Words(field);
                // Only a two-word field such as "vendor name" is a candidate here; "name" is
                // filler, so this field's key is just the id word.
                if (words.Count == 2 && words[1] == "name")
                {
                    var id = Words(role.Id.Replace('-', ' '));
                    if (id?.Count == 1 && id[0] == words[0])
                    {
                        string roleName = role.Name;
                        return !Words(roleName).Any(word => word == "number" || word == "identification"
                            || word == "code" || word == "reference" || word == "date");
                    }
                }
                return false;
            }).ToArray();
            // A role is skipped unless exactly one field matches, and also when that field's key
            // equals another bridge's key, so one field is never claimed by two roles.
            if (matches.Length != 1 || bridges.Any(other => other.role != role && other.key == RoleKey(matches[0], documentType))) continue;
            // The field is renamed in place and its position is kept, so the caller's field order
            // survives; the final Compact can still merge the renamed name with a sibling.
            result[result.IndexOf(matches[0])] = role.Name;
            renames.Add((matches[0], role.Name));
        }
        // The result is compacted again because a rename can make two fields share a name or a
        // slot.
        return (Compact(result, documentType, reference), renames);
    }
}
