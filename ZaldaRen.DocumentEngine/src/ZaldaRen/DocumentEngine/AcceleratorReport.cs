/*
 * Immutable positional record pairing a component's expected and actual device with a verdict and
 * evidence.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The trailing seven parameters are optional, defaulting to null or false.
/// </summary>
public sealed record AcceleratorReport(
    string Component,
    string Title,
    string ExpectedDevice,
    string ActualDevice,
    string Verdict,
    IReadOnlyList<AcceleratorEvidence> Evidence,
    MeasuredRate? LastMeasuredRate = null,
    string? Reason = null,
    string? Cost = null,
    string? Remedy = null,
    bool SpeedBoostVerifiedBeforeIdle = false,
    string? SpeedBoostConfigurationKey = null,
    string? SpeedBoostFailureReason = null);
