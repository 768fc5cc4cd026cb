/*
 * Defines the reader variant enum and the converter that maps each member to one kebab-case string
 * and back. Read and Write are two hand-kept switches that must stay mirror images; a member added
 * to the enum but not to both switches throws on read or write. Two of these strings,
 * consolidate-type-vocabulary and granite-indexed-line-item-descriptions, are also matched
 * literally in CloudSemanticCanonicalJson's shape check, which widens the allowed input keys for
 * those variants, so renaming either string here means changing it there too.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// The closed set of prompt and grammar families.
/// </summary>
[JsonConverter(typeof(CloudSemanticReaderVariantJsonConverter))]
public enum CloudSemanticReaderVariant
{
    DocumentTypeSurvey,
    ConsolidateTypeVocabulary,
    UsefulFieldSchema,
    RepeatingRecordCheck,
    Classification,
    Discovery,
    ConfiguredDocument,
    ScalarTemplate,
    CompactScalars,
    LineItems,
    FocusedLineItems,
    LineItemDescriptions,
    ClassificationKnownOrNew,
    GraniteConfiguredClassification,
    GraniteScalarTemplate,
    GraniteLineItems, GraniteIndexedLineItemDescriptions
}

internal sealed class CloudSemanticReaderVariantJsonConverter : JsonConverter<CloudSemanticReaderVariant>
{
    public override CloudSemanticReaderVariant Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Any non-string token, such as a number or null, becomes a null value and falls to the
        // throwing default arm, so numeric enum values are never accepted. Matching is exact and
        // case-sensitive: Line-Items is rejected.
        var value = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        // Because the throw is a JsonException, a bad variant inside a request reaches the catch
        // in CloudSemanticCanonicalJson.Deserialize and becomes invalid_request.
        return value switch
        {
            "document-type-survey" =>
                CloudSemanticReaderVariant.DocumentTypeSurvey,
            "consolidate-type-vocabulary" =>
                CloudSemanticReaderVariant.ConsolidateTypeVocabulary,
            "useful-field-schema" => CloudSemanticReaderVariant.UsefulFieldSchema,
            "repeating-record-check" =>
                CloudSemanticReaderVariant.RepeatingRecordCheck,
            "classification" => CloudSemanticReaderVariant.Classification,
            "discovery" => CloudSemanticReaderVariant.Discovery,
            "configured-document" => CloudSemanticReaderVariant.ConfiguredDocument,
            "scalar-template" => CloudSemanticReaderVariant.ScalarTemplate,
            "compact-scalars" => CloudSemanticReaderVariant.CompactScalars,
            "line-items" => CloudSemanticReaderVariant.LineItems,
            "focused-line-items" => CloudSemanticReaderVariant.FocusedLineItems,
            "line-item-descriptions" => CloudSemanticReaderVariant.LineItemDescriptions,
            "classification-known-or-new" =>
                CloudSemanticReaderVariant.ClassificationKnownOrNew,
            "granite-configured-classification" =>
                CloudSemanticReaderVariant.GraniteConfiguredClassification,
            "granite-scalar-template" =>
                CloudSemanticReaderVariant.GraniteScalarTemplate,
            "granite-line-items" => CloudSemanticReaderVariant.GraniteLineItems,
            "granite-indexed-line-item-descriptions" =>
                CloudSemanticReaderVariant.GraniteIndexedLineItemDescriptions,
            _ => throw new JsonException("invalid_cloud_semantic_reader_variant")
        };
    }

    /// <summary>
    /// Write emits the same strings Read accepts, so a declared value survives a write-then-read
    /// round trip. A value outside the declared members, for example
    /// (CloudSemanticReaderVariant)99, throws JsonException instead of writing a number.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        CloudSemanticReaderVariant value,
        JsonSerializerOptions options) => writer.WriteStringValue(value switch
        {
            CloudSemanticReaderVariant.DocumentTypeSurvey => "document-type-survey",
            CloudSemanticReaderVariant.ConsolidateTypeVocabulary => "consolidate-type-vocabulary",
            CloudSemanticReaderVariant.UsefulFieldSchema => "useful-field-schema",
            CloudSemanticReaderVariant.RepeatingRecordCheck => "repeating-record-check",
            CloudSemanticReaderVariant.Classification => "classification",
            CloudSemanticReaderVariant.Discovery => "discovery",
            CloudSemanticReaderVariant.ConfiguredDocument => "configured-document",
            CloudSemanticReaderVariant.ScalarTemplate => "scalar-template",
            CloudSemanticReaderVariant.CompactScalars => "compact-scalars",
            CloudSemanticReaderVariant.LineItems => "line-items",
            CloudSemanticReaderVariant.FocusedLineItems => "focused-line-items",
            CloudSemanticReaderVariant.LineItemDescriptions => "line-item-descriptions",
            CloudSemanticReaderVariant.ClassificationKnownOrNew => "classification-known-or-new",
            CloudSemanticReaderVariant.GraniteConfiguredClassification => "granite-configured-classification",
            CloudSemanticReaderVariant.GraniteScalarTemplate => "granite-scalar-template",
            CloudSemanticReaderVariant.GraniteLineItems => "granite-line-items",
            CloudSemanticReaderVariant.GraniteIndexedLineItemDescriptions => "granite-indexed-line-item-descriptions",
            _ => throw new JsonException("invalid_cloud_semantic_reader_variant")
        });
}
