/*
 * Record naming a field and its type, both as plain strings.
 */
namespace ZaldaRen.CloudExport.Storage;

public sealed record RepositoryField(string Name, string Type);
