/*
 * Maps three protocol enums to and from fixed lowercase JSON strings: an operation, an image
 * encoding and a region kind. Each Read accepts only a string token whose text exactly matches a
 * known name. Anything else, including null, numbers and case variants, raises JsonException with
 * a fixed error code. Each Write throws ArgumentOutOfRangeException for a value it has no name
 * for. The operation converter writes through WireName but reads with its own switch, so the two
 * tables must change together.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.CloudSemanticProtocol;

public static class CloudPageEvidenceOperationNames
{
    /// <summary>
    /// Usable outside JSON wherever wire text is needed; for example AnalyzeTableStructure yields
    /// "analyze-table-structure", while an integer cast to the enum that matches neither arm
    /// throws.
    /// </summary>
    public static string WireName(this CloudPageEvidenceOperation value) => value switch
    {
        CloudPageEvidenceOperation.AnalyzeTableStructure => "analyze-table-structure",
        CloudPageEvidenceOperation.FindInvoiceNumberSpans => "find-invoice-number-spans",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };
}

public sealed class CloudPageEvidenceOperationJsonConverter : JsonConverter<CloudPageEvidenceOperation>
{
    public override CloudPageEvidenceOperation Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("cloud_page_evidence_operation_is_invalid");
        }
        // Matching is exact and ordinal, so "Analyze-Table-Structure" or a value with a trailing
        // space falls to the default arm and throws.
        return reader.GetString() switch
        {
            "analyze-table-structure" => CloudPageEvidenceOperation.AnalyzeTableStructure,
            "find-invoice-number-spans" => CloudPageEvidenceOperation.FindInvoiceNumberSpans,
            _ => throw new JsonException("cloud_page_evidence_operation_is_invalid")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        CloudPageEvidenceOperation value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(value.WireName());
}

public sealed class CloudPageImageEncodingJsonConverter : JsonConverter<CloudPageImageEncoding>
{
    public override CloudPageImageEncoding Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Only PNG is accepted on the wire; a non-string token fails the first test before
        // GetString is evaluated, so no other token type is read as text.
        if (reader.TokenType != JsonTokenType.String || reader.GetString() != "image/png")
        {
            throw new JsonException("cloud_page_evidence_encoding_is_invalid");
        }
        return CloudPageImageEncoding.Png;
    }

    public override void Write(
        Utf8JsonWriter writer,
        CloudPageImageEncoding value,
        JsonSerializerOptions options)
    {
        if (value != CloudPageImageEncoding.Png) throw new ArgumentOutOfRangeException(nameof(value));
        writer.WriteStringValue("image/png");
    }
}

public sealed class CloudPageRegionKindJsonConverter : JsonConverter<CloudPageRegionKind>
{
    public override CloudPageRegionKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("cloud_page_evidence_region_is_invalid");
        }
        return reader.GetString() switch
        {
            "prepared-page" => CloudPageRegionKind.PreparedPage,
            "table-crop" => CloudPageRegionKind.TableCrop,
            _ => throw new JsonException("cloud_page_evidence_region_is_invalid")
        };
    }

    /// <summary>
    /// These names must stay identical to the ones in Read, or a written region kind will no longer
    /// read back.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        CloudPageRegionKind value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(value switch
        {
            CloudPageRegionKind.PreparedPage => "prepared-page",
            CloudPageRegionKind.TableCrop => "table-crop",
            _ => throw new ArgumentOutOfRangeException(nameof(value))
        });
}
