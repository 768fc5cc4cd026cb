using System.Text.Json;
using ZaldaRen.CloudExport.Delivery;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Which jobs send copies, written where the program that actually sends them can read it.
///
/// <para>The list is one file in the data root, written by the copy of the program that
/// holds the queue and read by the copy that runs delivery.</para>
/// </summary>
internal static class CloudExportJobList
{
    /// <summary>
    /// One file in the data root.
    /// </summary>
    public const string FileName = "cloud-export-jobs.json";

    /// <summary>
    /// The answer from the copy that holds the queue: the jobs whose documents may currently
    /// be sent.
    ///
    /// <para>Written through a temporary file that is then moved over the old one, so the
    /// delivery process reads either the old answer or the new one and never a file part-way
    /// through.</para>
    /// </summary>
    public static void Record(string dataRoot, CloudExportService service)
    {
        try
        {
            var path = Path.Combine(dataRoot, FileName);
            // The temporary file sits beside the target so the move stays on one volume and
            // replaces the old file in one step.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary,
                System.Text.Json.JsonSerializer.Serialize(
                    new { jobs = service.DeliveringJobIds() }));
            // Overwrite is needed because the file usually exists already from an earlier write.
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or SqliteException)
        {
            // The list keeps its previous contents, or stays absent.
            EngineLog.Write($"Cloud export: the list of jobs that send cloud copies could not be " +
                $"written ({EngineLogTerm.Word(ex.GetType().Name)}).");
        }
    }

    /// <summary>
    /// The recorded set, or <c>null</c> when none can be read. A missing file is read the
    /// same as an unreadable one.
    /// </summary>
    public static IReadOnlySet<string>? Read(string dataRoot)
    {
        try
        {
            using var document = JsonDocument.Parse(
                File.ReadAllText(Path.Combine(dataRoot, FileName)));
            // A missing jobs property, a non-array value or a non-string item all end in null
            // rather than a partial set.
            return document.RootElement.GetProperty("jobs").EnumerateArray()
                .Select(item => item.GetString() ?? throw new InvalidDataException(
                    "A job id is missing."))
                .ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException or KeyNotFoundException
            or InvalidOperationException)
        {
            // Callers cannot tell a missing file from a damaged one; both answer null.
            return null;
        }
    }
}
