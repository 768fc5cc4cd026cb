using System.Text.Json;

namespace ZaldaRen.ServiceHost;

/// <summary>
/// What the running service notes in its data root for others to read: the child it runs now.
/// Kept beside the service's log, in the state folder only the owners may write.
/// </summary>
internal sealed record ServiceState(int? ChildPid, string WrittenAt)
{
    internal const string FileName = "service-state.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Where the service writes its own log and state.</summary>
    internal static string LogFolder(string dataRoot) => Path.Combine(dataRoot, "coordinator", "state", "service");

    /// <summary>The state last written, or null when there is none that reads.</summary>
    internal static ServiceState? Read(string dataRoot)
    {
        try { return JsonSerializer.Deserialize<ServiceState>(File.ReadAllText(Path.Combine(LogFolder(dataRoot), FileName)), Json); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Notes the child now running, or none; written beside and moved over.</summary>
    internal static void Write(string dataRoot, int? childPid)
    {
        var folder = Directory.CreateDirectory(LogFolder(dataRoot)).FullName;
        var path = Path.Combine(folder, FileName);
        File.WriteAllText(path + ".new", JsonSerializer.Serialize(new ServiceState(childPid, DateTimeOffset.UtcNow.ToString("o")), Json));
        File.Move(path + ".new", path, overwrite: true);
    }
}
