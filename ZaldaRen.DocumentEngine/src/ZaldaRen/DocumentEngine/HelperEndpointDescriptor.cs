namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A helper workstation as the client describes it when it sets the helpers: where it answers, the
/// pairing token and pinned certificate fingerprint, the build and readers it runs, how many
/// documents and pages it can take at once, and whether it reads on a graphics card.
/// </summary>
public sealed record HelperEndpointDescriptor(
    string? Name,
    string? BaseUrl,
    string? Token,
    string? Fingerprint,
    string? AppVersion,
    string? SemanticModel,
    string? StatedRecognizer,
    int Capacity,
    int? PageCapacity = null,
    bool? Gpu = null);
