using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service;

/// <summary>A row of the parts report: one file, what is named about it, what is there.</summary>
///
/// <remarks>
/// Internal because the report JSON is this program's own file — its name and shape answer only
/// to this program and the tests around it.
/// </remarks>
internal sealed record PartReading(
    [property: JsonPropertyName("part")] string Part,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("listed")] string Listed,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("note")] string? Note = null);

/// <summary>The whole report the service last wrote: what is installed, what is missing.</summary>
///
/// <remarks>
/// One file in the service's log folder. Besides the parts it records what is <b>out of
/// step</b>, the repairs made, and what was <b>found</b> and when.
/// </remarks>
internal sealed record PartsReport(
    [property: JsonPropertyName("productVersion")] string ProductVersion,
    [property: JsonPropertyName("checkedAt")] DateTimeOffset CheckedAt,
    [property: JsonPropertyName("parts")] IReadOnlyList<PartReading> Parts,
    [property: JsonPropertyName("outOfStep")] string? OutOfStep,
    [property: JsonPropertyName("repairs")] IReadOnlyList<string> Repairs,
    [property: JsonPropertyName("found")] PartsFound? Found = null)
{
    internal const string FileName = "parts.json";

    /// <summary>Where the report is, beside the service's own log files.</summary>
    internal static string PathIn(string dataRoot) =>
        Path.Combine(ServiceState.LogFolder(dataRoot), FileName);

    /// <summary>Reads the last report the service wrote, or <c>null</c> when it has none.</summary>
    internal static PartsReport? Read(string dataRoot)
    {
        try
        {
            // Both a missing file and unreadable JSON end in null, so a caller cannot tell them
            // apart.
            return File.Exists(PathIn(dataRoot))
                ? FromJson(File.ReadAllText(PathIn(dataRoot)))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A report that cannot be read is treated as no report at all.
            return null;
        }
    }

    // Internal so the tests read a report back as this program would; one place for the options,
    // because reading differently from how the report was written is not a bug it can catch.
    internal string ToJson() => JsonSerializer.Serialize(this, Json);

    internal static PartsReport? FromJson(string text)
    {
        try
        {
            // Deserializing the literal "null" also returns null rather than throwing.
            return JsonSerializer.Deserialize<PartsReport>(text, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Written to a staging file and moved into place, so a report read while a second run
    // writes it is replaced whole, never half. Null fields are left out of the file.
    internal void Write(string dataRoot)
    {
        var path = PathIn(dataRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The staging name sits in the same folder, so the move replaces the report in one step on
        // that volume.
        var stage = path + ".new";
        File.WriteAllText(stage, ToJson());
        File.Move(stage, path, overwrite: true);
    }

    /// <summary>
    /// Web defaults make reading case-insensitive for property names; the JsonPropertyName
    /// attributes fix the written names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// The record that parts were found out of step, when, and when they were repaired — carried
/// between runs, so a later run does not report only what is missing <b>now</b>.
/// </summary>
internal sealed record PartsFound(
    [property: JsonPropertyName("outOfStep")] string OutOfStep,
    [property: JsonPropertyName("foundAt")] DateTimeOffset FoundAt,
    [property: JsonPropertyName("repairedAt")] DateTimeOffset? RepairedAt)
{
    /// <summary>
    /// Both times are shown in UTC whatever offset they were stored with, e.g. 10:00+02:00 prints
    /// as 08:00:00 UTC.
    /// </summary>
    internal string Sentence() =>
        $"Found {OutOfStep} at {FoundAt.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC; " +
        (RepairedAt is { } fixedAt
            ? $"repaired at {fixedAt.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC."
            : "not repaired.");
}
