using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal static class SetupFieldNameRank
{
    /// <summary>
    /// Words are matched case-sensitively, so these entries only match lower-case words.
    /// </summary>
    private static readonly HashSet<string> Money = new(StringComparer.Ordinal)
        { "total", "subtotal", "tax", "amount", "balance", "freight", "advance", "price", "cost", "fee", "charge", "premium", "due" };
    private static readonly HashSet<string> Reference = new(StringComparer.Ordinal)
        { "number", "identification", "reference", "code", "account" };

    /// <summary>
    /// How load-bearing a field name is: 0 = a money word, 1 = a reference/code word, 2 =
    /// a date, 3 = anything else. A date word outranks the other checks.
    /// </summary>
    internal static int Of(string name)
    {
        var words = SetupSchemaAlignment.Words(name);
        // The date check runs first, so "due date" ranks 2 even though "due" is a money word.
        if (words.Contains("date")) return 2;
        if (words.Any(Money.Contains)) return 0;
        return words.Any(Reference.Contains) ? 1 : 3;
    }
}

/// <summary>The setup classification's applied answer: the field vocabulary and how each
/// field was assigned, keyed by field name. A null assignment means the field was not
/// assigned.</summary>
internal sealed record SetupPlanEntry(
    IReadOnlyList<string> Vocabulary,
    IReadOnlyDictionary<string, string?> Assignments);

/// <summary>The resolved field plan of a setup: document type, scalar and line-item fields,
/// their kinds and optional descriptions, and the decision receipts.</summary>
internal sealed record SetupSchemaEntry(
    string DocumentType,
    IReadOnlyList<string> ScalarFields,
    IReadOnlyList<string> LineItemFields,
    IReadOnlyDictionary<string, string> FieldKinds,
    IReadOnlyDictionary<string, string>? FieldDescriptions,
    IReadOnlyList<SetupSchemaDecisionReceipt> Receipts);

/// <summary>One sample's cached reading, together with the first page number it was read
/// on.</summary>
internal sealed record SetupReadingEntry(
    string DocumentType,
    IReadOnlyList<SemanticDiscoveryField> Fields,
    bool HasLineItems,
    IReadOnlyList<SemanticLineItem> LineItems,
    string? LineItemsReadIssue,
    LineItemRecoveryEvidence? LineItemRecovery,
    string? LineItemRecoveryIssue,
    string? SetupTableDeferred,
    int FirstPageNumber)
{
    public static SetupReadingEntry From(SemanticDiscoveryResult result, int firstPageNumber) => new(
        result.DocumentType, result.Fields, result.HasLineItems, result.LineItems,
        result.LineItemsReadIssue, result.LineItemRecovery, result.LineItemRecoveryIssue,
        result.SetupTableDeferred, firstPageNumber);

    /// <summary>
    /// Readings without recovery evidence can be replayed for any page; evidence is tied to the
    /// page it was read on.
    /// </summary>
    public SemanticDiscoveryResult? For(int firstPageNumber, double elapsedMilliseconds) =>
        LineItemRecovery is not null && firstPageNumber != FirstPageNumber
            ? null : // recovery evidence belongs to another page
            new(DocumentType, DocumentType, Fields, HasLineItems, elapsedMilliseconds, null, LineItems,
                null, LineItemsReadIssue)
            {
                LineItemRecovery = LineItemRecovery,
                LineItemRecoveryIssue = LineItemRecoveryIssue,
                SetupTableDeferred = SetupTableDeferred
            };
}

/// <summary>Progress of the setup-sample reads: Done/Total readings, PagesDone/PagesTotal,
/// and Restored counts readings served from the cache.</summary>
public sealed record SetupSampleProgress(int Done, int Total, int PagesDone, int PagesTotal, int Restored);

/// <summary>Helpers for resuming a setup from cached answers.</summary>
internal static class SetupResume
{
    internal const double PlanCoverage = 0.5;

    /// <summary>Rebuilds the vocabulary and per-key assignments from a cached plan. Returns
    /// null when the plan or keys are empty, a key is null, or fewer than PlanCoverage of the
    /// keys have an assignment.</summary>
    internal static (List<string> Vocabulary, string?[] Identities)? Plan(
        SetupPlanEntry? plan, IReadOnlyList<string> keys)
    {
        // A null key is checked here because the dictionary lookup below would throw on it.
        if (plan is null || plan.Vocabulary.Count == 0 || keys.Count == 0 || keys.Any(key => key is null))
        {
            return null;
        }
        var identities = keys.Select(key => plan.Assignments.TryGetValue(key, out var type) ? type : null).ToArray();
        int ranked = identities.Count(type => type is not null);
        // With four keys at least two must be assigned; the ranked == 0 check still rejects a plan
        // that assigns nothing.
        if (ranked == 0 || ranked < keys.Count * PlanCoverage)
        {
            return null;
        }
        return (plan.Vocabulary.ToList(), identities);
    }

    internal static string ReadingKey(string workKey, string documentType,
        IReadOnlyList<string> scalarFields, Func<string, string> kind, IReadOnlyList<string> lineItemFields,
        IReadOnlyDictionary<string, string>? descriptions, bool faster)
    {
        // The descriptor covers mode, document type, each scalar field with its kind and
        // description, then the line-item columns, so changing any of these yields a new key.
        // Fields are kept in the given order, so a reordered schema also changes the key.
        var descriptor = new StringBuilder(faster ? "faster" : "setup").Append('\x1f').Append(documentType);
        foreach (var field in scalarFields)
        {
            // A missing description hashes the same as an empty one, so adding an empty
            // description never invalidates a cached reading.
            descriptor.Append('\x1f').Append(field).Append('|').Append(kind(field)).Append('|')
                .Append(descriptions?.GetValueOrDefault(field) ?? "");
        }
        // The "table" marker separates scalar fields from columns, so a name moved between the two
        // lists changes the digest.
        descriptor.Append('\x1f').Append("table");
        foreach (var column in lineItemFields)
        {
            descriptor.Append('\x1f').Append(column);
        }
        // Only the first 32 hex characters (128 bits) of the SHA-256 digest are kept, prefixed by
        // the work key, e.g. "job7|" plus 32 hex characters.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(descriptor.ToString())));
        return $"{workKey}|{digest[..32]}";
    }
}
