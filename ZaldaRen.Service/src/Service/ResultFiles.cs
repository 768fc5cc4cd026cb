using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service;

/// <summary>
/// Where the service keeps result files: one JSON file per result id, in a folder locked to
/// administrators, the system and any further trusted accounts, with read access given to the
/// person the result is for.
/// </summary>
internal static class ResultFiles
{
    /// <summary>The results folder under Program Files.</summary>
    internal static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Dravobex", "ZaldaRen6.results");

    /// <summary>The file for one result id; the id is validated before it becomes part of a name.</summary>
    internal static string PathFor(string folder, string id)
    {
        // The id is checked before it becomes part of the file name, so an id containing path
        // characters cannot point outside the folder.
        if (!HandIn.IsId(id))
            throw new ArgumentException($"\"{id}\" is not a result id.");
        return Path.Combine(folder, id + ".json");
    }

    /// <summary>Writes the text to a temporary file and moves it over the target, so the file
    /// is only ever complete under its final name. Writing again overwrites the same file.</summary>
    internal static void Write(string file, string text)
    {
        // A fresh temporary name per write, so two writes can never race on one file's bytes.
        var temporary = $"{file}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporary, text);
            // With overwrite set, the move replaces an existing target. If the write or the move
            // fails, the finally block removes the leftover temporary file.
            File.Move(temporary, file, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>Files a result for one person: makes the locked folder if it is missing, deletes
    /// result files older than a day, and creates the new file readable by the person.</summary>
    /// <returns>The path of the new file.</returns>
    internal static string WriteFor(string folder, string id, string personSid, string text, IReadOnlyCollection<string>? alsoTrusted = null)
    {
        var file = PathFor(folder, id);
        if (!Directory.Exists(folder))   // The folder belongs to administrators, the system and the trusted accounts only.
        {
            // The parent folder is made first with the administrators-only lock, so the results
            // folder never sits under a looser parent.
            SafeFolder.CreateAdministratorsFolder(Path.GetDirectoryName(folder)!, alsoTrusted: alsoTrusted);
            var lock_ = new DirectorySecurity();
            // Protection with inheritance off means the folder has only the rules added below, not
            // those of Program Files.
            lock_.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            // These are the SIDs for the local Administrators group and the local system account.
            foreach (var sid in new[] { "S-1-5-32-544", "S-1-5-18" }.Concat(alsoTrusted ?? Array.Empty<string>()))
                lock_.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            SafeFolder.MakeFolder(folder, lock_);
        }
        // Results older than a day are deleted before this one is filed, so the folder cannot fill up.
        foreach (var older in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                // Files are compared by their last write time in UTC. A file written exactly a day
                // ago is kept.
                if (File.GetLastWriteTimeUtc(older) < DateTime.UtcNow.AddDays(-1))
                    File.Delete(older);
            }
            catch (Exception fence)
            {
                // Gone already, or not deletable: nothing to do about it.
                if (fence is not (IOException or UnauthorizedAccessException)) throw;
            }
        }
        var reading = new FileSecurity();   // Same lock, plus the person's right to read the file.
        reading.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { "S-1-5-32-544", "S-1-5-18" }.Concat(alsoTrusted ?? Array.Empty<string>()))
            reading.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
                FileSystemRights.FullControl, AccessControlType.Allow));
        // The person gets only read-type rights on the file. ListDirectory has the same bit value
        // as ReadData on a file.
        reading.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(personSid),
            FileSystemRights.ListDirectory | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ReadAttributes
                | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
            AccessControlType.Allow));
        // CreateNew throws if the file already exists, so a repeated id fails rather than
        // replacing another person's result. The security is applied as the file is created, so it
        // never exists without it.
        using (var stream = new FileInfo(file).Create(FileMode.CreateNew, FileSystemRights.CreateFiles | FileSystemRights.AppendData
            | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Synchronize,
            FileShare.None, 4096, FileOptions.None, reading))
        {
            stream.Write(Encoding.UTF8.GetBytes(text));
        }
        return file;
    }
}
