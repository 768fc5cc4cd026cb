using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What an inference runtime's own startup log states about model
/// residency - one captured run's log reduced to the handful
/// of control-flow-relevant facts, so the text is disposable once
/// this is extracted.
/// </summary>
/// <remarks>
/// <para>Every device field is nullable: a log without the
/// line says nothing, and "absent" then stays distinguishable
/// from "the GPU holds 0 MiB" wherever a receipt renders it.
/// </para>
/// <para>The per-device surface (<see cref="Devices"/> and the
/// aggregates over it) is derived from the per-device set alone,
/// never restated from the single-device buffer fields.
/// </para>
/// </remarks>
internal sealed record RuntimeStartupEvidence(
    string? DeviceId,
    string? DeviceName,
    int? DeviceTotalMemoryMib,
    int? DeviceFreeMemoryMib,
    int? LayersOffloaded,
    int? LayersTotal,
    double? DeviceModelBufferMib,
    double? DeviceWorkingBufferMib,
    double? HostModelBufferMib,
    bool AcceleratorBackendActive,
    string? Build,
    IReadOnlyList<string> Excerpt,
    string? AcceleratorBackendName,
    bool AcceleratorBackendStated,
    IReadOnlyList<RuntimeDeviceResidency> Devices)
{
    /// <summary>Every accelerator buffer the log pinned on one device,
    /// summed; null when no line named any.</summary>
    public double? DeviceResidentMib =>
        DeviceModelBufferMib is not null || DeviceWorkingBufferMib is not null
            ? (DeviceModelBufferMib ?? 0) + (DeviceWorkingBufferMib ?? 0)
            : null;

    /// <summary>
    /// The model bytes the runtime parked on accelerators,
    /// summed over <see cref="Devices"/> - null when no device was
    /// enumerated or the sum is not positive, non-null only once a
    /// device demonstrably holds weights.
    /// </summary>
    public double? AcceleratorModelBufferMib =>
        Devices.Count is 0
            ? null
            : Devices.Sum(device => device.ModelBufferMib) is var sum && sum > 0
                ? sum
                : null;

    /// <summary>
    /// True when this artifact's accelerator presence is settled:
    /// either a backend is active or the log stated one.
    /// </summary>
    public bool AcceleratorPresenceSettled => AcceleratorBackendActive || AcceleratorBackendStated;

    /// <summary>
    /// Accelerators that demonstrably hold model weight (nonzero
    /// <see cref="RuntimeDeviceResidency.ModelBufferMib"/>), largest
    /// first, for the receipt's device section.
    /// </summary>
    public IReadOnlyList<RuntimeDeviceResidency> WeightBearingDevices =>
        [.. Devices
            .Where(device => device.ModelBufferMib > 0)
            .OrderByDescending(device => device.ModelBufferMib)];

    /// <summary>
    /// Default value with every field absent and an empty
    /// excerpt - what an accessor returns when a receipt was never
    /// recorded for the artifact.
    /// </summary>
    public static RuntimeStartupEvidence Empty { get; } = new(
        DeviceId: null,
        DeviceName: null,
        DeviceTotalMemoryMib: null,
        DeviceFreeMemoryMib: null,
        LayersOffloaded: null,
        LayersTotal: null,
        DeviceModelBufferMib: null,
        DeviceWorkingBufferMib: null,
        HostModelBufferMib: null,
        AcceleratorBackendActive: false,
        Build: null,
        Excerpt: [],
        AcceleratorBackendName: null,
        AcceleratorBackendStated: false,
        Devices: []);
}
