/*
 * Pairs one page's result with its image name, leaving the Base64 image out of JSON when null.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record HelperExtractPage(PageResult Page, string ImageName,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? ImageBase64);
