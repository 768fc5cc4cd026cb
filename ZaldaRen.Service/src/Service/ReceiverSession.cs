using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.Service;

/// <summary>
/// A shared-folder hand-in manifest, as the service reads it: the format
/// version, the device the export came from, when it started, and the
/// length and SHA-256 of each handed-in file.
/// </summary>
internal sealed record HandInManifest(
    int V,
    string From,            // device name of the export
    string StartedAt,
    Dictionary<string, HandInFile> Files,
    string? HandoffSha256 = null);   // hash of the sealed handoff bytes as received

/// <summary>
/// One entry per handed-in file, keyed by name in the manifest's Files map; Length is a long, so
/// files beyond 2 GB are representable.
/// </summary>
internal sealed record HandInFile(long Length, string Sha256);

/// <summary>
/// Raised when the service refuses a hand-over; carries only a message.
/// </summary>
internal sealed class HandInRefusedException : Exception
{
    public HandInRefusedException(string message) : base(message) { }
}
