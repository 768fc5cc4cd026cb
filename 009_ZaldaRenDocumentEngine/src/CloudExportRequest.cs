using ZaldaRen.CloudExport.Delivery;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a cloud-export command carries from the desktop: the provider or service kind, a sign-in
/// in progress, the connected account, a credential reference for a key connection, the place to
/// browse or create in, a search, a new folder's name, and a destination to save. Each command
/// reads the parts it needs and says which one is missing.
/// </summary>
internal sealed record CloudExportRequest(
    string? Kind,
    string? SignInId,
    string? AccountId,
    string? CredentialReference,
    string? ParentId,
    string? Query,
    string? FolderName,
    CloudDestinationSettings? Destination);
