namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What replacing the helper pool admitted: the helpers accepted, those refused and why, the
/// pages the accepted helpers can take at once, and notes on helpers that differ from this
/// workstation.
/// </summary>
public sealed record HelperAdmission(
    IReadOnlyList<string> Accepted,
    IReadOnlyList<HelperRefusal> Refused,
    int Capacity,
    IReadOnlyList<HelperNote> Notes);

/// <summary>A helper that was not admitted, where it answers and why.</summary>
public sealed record HelperRefusal(string Name, string BaseUrl, string Reason);

/// <summary>A difference between an admitted helper and this workstation that the operator should know.</summary>
public sealed record HelperNote(string Name, string Note);
