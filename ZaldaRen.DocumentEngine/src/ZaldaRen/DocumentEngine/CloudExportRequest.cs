using ZaldaRen.CloudExport.Delivery;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The body of a cloud-export command, as the desktop sends it; each command reads only the
/// members it needs and reports a missing one itself.
/// </summary>
internal sealed record CloudExportRequest(
    string? Kind,
    string? SignInId,
    string? CredentialReference,
    string? AccountId,
    string? ParentId,
    string? Query,
    string? FolderName,
    CloudDestinationSettings? Destination);
