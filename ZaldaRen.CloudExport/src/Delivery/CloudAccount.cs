namespace ZaldaRen.CloudExport.Delivery;

using ZaldaRen.CloudExport.Storage;

/// <summary>An account as listed: ids and display only, never credentials.</summary>
public sealed record CloudAccount(
    string AccountId,
    string Kind,
    string Name,
    string State,
    DateTimeOffset ConnectedAt);
