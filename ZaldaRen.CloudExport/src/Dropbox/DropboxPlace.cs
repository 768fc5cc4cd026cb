using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace ZaldaRen.CloudExport.Dropbox;

/// <summary>
/// An opaque handle for one Folder (or a file — ambiguous on Dropbox) inside one Dropbox
/// team-namespace: <c>id</c> is <c>"&lt;namespace&gt;|&lt;path&gt;"</c>, where an empty path is the
/// namespace root, <c>path</c> is a <c>/</c>-joined folder chain relative to that root (e.g.
/// <c>"/Jobs/FIRE-23-0142"</c>, <c>"/Jobs/FIRE-23-0142/Reviewed"</c>), or an
/// <c>"id:…"</c> form the same API accepts when a path can't be pinned down. A team-namespace id is a
/// decimal digits string, no separator. <see cref="PathRoot"/> is the <c>Dropbox-API-Path-Root</c> header value
/// that targets the namespace.
/// </summary>
public sealed record DropboxPlace(string Namespace, string Path)
{
    /// <summary>Separates the namespace id from the path in <see cref="Id"/>.</summary>
    public const char Separator = '|';
    /// <summary>The prefix of <see cref="Id"/>'s path portion when it holds an <c>"id:"</c>-form reference
    /// instead of a literal path — Dropbox accepts them in <c>path</c>/<c>from_path</c>/<c>to_path</c> just
    /// like a path.</summary>
    public const string IdPrefix = "id:";

    /// <summary>True at a team-namespace root (no folders selected), false below.</summary>
    public bool IsRoot => Path.Length == 0;

    /// <summary>True when the path part is an <c>"id:"</c>-form reference rather than a literal path.</summary>
    public bool IsId => Path.StartsWith(IdPrefix, StringComparison.Ordinal);

    /// <summary>The opaque nodeId handed back as a screening <c>selection.folderId</c>: <c>"&lt;ns&gt;|&lt;path&gt;"</c>.</summary>
    public string Id => $"{Namespace}{Separator}{Path}";

    /// <summary>
    /// The same handle one folder deeper: <c>Path + "/" + <paramref name="name"/></c>.
    /// </summary>
    public DropboxPlace Child(string name) => this with { Path = Path + "/" + name };

    /// <summary>
    /// <c>Dropbox-API-Path-Root</c> header value for targeting this handle's namespace: that namespace's own
    /// folder tree.
    /// </summary>
    public string PathRoot => new JsonObject { [".tag"] = "namespace_id", ["namespace_id"] = Namespace }.ToJsonString();

    /// <summary>
    /// Inverse of <see cref="Id"/>: <c>"&lt;ns&gt;|&lt;path&gt;"</c> back into a handle, or null when malformed
    /// (blank, overlong or control characters, no/leading-empty namespace, a non-decimal namespace, or a path
    /// that is neither empty, a clean <c>/</c>-rooted chain nor a single <c>"id:"</c> reference — defense
    /// against crafted ids that'd otherwise be dropped into an arbitrary API path unsanitized).
    /// </summary>
    public static DropboxPlace? Parse(string id)
    {
        // Rejects blank, longer than 2048 characters or containing any control character before
        // splitting, so later checks see only bounded printable input.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 2048 || id.Any(char.IsControl)) return null;
        var sep = id.IndexOf(Separator);
        // The separator must sit at index 1 to 32, so the namespace is one to 32 ASCII digits;
        // IndexOf finds the first "|", so any later "|" stays in the path.
        if (sep <= 0 || sep > 32 || !id[..sep].All(char.IsAsciiDigit)) return null;
        var path = id[(sep + 1)..];
        // The path is rejected only when it fails both forms: a literal path must start with "/",
        // not end with "/" and hold no "//"; otherwise it must be "id:" plus at least one
        // character and contain no "/". So "/Jobs" and "id:abc" pass, "Jobs", "/Jobs/" and "id:"
        // fail.
        if (path.Length is not 0 && (path[0] is not '/' || path.EndsWith('/') || path.Contains("//", StringComparison.Ordinal))
            && (!path.StartsWith(IdPrefix, StringComparison.Ordinal) || path.Length == IdPrefix.Length || path.Contains('/', StringComparison.Ordinal)))
            return null;
        // The namespace is taken from the id as parsed, so Parse(place.Id) gives back an equal
        // record for any place that passes these checks.
        return new DropboxPlace(id[..sep], path);
    }
}
