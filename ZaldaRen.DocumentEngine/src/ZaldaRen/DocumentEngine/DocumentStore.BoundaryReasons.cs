using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>A page's boundary reasons as stored in batch_pages.boundary_reasons_json: a JSON array of strings.</summary>
    private static class BoundaryReasonsRecord
    {
        internal static string Write(IReadOnlyList<string>? reasons, JsonSerializerOptions json) =>
            JsonSerializer.Serialize(reasons ?? [], json);

        internal static IReadOnlyList<string> Read(string stored, JsonSerializerOptions json) =>
            JsonSerializer.Deserialize<string[]>(stored, json) ?? [];
    }
}
