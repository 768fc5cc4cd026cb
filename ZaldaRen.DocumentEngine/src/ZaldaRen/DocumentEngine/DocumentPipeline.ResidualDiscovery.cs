/*
 * Plans a second, narrower field-discovery pass over documents already classified, and then
 * screens what that pass returns. Plan groups documents by type and keeps each type where some
 * first answer filled the scalar bound. For each document of such a type it builds a focus that
 * lists the roles already found as exclusions, with a SHA-256 digest of that focus.
 * KeepUniquePrintedMissingLabels then keeps only plans whose document has an empty role printed on
 * exactly one line. The NovelFields methods accept answers of the same type with no line items,
 * and drop excluded, repeated, empty or already settled roles.
 */
namespace ZaldaRen.DocumentEngine;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Holds no mutable state; the two compiled regexes are the only shared fields.
/// </summary>
internal static class ResidualDiscovery
{
    // The name says which pass and nothing else, so a change of question is a
    // change of identity.
    internal const string PassIdentity = "residual-fields-v1";

    internal const string ProgressDetail = "Checking for useful fields missed on the first read";

    /// <summary>
    /// A "completed" status gets the finished title and a null detail; any other status string gets
    /// the in-progress title and ProgressDetail.
    /// </summary>
    internal static PipelineActivity ProgressActivity(string status)
        => new("discovery:residual-fields-v1", "document", status,
            status == "completed" ? "Field setup checked" : "Finishing field setup",
            status == "completed" ? null : ProgressDetail);

    /// <summary>
    /// Strips one leading form number with its surrounding whitespace, such as "12(a)", "3." or
    /// "4)", so "  7(b) Total due:" becomes "Total due:".
    /// </summary>
    private static readonly Regex LeadingFormOrdinal = new(
        @"^\s*(?:\d+\s*\(\s*[a-z0-9]+\s*\)|\d+\s*[.)])\s*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Runs of ASCII letters and digits, so punctuation splits tokens: "Est. Tax" yields "Est" and
    /// "Tax".
    /// </summary>
    private static readonly Regex PrintedLabelTokens = new(
        "[a-z0-9]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    // A type is eligible when at least two documents share it and one first
    // answer filled the whole scalar bound.
    internal static IReadOnlyList<ResidualDiscoveryPlan> Plan(IReadOnlyList<DocumentResult> documents)
    {
        var plans = new List<ResidualDiscoveryPlan>();
        foreach (var group in documents
                     .Where(document => !document.DocumentType.Equals(
                         "Unclassified document", StringComparison.OrdinalIgnoreCase))
                     .GroupBy(document => document.DocumentType, StringComparer.OrdinalIgnoreCase))
        {
            // The group key is the first spelling seen in the case-insensitive group; it becomes
            // the focus type, so it must already meet the 128-character, no-control-character
            // limits that Validate enforces.
            if (group.Count() < 2 || !IsValidQuestionText(group.Key))
            {
                continue;
            }
            var answers = group
                .Select(document => (Document: document,
                    Scalars: document.Fields.Where(IsScalarObservation).ToList()))
                .ToList();
            // One document whose scalar count equals the bound exactly is enough to qualify its
            // type, and then every document of that type gets its own plan.
            if (!answers.Any(answer => answer.Scalars.Count == SemanticExtractionClient.DiscoveryScalarFieldBound))
            {
                continue;
            }
            foreach (var answer in answers)
            {
                // Names are trimmed and checked, mapped to roles, reduced to the first name per
                // role and capped at the bound, so the focus passes Validate and IdentityDigest
                // below does not throw.
                var exclusions = answer.Scalars
                    .Select(field => field.Name.Trim())
                    .Where(IsValidQuestionText)
                    .Select(name => new ResidualDiscoveryExclusion(name, DocumentPipeline.NormalizeDiscoveredFieldSemanticId(name)))
                    .Where(exclusion => IsValidQuestionText(exclusion.SemanticRole))
                    .GroupBy(exclusion => exclusion.SemanticRole, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .Take(SemanticExtractionClient.DiscoveryScalarFieldBound)
                    .ToList();
                // Validate rejects a focus with no exclusions, so a document with no usable scalar
                // names gets no plan.
                if (exclusions.Count == 0)
                {
                    continue;
                }
                var focus = new ResidualDiscoveryFocus(PassIdentity, group.Key, exclusions);
                plans.Add(new ResidualDiscoveryPlan(answer.Document.Id, focus, IdentityDigest(focus)));
            }
        }
        return plans;
    }

    // The unique printed-label rule stays local and exact: a mechanical ordinal,
    // a trailing colon/spaces, then literal inclusive tokens compared without
    // case.
    internal static IReadOnlyList<ResidualDiscoveryPlan> KeepUniquePrintedMissingLabels(
        IReadOnlyList<ResidualDiscoveryPlan> plans,
        IReadOnlyList<DocumentResult> normalizedDocuments)
    {
        if (plans.Count == 0)
        {
            return [];
        }
        // An Id that appears on more than one document is left out of the lookup, so plans for it
        // are dropped rather than matched to one of those documents.
        var documents = normalizedDocuments.GroupBy(document => document.Id, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
        var accepted = new List<ResidualDiscoveryPlan>();
        foreach (var plan in plans)
        {
            if (!documents.TryGetValue(plan.DocumentId, out var document))
            {
                continue;
            }
            // Missing roles come from scalar fields that have a FieldId but a blank value.
            var missingRoles = document.Fields
                .Where(IsScalarObservation)
                .Where(field => !string.IsNullOrWhiteSpace(field.FieldId) &&
                    string.IsNullOrWhiteSpace(field.Value))
                .Select(field => DocumentPipeline.NormalizeDiscoveredFieldSemanticId(field.Name))
                .Where(role => role.Length > 0 && role != "line-items")
                .ToHashSet(StringComparer.Ordinal);
            if (missingRoles.Count == 0)
            {
                continue;
            }
            // Counts how many lines across all pages map to each role; a line without a colon
            // counts through its whole text.
            var printedRoleCounts = document.Pages
                .SelectMany(page => page.Lines)
                .Select(line => PrintedLabelRole(line.Text))
                .Where(role => role.Length > 0)
                .GroupBy(role => role, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            // Zero printed matches means no label to anchor on, and two or more make the label
            // ambiguous; only a count of exactly one keeps the plan.
            if (missingRoles.Any(role => printedRoleCounts.GetValueOrDefault(role) == 1))
            {
                accepted.Add(plan);
            }
        }
        return accepted;
    }

    /// <summary>
    /// Trace: "3. Est. Tax: 120.00" loses "3. ", is cut at the first colon to "Est. Tax", and its
    /// tokens est, tax rewrite it to "Estimated Tax" before normalization.
    /// </summary>
    private static string PrintedLabelRole(string lineText)
    {
        if (string.IsNullOrWhiteSpace(lineText))
        {
            return string.Empty;
        }
        var label = LeadingFormOrdinal.Replace(lineText, string.Empty);
        var colon = label.IndexOf(':');
        if (colon >= 0)
        {
            label = label[..colon];
        }
        // Removes trailing dots and spaces, so "Policy No." and "Policy No" give the same tokens.
        label = label.Trim().TrimEnd('.', ' ');
        if (label.Length == 0)
        {
            return string.Empty;
        }
        // These two token spellings name the Estimated Tax role.
        var tokens = PrintedLabelTokens.Matches(label)
            .Select(match => match.Value.ToLowerInvariant())
            .ToList();
        if (tokens.SequenceEqual(new[] { "est", "tax" })
            || tokens.SequenceEqual(new[] { "estimated", "tax" }))
        {
            label = "Estimated Tax";
        }
        else if (tokens.Count > 1 && tokens[^1] is "no" or "num")
        {
            label = string.Join(' ', tokens.Take(tokens.Count - 1).Append("number"));
        }
        return DocumentPipeline.NormalizeDiscoveredFieldSemanticId(label);
    }

    /// <summary>
    /// The role set starts with the exclusions and grows with each accepted field, so a later field
    /// with a role seen before is dropped and the first one wins.
    /// </summary>
    private static IReadOnlyList<SemanticDiscoveryField> NovelFieldsWithinSettledType(
        ResidualDiscoveryFocus focus, IEnumerable<SemanticDiscoveryField> answer)
    {
        Validate(focus);
        var exclusionRoles = focus.Exclusions
            .Select(exclusion => exclusion.SemanticRole)
            .ToHashSet(StringComparer.Ordinal);
        var novel = new List<SemanticDiscoveryField>();
        foreach (var field in answer)
        {
            // Skips values that DocumentPipeline.SaysNothing flags before any name or role check.
            if (DocumentPipeline.SaysNothing(field.Value))
            {
                continue;
            }
            if (!IsValidQuestionText(field.Name))
            {
                continue;
            }
            var role = DocumentPipeline.NormalizeDiscoveredFieldSemanticId(field.Name);
            if (role.Length == 0 || role == "line-items" || !exclusionRoles.Add(role))
            {
                continue;
            }
            // Returns trimmed copies with the name and value trimmed; the input fields are left as
            // they are.
            novel.Add(field with { Name = field.Name.Trim(), Value = field.Value?.Trim() });
        }
        return novel;
    }

    // Defense in depth: even a satisfying answer can only yield novel fields of
    // the settled type, and an answer with line items cannot yield one.
    internal static IReadOnlyList<SemanticDiscoveryField> NovelFields(
        ResidualDiscoveryFocus focus, SemanticDiscoveryResult answer)
    {
        Validate(focus);
        // The pattern "is not { Count: 0 }" is also true for a null list, so a null LineItems
        // rejects the answer just as a non-empty one does.
        if (answer.HasLineItems
            || answer.LineItems is not { Count: 0 }
            || string.IsNullOrWhiteSpace(answer.DocumentType)
            || !answer.DocumentType.Trim().Equals(focus.DocumentType,
                StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<SemanticDiscoveryField>();
        }
        return NovelFieldsWithinSettledType(focus, answer.Fields);
    }

    // The deterministic repair may settle a named printed fact after the model
    // replied. That is no longer a novel unlabeled fact.
    internal static IReadOnlyList<SemanticDiscoveryField> NovelFieldsAfterDeterministicRepair(
        ResidualDiscoveryFocus focus, SemanticDiscoveryResult answer,
        DocumentResult repairedDocument)
    {
        // A role counts as settled only when its scalar field has both a FieldId and a non-blank
        // value after the repair.
        var settledRoles = repairedDocument.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field.FieldId) &&
                !string.IsNullOrWhiteSpace(field.Value) && IsScalarObservation(field))
            .Select(field => DocumentPipeline.NormalizeDiscoveredFieldSemanticId(field.Name))
            .Where(role => role.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        // NovelFields still runs Validate first, so an invalid focus throws here before any
        // filtering.
        return NovelFields(focus, answer)
            .Where(field => !settledRoles.Contains(DocumentPipeline.NormalizeDiscoveredFieldSemanticId(field.Name)))
            .ToList();
    }

    internal static void Validate(ResidualDiscoveryFocus focus)
    {
        // The pass must match PassIdentity exactly, so a focus built for another pass is rejected.
        if (!focus.Pass.Equals(PassIdentity, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(focus.DocumentType)
            || focus.DocumentType!.Length > 128
            || focus.DocumentType.Any(char.IsControl)
            || focus.Exclusions.Count < 1
            || focus.Exclusions.Count > SemanticExtractionClient.DiscoveryScalarFieldBound)
        {
            throw new InvalidDataException("The residual discovery question is not valid.");
        }
        // Two exclusions may share a name, but a repeated role throws.
        var exclusionRoles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var exclusion in focus.Exclusions)
        {
            if (string.IsNullOrWhiteSpace(exclusion.Name) || exclusion.Name.Length > 128 ||
                string.IsNullOrWhiteSpace(exclusion.SemanticRole) || exclusion.SemanticRole!.Length > 128 ||
                exclusion.Name.Any(char.IsControl) || exclusion.SemanticRole.Any(char.IsControl) ||
                !exclusionRoles.Add(exclusion.SemanticRole))
            {
                throw new InvalidDataException("The residual discovery exclusions are not valid.");
            }
        }
    }

    internal static string IdentityDigest(ResidualDiscoveryFocus focus)
    {
        Validate(focus);
        // Lines are pass, type, then role, U+001F and name for each exclusion in order. Reordering
        // the exclusions or changing the case of the type therefore changes the digest.
        var normalized = string.Join('\n', new[] { focus.Pass, focus.DocumentType }
            .Concat(focus.Exclusions.Select(exclusion => exclusion.SemanticRole + "\u001F" + exclusion.Name)));
        // Gives 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
    }

    /// <summary>
    /// A field is excluded by the name "Document type" or "Line items", or by the kind
    /// "line-items"; a null kind counts as empty.
    /// </summary>
    private static bool IsScalarObservation(FieldResult field)
        => !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) &&
           !field.Name.Equals("Line items", StringComparison.OrdinalIgnoreCase) &&
           !(field.FieldKind ?? string.Empty).Equals("line-items", StringComparison.OrdinalIgnoreCase);

    // Rejects any control character inside a name rather than stripping it.
    private static bool IsValidQuestionText(string? value)
        => !string.IsNullOrWhiteSpace(value) && value!.Length <= 128 &&
           !value.Any(char.IsControl);
}
