using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service;

/// <summary>
/// Whether the service is installed, how it is configured, and whether it is running now.
/// </summary>
internal sealed record ServiceStatus(
    bool Installed,
    string? State,
    string? Account,
    string? DataRoot,
    int? ChildPid,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PartsReport? Parts = null)
{
    /// <summary>
    /// Read without changing anything. The child's pid is reported only while the service is running
    /// and the recorded process is still running.
    /// </summary>
    internal static ServiceStatus Read(string settingsPath)
    {
        // A null state means the service is not installed; it drives both the Installed flag and
        // whether the account is read.
        var state = WindowsServices.State("ZaldaRen");
        string? dataRoot = null;
        // Only to echo the root; an unreadable file reads as none, not as a refusal to report.
        try { dataRoot = ServiceSettings.Load(settingsPath).DataRoot; }
        catch (InvalidOperationException) { }
        // The pid file can outlive its process, so a recorded pid counts only if that process is
        // still running and the service itself is running.
        int? childPid = null;
        if (state is System.ServiceProcess.ServiceControllerStatus.Running && dataRoot is not null)
            if (ServiceState.Read(dataRoot)?.ChildPid is { } recorded && WindowsServices.ProcessIsRunning(recorded))
                childPid = recorded;
        // An empty root, as from a template-style file, gives no parts report, and the property is
        // then left out of the JSON.
        var parts = string.IsNullOrEmpty(dataRoot) ? null : PartsReport.Read(dataRoot);
        return new(state is not null, state?.ToString(),
            // Only read once the service exists.
            state is null ? null : WindowsServices.Account("ZaldaRen"),
            dataRoot, childPid, parts);
    }

    internal string ToJson() => JsonSerializer.Serialize(this, Json);

    internal static ServiceStatus? FromJson(string line)
    {
        // Bad input yields null instead of an exception, so the caller can treat a line that is
        // not a status as no status.
        try { return JsonSerializer.Deserialize<ServiceStatus>(line, Json); }
        catch (JsonException) { return null; }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
