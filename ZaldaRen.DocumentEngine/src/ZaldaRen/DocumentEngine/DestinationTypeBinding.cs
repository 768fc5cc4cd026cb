using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Binding of one local document type onto one remote document type, with the
/// local fields left unsent and the reason a send is held, if any.
/// Empty/null on a clean, fully-mapped send.
/// </summary>
public sealed record DestinationTypeBinding(
    string LocalDocumentTypeId,
    string RemoteDocumentTypeId,
    string RemoteName,
    IReadOnlyList<DestinationFieldBinding> Fields,
    IReadOnlyList<string>? UnsentLocalFieldIds = null,
    string? HoldReason = null);
