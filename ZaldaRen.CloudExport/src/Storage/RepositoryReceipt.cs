/*
 * Record holding a file name, folder path, upload id and a list of notes.
 */
using System.Collections.Generic;

namespace ZaldaRen.CloudExport.Storage;

public sealed record RepositoryReceipt(string FileName, string FolderPath, string UploadId, IReadOnlyList<string> Notes);
