namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Health bridge surface. Counts, not predictions: "Planned 4, Started 3, Capable 8" is the received
/// phrasing - the displayed count never exceeds what the machine can lift.
/// </summary>
public sealed record OcrLaneState(string State, int Planned, int Started, int Capable);
