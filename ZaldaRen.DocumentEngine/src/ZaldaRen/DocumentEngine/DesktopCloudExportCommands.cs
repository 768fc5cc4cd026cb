using System.Text.Json;
using ZaldaRen.CloudExport.Delivery;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The cloud-export part of the desktop product's own command surface: the service's handler,
/// followed by the list of jobs that send cloud copies.
///
/// <para>The list is written only when the call succeeded and the command was one that can
/// change which jobs send copies.</para>
/// </summary>
internal sealed class DesktopCloudExportCommands : ICloudExportCommands
{
    private readonly CloudExportService _service;
    private readonly string _dataRoot;

    public DesktopCloudExportCommands(CloudExportService service, string dataRoot)
    {
        _service = service;
        _dataRoot = dataRoot;
    }

    public async Task<object?> HandleAsync(EngineRequest request)
    {
        var body = await CloudExportCommands.HandleAsync(_service, request);
        // The command name is assumed to start with the "cloud-export-" prefix; a shorter name
        // would throw here.
        if (request.Command["cloud-export-".Length..] is
            "save-destination" or "remove-destination"
            or "sign-out" or "save-route-destination")
        {
            // The list is rewritten only after the handler returned, so a command that throws
            // leaves the previous list in place.
            CloudExportJobList.Record(_dataRoot, _service);
        }
        return body;
    }
}

/// <summary>
/// What this process says about cloud export when its service could not start.
///
/// <para>Only the delivery-paused question is answered, with the cause; every other command
/// is refused.</para>
/// </summary>
internal sealed class UnavailableCloudExportCommands : ICloudExportCommands
{
    /// <summary>
    /// A null job set means no list could be read, which the paused answer treats as every job
    /// paused.
    /// </summary>
    public UnavailableCloudExportCommands(string cause,
        IReadOnlySet<string>? jobs)
        => (Cause, _jobs) = (cause, jobs);
    public string Cause { get; }
    private readonly IReadOnlySet<string>? _jobs;

    public Task<object?> HandleAsync(EngineRequest request)
        => request.Command["cloud-export-".Length..] switch
        {
            "delivery-paused"
                // Delivery cannot run while the service is down, so every job is reported
                // paused when no list is known, and otherwise each job on the list is.
                => Task.FromResult<object?>(
                    new PauseStatus<bool, string>(_jobs == null
                        || _jobs.Contains(CloudExportCommands.JobId(request)), Cause)),
            _ => throw new InvalidOperationException(
                "This engine host does not provide cloud export."),
        };
}
