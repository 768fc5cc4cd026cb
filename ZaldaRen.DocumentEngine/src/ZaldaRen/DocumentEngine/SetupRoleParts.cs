/*
 * Binds fields that have no role yet to roles that are already bound elsewhere, where the field
 * looks like a part of that role, such as the city of an address or the start of a period. Find
 * first tries an explicit name-to-role-id map and then falls back to IsPart on the word lists of
 * field and role name. It returns only the new bindings.
 */
namespace ZaldaRen.DocumentEngine;

internal static class SetupRoleParts
{
    private static readonly HashSet<string> AddressWords = new HashSet<string>(StringComparer.Ordinal) { "city", "state", "zip", "postal", "province", "country", "street", "apt", "suite" };

    private static readonly HashSet<string> RangeWords = new HashSet<string>(StringComparer.Ordinal) { "start", "end", "from", "to", "through", "thru", "begin", "beginning", "ending" };

    internal static Dictionary<int, SetupSchemaLibrary.Role> Find(
        IReadOnlyList<string> names,
        IReadOnlyDictionary<int, SetupSchemaLibrary.Role> bound,
        IReadOnlyDictionary<string, string>? preBound = null)
    {
        Dictionary<int, SetupSchemaLibrary.Role> newBound = new Dictionary<int, SetupSchemaLibrary.Role>();
        // Only roles already bound to some field are candidates, so a role that no field holds can
        // never be chosen here.
        List<SetupSchemaLibrary.Role> roles = bound.Values.Distinct().ToList();
        for (int fieldIndex = 0; fieldIndex < names.Count; fieldIndex = (fieldIndex + 1))
        {
            if (!bound.ContainsKey(fieldIndex))
            {
                string id;
                if (((preBound != null) && preBound.TryGetValue(names[fieldIndex], out id)))
                {
                    // A mapped id that names none of those roles falls through to word matching
                    // rather than skipping the field.
                    SetupSchemaLibrary.Role preRole = roles.FirstOrDefault((SetupSchemaLibrary.Role role) => (role.Id == id));
                    if ((preRole != null))
                    {
                        newBound[fieldIndex] = preRole;
                        continue;
                    }
                }

                IReadOnlyList<string> words = SetupSchemaAlignment.Words(names[fieldIndex]);
                // The first role in bound order whose name accepts the field wins. With no match
                // the field is left out of the result.
                SetupSchemaLibrary.Role part = roles.FirstOrDefault((SetupSchemaLibrary.Role role) => IsPart(words, SetupSchemaAlignment.Words(role.Name)));
                if ((part != null))
                {
                    newBound[fieldIndex] = part;
                }
            }
        }

        return newBound;
    }

    private static bool IsPart(IReadOnlyList<string> field, IReadOnlyList<string> role)
    {
        // Address rule: the role words contain address, and the field words contain an address
        // word but neither phone nor email. For example, field words bill, city against role words
        // bill, address gives true. Otherwise only the period rule below can accept.
        if ((((!role.Contains("address")) || ((!field.Any(AddressWords.Contains)) || field.Contains("phone"))) || field.Contains("email")))
        {
            if ((!role.Contains("period")))
            {
                return false;
            }

            if ((!field.Contains("period")))
            {
                return false;
            }

            return field.Any(RangeWords.Contains);
        }

        return true;
    }
}
