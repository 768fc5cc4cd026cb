using System.Text.Json.Serialization;

namespace ZaldaRen.CloudExport.NucleusOne;

/// <summary>
/// A named object Nucleus One hands back on its own: an organization, a
/// project or a folder.
/// </summary>
/// <param name="Id">The item's ID.</param>
/// <param name="Name">The value to show.</param>
public sealed record NucleusOneItem(
    [property: JsonPropertyName("ID")] string Id,
    string Name);

/// <summary>
/// A page of organizations, for the destination list.
/// </summary>
/// <param name="Organizations">The organizations, in the server's order.</param>
public sealed record OrganizationPage(IReadOnlyList<NucleusOneItem> Organizations);

/// <summary>
/// A page of projects, for the destination list.
/// </summary>
/// <param name="Projects">The projects, in the server's order.</param>
public sealed record ProjectPage(IReadOnlyList<NucleusOneItem> Projects);

/// <summary>
/// A field defined on a project: its ID is the key a document uses for
/// the value, which <c>Name</c> is not.
/// </summary>
/// <param name="Id">The field's ID, as metadata keys it.</param>
/// <param name="Name">The field's name.</param>
/// <param name="Type">The field's type, such as <c>text</c>.</param>
public sealed record NucleusOneField(
    [property: JsonPropertyName("ID")] string Id,
    string Name,
    string Type);

/// <summary>
/// A page of field definitions, in the order the project lists them.
/// </summary>
/// <param name="Fields">The project's fields.</param>
public sealed record FieldPage(IReadOnlyList<NucleusOneField> Fields);

/// <summary>
/// A folder as the server lists it.
/// </summary>
/// <param name="Id">The folder's ID.</param>
/// <param name="Name">The folder's name.</param>
/// <param name="ParentId">
/// The folder it sits in, or <c>null</c> when it sits at its project's
/// root. The API spells it <c>ParentID</c>, which no naming policy
/// produces.
/// </param>
/// <param name="CreatedOn">When it was created, when the server said.</param>
public sealed record NucleusOneFolder(
    [property: JsonPropertyName("ID")] string Id,
    string Name,
    [property: JsonPropertyName("ParentID")] string? ParentId = null,
    DateTimeOffset? CreatedOn = null);

/// <summary>
/// A folder's direct sub-folders.
/// </summary>
/// <param name="Folders">The sub-folders.</param>
/// <param name="Complete">
/// True when the listing is all of them; false after a cap.
/// </param>
public sealed record NucleusOneFolderList(
    IReadOnlyList<NucleusOneFolder> Folders,
    bool Complete);
