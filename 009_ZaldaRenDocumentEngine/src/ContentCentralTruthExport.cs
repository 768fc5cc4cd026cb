using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads a Content Central export back as truth rows: each descriptor is one exported document in
/// the wire shape the export sends (<see cref="ExportWireRequest"/>), its type and fields named by
/// the job's ids.
/// </summary>
internal static class ContentCentralTruthExport
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The descriptors a folder holds: one per JSON file, in name order.</summary>
    internal static IReadOnlyList<ContentCentralDescriptor> FromFolder(string folder) =>
        Directory.EnumerateFiles(folder, "*.json")
            .Order(StringComparer.Ordinal)
            .Select(path => new ContentCentralDescriptor(Path.GetFileName(path), File.ReadAllText(path)))
            .ToList();

    /// <summary>One truth row per readable descriptor; the others are refused with the reason, and
    /// values whose field the job's type does not hold are counted as left out.</summary>
    internal static ContentCentralExportRows Read(JobDefinition job, IReadOnlyList<ContentCentralDescriptor> descriptors)
    {
        List<TruthRow> rows = [];
        List<ContentCentralDescriptorRefusal> refused = [];
        Dictionary<string, int> leftOut = new(StringComparer.Ordinal);
        foreach (var descriptor in descriptors)
        {
            ExportWireRequest? exported;
            try
            {
                exported = JsonSerializer.Deserialize<ExportWireRequest>(descriptor.Content, Json);
            }
            catch (JsonException)
            {
                exported = null;
            }
            if (exported is null || string.IsNullOrWhiteSpace(exported.DocumentTypeId))
            {
                refused.Add(new ContentCentralDescriptorRefusal(descriptor.Name, "The descriptor could not be read.", []));
                continue;
            }
            var type = job.DocumentTypes.FirstOrDefault(item => item.Id == exported.DocumentTypeId);
            if (type is null)
            {
                refused.Add(new ContentCentralDescriptorRefusal(descriptor.Name, "The job has no such document type.", [exported.DocumentTypeId]));
                continue;
            }
            Dictionary<string, string> fields = new(StringComparer.Ordinal);
            List<string> empty = [];
            foreach (var value in exported.Values ?? [])
            {
                var field = type.Fields.FirstOrDefault(item => item.Id == value.FieldId);
                if (field is null)
                {
                    leftOut[value.FieldId] = leftOut.GetValueOrDefault(value.FieldId) + 1;
                    continue;
                }
                var text = value.Value switch
                {
                    null => null,
                    JsonElement { ValueKind: JsonValueKind.Null } => null,
                    JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
                    JsonElement element => element.GetRawText(),
                    var other => other.ToString()
                };
                if (string.IsNullOrEmpty(text)) empty.Add(field.Name);
                else fields[field.Name] = text;
            }
            rows.Add(new TruthRow(
                string.IsNullOrWhiteSpace(exported.SourceFilename) ? descriptor.Name : exported.SourceFilename,
                type.Name, fields, empty, "content-central"));
        }
        return new ContentCentralExportRows(descriptors.Count, rows, refused, leftOut);
    }
}
