namespace ZaldaRen.CloudExport.NucleusOne;

/// <summary>
/// Identifies one Nucleus One location by its chain of ancestors — the
/// organization, then the project, then optionally a folder.
/// </summary>
/// <param name="OrganizationId">The organization's ID.</param>
/// <param name="ProjectId">The project's ID.</param>
/// <param name="FolderId">The folder's ID, or <c>null</c> for the root.</param>
public sealed record NucleusOneLocation(string OrganizationId, string ProjectId, string? FolderId = null)
{
    /// <summary>Opens the form, <c>n1|{organization}[|{project}[|{folder}]]</c>.</summary>
    private const string Prefix = "n1";

    /// <summary>The location in its Target ID form.</summary>
    public string Id => FolderId is null
        ? Prefix + '|' + Escape(OrganizationId) + '|' + Escape(ProjectId)
        : Prefix + '|' + Escape(OrganizationId) + '|' + Escape(ProjectId) + '|' + Escape(FolderId);

    /// <summary>The Target ID of an organization on its own.</summary>
    public static string OrganizationEntry(string organizationId) =>
        Prefix + '|' + Escape(organizationId);

    /// <summary>
    /// Unpacks a Target ID, or none when it isn't a Nucleus One one.
    /// </summary>
    public static bool TryParse(string id, out string organizationId, out NucleusOneLocation? location)
    {
        organizationId = string.Empty;
        location = null;

        var parts = id?.Split('|');
        // Two parts is an organization on its own, three a project, four a folder; anything else
        // is refused before unescaping.
        if (parts is null || parts.Length is < 2 or > 4 || parts[0] != Prefix)
        {
            return false;
        }

        // Pieces were escaped by Escape, so a "|" inside an ID cannot split it; unescaping
        // restores the raw IDs.
        var pieces = parts[1..].Select(Uri.UnescapeDataString).ToArray();
        // An empty piece, as from "n1||p", fails the whole ID rather than yielding a blank ID.
        if (pieces.Any(string.IsNullOrWhiteSpace))
        {
            return false;
        }

        organizationId = pieces[0];
        // A lone organization parses as true with a null location, so callers must check location,
        // not only the result.
        location = pieces.Length switch
        {
            2 => new NucleusOneLocation(pieces[0], pieces[1]),
            3 => new NucleusOneLocation(pieces[0], pieces[1], pieces[2]),
            _ => null,
        };
        return true;
    }

    /// <summary>
    /// One listed item by its ID, failing that by its name, ignoring case.
    /// </summary>
    public static NucleusOneItem? Find(IReadOnlyList<NucleusOneItem> items, string wanted)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Throws when wanted is null; surrounding spaces are ignored for both ID and name.
        var trimmed = wanted.Trim();
        // An ID match wins over a name match, so an item named like another's ID is never picked
        // over it.
        return items.FirstOrDefault(i => string.Equals(i.Id, trimmed, StringComparison.Ordinal))
            ?? items.FirstOrDefault(i => string.Equals(i.Name, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Escapes one piece of a Target ID, so it cannot hold the <c>|</c>
    /// separator.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);
}
