/*
 * Tags semantic-reader fields with a hashed reader identity and turns that evidence into a
 * provenance route string. Bind computes one identity per call, and Route honours it only while
 * the field's current value equals the recorded one.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

public sealed record FieldReaderEvidence(string ReaderIdentity, string Value);

internal static class FieldReaderProvenance
{
    /// <summary>
    /// Valid means exactly 64 hex characters, the length of a hex SHA-256 digest; null or any other
    /// length fails.
    /// </summary>
    internal static bool IsIdentity(string? value) =>
        value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);

    internal static IReadOnlyList<FieldResult> Bind(IReadOnlyList<FieldResult> fields, DocumentTypeSchema schema,
        IReadOnlyList<PageResult> pages, string? completedReaderIdentity)
    {
        // Without a valid completed identity, no field gets evidence.
        if (!IsIdentity(completedReaderIdentity)) return fields;
        // The schema is serialized with LearnedFromCount zeroed, so learning counts do not change
        // the hash. The engine:profile pairs are deduplicated and sorted, so page order and
        // repeated pages do not change it either.
        var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"scalar-export-projection-v1|{completedReaderIdentity}|{JsonSerializer.Serialize(schema with
            {
                Fields = schema.Fields.Select(field => field with { LearnedFromCount = 0 }).ToArray()
            })}|" +
            string.Join("|", pages.Select(page => $"{page.OcrEngine}:{page.OcrProfile}").Distinct().Order()))));
        // Only unverified fields from local evidence or an exact printed label, with no learned
        // route, get evidence. The recorded value is FormRead when present, else Value.
        return fields.Select(field =>
            (field.Source.StartsWith("Local document evidence", StringComparison.Ordinal) ||
             field.Source == "Exact printed field label") &&
            field.LearnedScalarRouteUse is null && !field.Verified
            ? field with
            {
                ReaderEvidence = new FieldReaderEvidence(identity, field.FormRead ?? field.Value)
            }
            : field).ToArray();
    }

    // Barcodes, lookups, deterministic geometry and learned schemas are not
    // semantic readers; they keep their own provenance routes.
    internal static bool IsSemantic(string source) =>
        !source.StartsWith("barcode", StringComparison.OrdinalIgnoreCase) &&
        !source.StartsWith("lookup", StringComparison.OrdinalIgnoreCase) &&
        !source.StartsWith("layout", StringComparison.OrdinalIgnoreCase) &&
        !source.StartsWith("operator", StringComparison.OrdinalIgnoreCase) &&
        !source.Equals("case learner", StringComparison.Ordinal);

    // The same text can exist in another stored version of the same complete
    // reader materialization; its meaning must not survive a prefix.
    internal static string Route(FieldReaderEvidence evidence, string value) =>
        IsIdentity(evidence.ReaderIdentity) && evidence.Value == value
            ? "semantic-reader:reader:" + evidence.ReaderIdentity
            : "semantic-reader:unbound";
}
