/*
 * Builds per-document-type lookups used during setup: a settings lookup that tolerates differently
 * spelled type names, a set of field ids seen for each type, and the repeating columns chosen for
 * each type. Field sets come from classified results grouped case-insensitively, so every document
 * of a type adds to one shared set. Expense reports add extra total ids. Column choices keep one
 * qualifying decision per type.
 */
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Falls back to a folded comparison only when no key matches exactly, and returns null when no
    /// key folds to the same id or when two or more do, so an ambiguous name never picks an
    /// arbitrary setting.
    /// </summary>
    private static T? SetupSettingFor<T>(IReadOnlyDictionary<string, T> settings, string readerType)
        where T : class
    {
        if (settings.TryGetValue(readerType, out var exact))
        {
            return exact;
        }

        var folded = NormalizeDiscoveredType(readerType);
        // Take(2) is enough to tell one match from several without scanning every key.
        var matches = settings.Keys
            .Where(key => NormalizeDiscoveredType(key).Equals(folded, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToList();
        return matches.Count == 1 ? settings[matches[0]] : null;
    }

    internal static IReadOnlyDictionary<string, IReadOnlySet<string>> SetupCompactFieldSets(IReadOnlyList<DocumentResult> results) =>
        results
            .Where(document =>
                !document.DocumentType.Equals(UnclassifiedDocumentType, StringComparison.OrdinalIgnoreCase))
            .GroupBy(document => document.DocumentType, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    // One set per group is shared by all its documents, so later documents see ids
                    // added by earlier ones.
                    var values = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var document in group)
                    {
                        var documentTypeSemanticId = NormalizeDiscoveredType(document.DocumentType);
                        // The check accepts either the raw or the normalized type name.
                        var isExpenseReport =
                            document.DocumentType.Equals("Expense Report", StringComparison.OrdinalIgnoreCase) ||
                            documentTypeSemanticId.Equals("Expense Report", StringComparison.OrdinalIgnoreCase);
                        // Type and line-item fields are left out, whether recognized by name or by
                        // kind; a null kind counts as empty.
                        foreach (var field in document.Fields.Where(field =>
                                     !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) &&
                                     !field.Name.Equals("Line Items", StringComparison.OrdinalIgnoreCase) &&
                                     !(field.FieldKind ?? string.Empty).Equals("line-items", StringComparison.OrdinalIgnoreCase)))
                        {
                            values.Add(NormalizeDiscoveredFieldSemanticId(field.Name));
                            // Each field can add up to three ids, plus an alias for expense
                            // reports; the set drops duplicates.
                            values.Add(EvidenceBackedDiscoveredFieldSemanticId(
                                field, document.Pages, document.DocumentType));
                            values.Add(EvidenceBackedDiscoveredFieldSemanticId(
                                field, document.Pages, documentTypeSemanticId));
                            if (isExpenseReport)
                            {
                                var alias = ExpenseOutcomeAlias(field, document.Pages);
                                if (alias is not null)
                                {
                                    values.Add(alias);
                                }
                            }
                        }

                        // Because the set spans the whole group, a total id from any earlier
                        // document of this type is enough to add both total ids.
                        if (isExpenseReport &&
                            (values.Contains("total") || values.Contains("total-expenses") || values.Contains("due-employee")))
                        {
                            values.Add("total-expenses");
                            values.Add("due-employee");
                        }
                    }
                    return (IReadOnlySet<string>)values;
                },
                StringComparer.OrdinalIgnoreCase);

    internal static IReadOnlyDictionary<string, IReadOnlyList<string>> SetupDesignedColumns(
        IEnumerable<SetupSchemaDecisionReceipt> decisions) =>
        decisions
            .Where(decision => decision.RepeatingColumns.Count >= 2)
            .GroupBy(decision => decision.DocumentType, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last().RepeatingColumns,
                StringComparer.OrdinalIgnoreCase);
}
