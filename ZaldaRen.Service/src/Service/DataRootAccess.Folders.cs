/*
 * Names the folders under a data root and the rights sets used to grant access to them. ReadableIn
 * and Folders turn the relative names into paths for a given root. ReadableIn also depends on
 * FolderExists, so the readable list can change with what is already on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

using static System.Linq.Enumerable;

namespace ZaldaRen.Service;

static partial class DataRootAccess
{
    internal const string Coordinator = "coordinator";
    internal const string State = Coordinator + @"\state";
    internal const string Updates = Coordinator + @"\updates";
    internal const string Work = "work";

    internal const string ClientInbox = Work + @"\client-inbox";

    internal const string Credentials = "protected-credentials";

    internal const string MarkerFileName = "zaldaren-service-data.json";

    internal const string FormerBackupCopies = "exported-documents";

    /// <summary>
    /// Lets a client open and traverse a folder and read its attributes and permissions without
    /// listing its contents; Read and CreateFolder each add one right to it.
    /// </summary>
    internal const FileSystemRights PassThrough =
        FileSystemRights.ReadExtendedAttributes
        | FileSystemRights.ExecuteFile
        | FileSystemRights.ReadAttributes
        | FileSystemRights.ReadPermissions
        | FileSystemRights.Synchronize;

    internal const FileSystemRights Read = PassThrough | FileSystemRights.ListDirectory;

    internal const FileSystemRights CreateFolder = PassThrough | FileSystemRights.AppendData;

    /// <summary>
    /// This is settable so the existence check behind ReadableIn can be replaced, and it defaults
    /// to a real directory check.
    /// </summary>
    internal static Func<string, bool> FolderExists { get; set; } = Directory.Exists;

    internal static readonly string[] Readable = [Work, "backup-copies", "break-sheets"];

    /// <summary>
    /// The former backup copies folder joins the readable set only if it already exists under this
    /// root, so with it present the list has four entries instead of three.
    /// </summary>
    internal static IReadOnlyList<string> ReadableIn(string dataRoot) =>
        FolderExists(Path.Combine(dataRoot, FormerBackupCopies))
            ? [.. Readable, FormerBackupCopies]
            : Readable;

    /// <summary>
    /// Skip(1) drops Work from Readable because it is already named. The result is the root
    /// followed by eight paths, and the former backup copies folder is never among them.
    /// </summary>
    internal static IReadOnlyList<string> Folders(string dataRoot) =>
    [
        dataRoot,
        .. new[] { Coordinator, State, Updates, Work, ClientInbox, Credentials }
            .Concat(Readable.Skip(1))
            .Select(relative => Path.Combine(dataRoot, relative))
    ];
}
