/*
 * Works out, per folder, the access entries the data root should carry for the service, the owners
 * and each client identity. ClientEntries lists one client's grants as folder and entry pairs.
 * Plan gathers all clients' pairs into a lookup keyed by full folder path. It then emits one
 * SetDirectoryAccess per folder, choosing whether the folder inherits from its parent and which
 * owner and client entries it gets explicitly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

using static System.Linq.Enumerable;

namespace ZaldaRen.Service;

static partial class DataRootAccess
{
    /// <summary>
    /// The root and coordinator grants are ThisFolderOnly, so they do not flow down into
    /// subfolders. Read on the readable folders does flow down to their contents.
    /// </summary>
    internal static IReadOnlyList<(string Folder, AccessEntry Entry)> ClientEntries(string dataRoot, string identity) =>
    [
        // Making things visible.
        (dataRoot, new AccessEntry(identity, PassThrough, AppliesTo.ThisFolderOnly)),

        // The files directly inside the coordinator folder.
        (Path.Combine(dataRoot, Coordinator), new AccessEntry(identity, PassThrough, AppliesTo.ThisFolderOnly)),
        (Path.Combine(dataRoot, Coordinator), new AccessEntry(identity, Read, AppliesTo.FilesInThisFolderOnly)),

        // From there the incoming places are.
        .. from relative in ReadableIn(dataRoot)
           select (Path.Combine(dataRoot, relative),
               new AccessEntry(
                   identity,
                   Read,
                   AppliesTo.ThisFolderSubfoldersAndFiles)),

        // The only folder it may create in - and only folders.
        (Path.Combine(dataRoot, ClientInbox), new AccessEntry(identity, CreateFolder, AppliesTo.ThisFolderOnly))
    ];

    internal static IReadOnlyList<SetDirectoryAccess> Plan(
        string dataRoot, string serviceSid, IReadOnlyList<string> clients)
    {
        // Folder keys compare case-insensitively. For clients A and B, the coordinator key holds
        // four entries, two per client.
        var perFolder = clients
            .SelectMany(client => ClientEntries(dataRoot, client))
            .ToLookup(
                pair => pair.Folder,
                pair => pair.Entry,
                StringComparer.OrdinalIgnoreCase);

        // An empty name stands for the root itself. A folder with no client grants yields an empty
        // list, because a lookup returns an empty sequence for a missing key.
        IReadOnlyList<AccessEntry> AccessFor(string relative)
        {
            List<AccessEntry> entries = [];

            entries.AddRange(perFolder[
                relative.Length == 0 ? dataRoot : Path.Combine(dataRoot, relative)]);

            return entries;
        }

        // These SIDs get full control over each folder and everything below it. S-1-5-32-544 and
        // S-1-5-18 are the built-in administrators group and the local system account.
        AccessEntry[] owners =
        [
            new(serviceSid, FileSystemRights.FullControl,
                AppliesTo.ThisFolderSubfoldersAndFiles),

            // Administrators
            new("S-1-5-32-544", FileSystemRights.FullControl,
                AppliesTo.ThisFolderSubfoldersAndFiles),

            // Local system
            new("S-1-5-18", FileSystemRights.FullControl,
                AppliesTo.ThisFolderSubfoldersAndFiles)
        ];

        // Only the root and the folders that break inheritance list the owners themselves;
        // coordinator and the readable folders inherit them. With no clients, state, updates and
        // credentials carry only the owners. S-1-3-0 is the well-known creator owner SID, which
        // grants full control to whoever creates an item below the inbox.
        return
        [
            // Making things visible.
            new(dataRoot, InheritFromParent: false, [.. owners, .. AccessFor("")]),

            new(Path.Combine(dataRoot, Coordinator),
                InheritFromParent: true, AccessFor(Coordinator)),

            new(Path.Combine(dataRoot, State), InheritFromParent: false, owners),
            new(Path.Combine(dataRoot, Updates), InheritFromParent: false, owners),
            .. from relative in ReadableIn(dataRoot)
               select new SetDirectoryAccess(
                   Path.Combine(dataRoot, relative), InheritFromParent: true, AccessFor(relative)),

            // Whatever a computer creates in the inbox stays under its
            // control as the creator.
            new(Path.Combine(dataRoot, ClientInbox), InheritFromParent: false,
                [.. owners, .. AccessFor(ClientInbox),
                 new("S-1-3-0", FileSystemRights.FullControl, AppliesTo.SubfoldersAndFilesOnly)]),

            // The credentials are for the owners alone.
            new(Path.Combine(dataRoot, Credentials), InheritFromParent: false, owners)
        ];
    }
}
