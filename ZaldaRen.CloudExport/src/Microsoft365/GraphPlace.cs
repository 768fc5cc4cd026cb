namespace ZaldaRen.CloudExport.Microsoft365;

/// <summary>A place inside a Microsoft 365 service.</summary>
/// <remarks>
/// The location arrives as an opaque string, the same way the rest of ZaldaRen passes locations
/// around. A place is a site, a drive, or an item inside a drive; <see cref="Id"/> is the location it
/// is remembered by and <see cref="GraphLocations.Parse"/> reads it back.
/// </remarks>
public sealed record GraphPlace
{
    /// <param name="Site">The site's id, or null.</param>
    /// <param name="Drive">The drive's id, or null.</param>
    /// <param name="Item">Where to put the folder; null puts it at the drive's top.</param>
    public GraphPlace(string Site, string Drive, string Item)
    {
        // A place built directly is not checked here; only a place read back through
        // GraphLocations.Parse has its ids validated.
        this.Site = Site;
        this.Drive = Drive;
        this.Item = Item;
    }

    /// <summary>
    /// When set, Id is written from the site alone, even if Drive or Item are also set.
    /// </summary>
    public string Site { get; init; }

    /// <summary>
    /// ItemPath and ChildPath escape this, so a place with no drive cannot give a path.
    /// </summary>
    public string Drive { get; init; }

    /// <summary>
    /// Kept only together with Drive; Id writes both joined by the separator.
    /// </summary>
    public string Item { get; init; }

    /// <summary>Whether the place is a site; a site is a place of its own rather than one that has a drive.</summary>
    public bool IsSite => Site != null;

    /// <summary>Where the place is reached, escaped for the url a target name is joined onto.</summary>
    public string ItemPath
        => Item == null
            ? "/drives/" + Uri.EscapeDataString(Drive) + "/root"
            : "/drives/" + Uri.EscapeDataString(Drive) + "/items/" + Uri.EscapeDataString(Item);

    /// <summary>Where a child of the place goes, whether or not it exists yet.</summary>
    public string ChildPath(string name)
        => ItemPath + ":/" + Uri.EscapeDataString(name);

    /// <summary>The location the place is remembered by.</summary>
    public string Id
        => Site != null
            ? GraphLocations.SitePrefix + Site
            : Item != null
                ? GraphLocations.ItemPrefix + Drive + GraphLocations.Separator + Item
                : GraphLocations.DrivePrefix + Drive;
}
