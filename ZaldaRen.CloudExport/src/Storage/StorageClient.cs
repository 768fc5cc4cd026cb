/*
 * Record of a client id with an optional secret that defaults to null when omitted.
 */
namespace ZaldaRen.CloudExport.Storage;

public sealed record StorageClient(string ClientId, string? ClientSecret = null);
