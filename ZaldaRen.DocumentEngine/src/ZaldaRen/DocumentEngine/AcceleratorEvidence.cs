namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The durable evidence a render path reports for its chosen accelerator: a label, a value and an
/// optional note, in the same shape for every render path.
/// </summary>
public sealed record AcceleratorEvidence(string Label, string Value, string? Note = null);
