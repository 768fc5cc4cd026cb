/*
 * Bundles a folder, name, PDF bytes, fields and mappings; record equality compares the byte array
 * and lists by reference, not by their contents.
 */
using System.Collections.Generic;

namespace ZaldaRen.CloudExport.Storage;

public sealed record RepositoryDocument(StorageFolder Location, FiledName Name, byte[] Pdf, IReadOnlyList<KeyValuePair<string, string>> Fields, IReadOnlyList<FieldMapping> FieldMap);
