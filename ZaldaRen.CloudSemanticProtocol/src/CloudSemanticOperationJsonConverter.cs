/*
 * Converts CloudSemanticOperation values to and from fixed lowercase hyphenated JSON strings. Read
 * accepts only a string token matching one of ten known names and otherwise throws JsonException,
 * so callers see an unknown operation as an ordinary JSON error. Write delegates the name lookup
 * to CloudSemanticOperationNames.WireName.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>JSON converter mapping CloudSemanticOperation to and from its strict wire name.</summary>
public sealed class CloudSemanticOperationJsonConverter : JsonConverter<CloudSemanticOperation>
{
    public override CloudSemanticOperation Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Number, null and other tokens are refused, so the enum's numeric values are never
        // accepted on the wire.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("cloud_semantic_operation_is_invalid");
        }

        // Matching is ordinal and case-sensitive, so a name in different case falls to the default
        // arm and throws.
        return reader.GetString() switch
        {
            "classify-open" => CloudSemanticOperation.ClassifyOpen,
            "classify-among" => CloudSemanticOperation.ClassifyAmong,
            "discover-fields" => CloudSemanticOperation.DiscoverFields,
            "understand-configured-document" => CloudSemanticOperation.UnderstandConfiguredDocument,
            "extract-configured-scalars" => CloudSemanticOperation.ExtractConfiguredScalars,
            "extract-line-items" => CloudSemanticOperation.ExtractLineItems,
            "retry-focused-line-items" => CloudSemanticOperation.RetryFocusedLineItems,
            "extract-line-item-descriptions" => CloudSemanticOperation.ExtractLineItemDescriptions,
            "setup-step" => CloudSemanticOperation.SetupStep,
            "review-document" => CloudSemanticOperation.ReviewDocument,
            _ => throw new JsonException("cloud_semantic_operation_is_invalid")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        CloudSemanticOperation value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(CloudSemanticOperationNames.WireName(value));
    }
}
