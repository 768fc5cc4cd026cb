using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.NucleusOne;

// Provider and session for Nucleus One.

/// <summary>One page of a folder listing, with the cursor for the next.</summary>
public sealed record FolderPage(IReadOnlyList<NucleusOneFolder> DocumentFolders, string? Cursor);

/// <summary>
/// Nucleus One as a storage provider, reached with an API key.
/// </summary>
public sealed class NucleusOneStorage : IStorageProvider
{
    private NucleusOneClient _client;
    private readonly NucleusOneFolders _folders;

    /// <summary>Nothing is read and nothing is sent.</summary>
    public NucleusOneStorage(NucleusOneClient client, CloudEndpoints endpoints, TimeProvider clock)
    {
        _client = client;
        _folders = new NucleusOneFolders(clock);
        Info = new StorageProviderInfo(
            StorageKinds.NucleusOne,
            "Nucleus One",
            new Uri(endpoints.NucleusOne),
            new Uri(endpoints.NucleusOne),
            Array.Empty<string>(),
            NameRules,
            ApiKey: true);
    }

    public StorageProviderInfo Info { get; }

    /// <summary>A session over the key Connect returned.</summary>
    public IStorageSession Open(string accessToken) => new NucleusOneSession(_client, _folders, accessToken);

    /// <summary>SHA-256 of the content, as hex.</summary>
    public string ContentHash(byte[] content) => Convert.ToHexString(SHA256.HashData(content));

    /// <summary>Nothing to undo: an API key is not revoked from here.</summary>
    public Task<bool> RevokeAsync(StorageTokens tokens, CancellationToken cancellationToken) => Task.FromResult(false);

    /// <summary>
    /// The platform's naming rules: the characters Windows forbids, its reserved names, and the length limits.
    /// </summary>
    public static readonly StorageNameRules NameRules = new(
        "\"*:<>?/\\|", 255, 1024, StorageNameRules.WindowsReserved, Array.Empty<string>(), Array.Empty<string>());
}

/// <summary>
/// One Nucleus One session over an API key. Plain file operations are not supported; documents go through the
/// service's upload queue.
/// </summary>
internal sealed class NucleusOneSession : IStorageSession, IRepositorySession
{
    private NucleusOneClient _client;
    private NucleusOneFolders _folders;
    private string _key;

    private const string Product = "Nucleus One";

    public NucleusOneSession(NucleusOneClient client, NucleusOneFolders folders, string key)
    {
        _client  = client;
        _folders = folders;
        _key     = key;
    }

    /// <summary>
    /// Who this is: the organization the key belongs to. With more than one organization the count of the others
    /// is said plainly, because the one shown is not the only one there is. A long enough key shows its last four characters.
    /// </summary>
    public async Task<StorageAccount> AccountAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<NucleusOneItem> organizations = await _client.ListOrganizationsAsync(_key, cancellationToken);
        if (organizations.Count == 0)
        {
            throw new EgressException(
                EgressFailure.Invalid,
                $"The API key's user belongs to no Nucleus One organization.");
        }

        // With three organizations the account reads "First and 2 more", naming only the first as
        // the service listed it.
        string organization = organizations.Count == 1
            ? organizations[0].Name
            : $"{organizations[0].Name} and {organizations.Count - 1} more";
        // Shorter keys show no tail: four characters of a key under twelve would give away too
        // much of it. With a 40-character key, the last four are shown.
        string saying = _key.Length >= 12
            ? $" (key ending {_key[^4..]})"
            : string.Empty;
        return new StorageAccount(organization + saying);
    }

    // Browsing moves down the same ladder the place id names: organizations, then their projects, then a tree
    // under a project. Projects are the repositories, so choosing one chooses a library.
    public async Task<IReadOnlyList<StorageEntry>> BrowseAsync(string? parentId, string? query, CancellationToken cancellationToken)
    {
        if (parentId is null)
        {
            IReadOnlyList<NucleusOneItem> organizations = await _client.ListOrganizationsAsync(_key, cancellationToken);
            return organizations
                .Where(o => string.IsNullOrWhiteSpace(query) || o.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(o => new StorageEntry(NucleusOneLocation.OrganizationEntry(o.Id), o.Name, "site", false))
                .ToList();
        }

        // TryParse gives the organization id for every valid place; a null location means the
        // place is an organization itself, so its projects are listed next.
        if (!NucleusOneLocation.TryParse(parentId, out string organizationId, out NucleusOneLocation? location))
        {
            throw new EgressException(EgressFailure.Invalid, "Nucleus One has no such place.");
        }

        if (location is null)
        {
            // Below the organizations the query is not applied: every project is listed.
            IReadOnlyList<NucleusOneItem> projects = await _client.ListProjectsAsync(_key, organizationId, cancellationToken);
            return projects
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(p => new StorageEntry(new NucleusOneLocation(organizationId, p.Id, null).Id, p.Name, "library", true))
                .ToList();
        }

        var page = await _client.ListFoldersAsync(_key, location, location.FolderId, cancellationToken);
        return page.Folders
            .Where(f => !string.IsNullOrEmpty(f.Id))
            .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(f => new StorageEntry((location with { FolderId = f.Id }).Id, f.Name, "folder", true))
            .ToList();
    }

    /// <summary>A folder: a project's tree, starting at its root. A project the key cannot see is nothing there.</summary>
    public async Task<StorageFolder?> FolderAsync(string locationId, CancellationToken cancellationToken)
    {
        if (!NucleusOneLocation.TryParse(locationId, out string organizationId, out NucleusOneLocation? location) || location is null)
        {
            return null;
        }

        IReadOnlyList<NucleusOneItem> projects;
        // A 404 on the organization means the place is gone or hidden from this key, which is
        // answered as no folder rather than an error. Any other failure still throws.
        try { projects = await _client.ListProjectsAsync(_key, organizationId, cancellationToken); }
        catch (EgressException exception) when (exception.StatusCode == 404) { return null; }

        NucleusOneItem? project = NucleusOneLocation.Find(projects, location.ProjectId);
        if (project is null)
        {
            return null;
        }

        // The project id is replaced by the one the service returned, so the folder id uses the
        // service's own form of it even when the lookup matched it another way.
        location = location with { ProjectId = project.Id };
        if (location.FolderId is null)
        {
            return new StorageFolder(location.Id, project.Name);
        }

        NucleusOneFolder? folder = await _client.FolderAsync(_key, location, location.FolderId, cancellationToken);
        // A folder id the service no longer knows gives null, the same as a missing project.
        return folder is null ? null : new StorageFolder(location.Id, folder.Name);
    }

    public async Task<StorageFolder> EnsureFolderAsync(StorageFolder parent, string name, CancellationToken cancellationToken)
    {
        NucleusOneLocation location = Parse(parent.Id);
        // Only the one name is ensured, under the parent's folder or the project's root when it
        // has none.
        string? folderId = await _folders.EnsureAsync(new NucleusOneFolders.Project(_client, _key, location), location.FolderId, new[] { name }, cancellationToken);
        return new StorageFolder((location with { FolderId = folderId }).Id, name);
    }

    public Task<StorageItem?> FindAsync(StorageFolder folder, string name, CancellationToken cancellationToken) => throw Unsupported();

    public Task<StorageItem> UploadAsync(StorageUpload upload, CancellationToken cancellationToken) => throw Unsupported();

    public Task DeleteAsync(StorageItem item, CancellationToken cancellationToken) => throw Unsupported();

    public Task<MetadataOutcome> DescribeAsync(StorageItem item, IReadOnlyList<KeyValuePair<string, string>> values, CancellationToken cancellationToken) => throw Unsupported();

    /// <summary>
    /// A repository record: its project's fields filled in, its file put to the service's own storage, and the
    /// queue told to take it in.
    /// </summary>
    public async Task<RepositoryReceipt> AddAsync(RepositoryDocument document, Action committing, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(committing);

        NucleusOneLocation location = Parse(document.Location.Id);

        // A field the map expects and the project does not have is named here, by name, before anything is
        // sent: the project's own fields are the error to read, not a rejection of the record.
        IReadOnlyList<NucleusOneField> fields = await FieldsOfAsync(location, document.FieldMap, cancellationToken);

        // The document's folder, named from its path.
        string? folderId = await _folders.EnsureAsync(
            new NucleusOneFolders.Project(_client, _key, location), location.FolderId, document.Name.Folders, cancellationToken);

        // Reserve first: the service returns where to put the bytes.
        JsonObject reservation = await _client.ReserveUploadAsync(_key, location, cancellationToken);
        // The address is checked before any bytes move, so a reservation without a usable https
        // address (or http on loopback) stops the filing before content is sent anywhere.
        Uri destination = SignedUrl(reservation);

        // The bytes, on the service's storage. Nothing of the record is final until the queue takes it.
        await _client.PutContentAsync(destination, document.Pdf, cancellationToken);

        // Now the record itself, in the service's own shape. Values that do not fit their field are left out, and named.
        (JsonObject values, IReadOnlyList<string> skipped) = NucleusOneValues.Build(document.Fields, fields, document.FieldMap);

        string fileName = document.Name.FileName("pdf", 1);
        // The record sent to the queue is the reservation object itself with these fields added,
        // so whatever else the service put in the reservation goes back unchanged.
        reservation["OriginalFilename"]  = fileName;
        reservation["OriginalFileSize"]  = document.Pdf.Length;
        reservation["FieldIDsAndValues"] = values;
        if (folderId is not null)
        {
            // With no folder id the key is left out entirely rather than sent empty, and the
            // document lands at the project's root.
            reservation["DocumentFolderID"] = folderId;
        }

        // The last thing before finalisation.
        committing();

        await _client.FinalizeAsync(_key, location, reservation, Array.Empty<string>(), cancellationToken);

        // UniqueId is preferred as the receipt's version; ObjectName stands in only when the
        // reservation has no UniqueId, and with neither the version is null.
        string? version = reservation["UniqueId"]?.GetValue<string>() ?? reservation["ObjectName"]?.GetValue<string>();
        return new RepositoryReceipt(fileName, document.Name.FolderPath, version, skipped);
    }

    /// <summary>
    /// Checks a location: its fields read, and the queue's own reservation made and dropped, so its acceptance is
    /// known rather than assumed. A reservation is what exercises it without writing a document.
    /// </summary>
    public async Task<IReadOnlyList<RepositoryField>> CheckAsync(StorageFolder location, IReadOnlyList<FieldMapping> map, CancellationToken cancellationToken)
    {
        NucleusOneLocation place = Parse(location.Id);
        IReadOnlyList<NucleusOneField> fields = await FieldsOfAsync(place, map, cancellationToken);

        JsonObject reservation = await _client.ReserveUploadAsync(_key, place, cancellationToken);
        // Called only for its check: it throws when the reservation carries no usable upload
        // address. The reservation is then dropped and nothing is uploaded.
        SignedUrl(reservation);

        return fields.Select(f => new RepositoryField(f.Name, f.Type)).ToList();
    }

    /// <summary>The location's fields.</summary>
    public async Task<IReadOnlyList<RepositoryField>> FieldsAsync(StorageFolder location, CancellationToken cancellationToken) =>
        (await _client.ListFieldsAsync(_key, Parse(location.Id), cancellationToken))
        .Select(f => new RepositoryField(f.Name, f.Type)).ToList();

    // The project's fields, after checking that none of the map's targets is missing from it.
    private async Task<IReadOnlyList<NucleusOneField>> FieldsOfAsync(NucleusOneLocation location, IReadOnlyList<FieldMapping> map, CancellationToken cancellationToken)
    {
        IReadOnlyList<NucleusOneField> fields = await _client.ListFieldsAsync(_key, location, cancellationToken);
        string? missing = FieldMap.MissingTarget(map, fields.Select(f => f.Name));
        if (missing is not null)
        {
            throw new EgressException(EgressFailure.Invalid, $"The {Product} project has no field called {missing}. Change the field map.");
        }

        return fields;
    }

    /// <summary>The reservation's upload address, read as an address rather than trusted to be one.</summary>
    private static Uri SignedUrl(JsonObject reservation)
    {
        string? text = reservation["SignedUrl"]?.GetValue<string>();
        // Http is accepted only on loopback; any other non-https scheme, a relative address or a
        // missing value is refused.
        if (text is null || !Uri.TryCreate(text, UriKind.Absolute, out Uri? address)
            || (address.Scheme != Uri.UriSchemeHttps && !(address.Scheme == Uri.UriSchemeHttp && address.IsLoopback)))
        {
            throw new EgressException(EgressFailure.Invalid, "Nucleus One did not give an upload address.");
        }

        return address;
    }

    /// <summary>The place an id names, as this provider's own: the ones it writes to are projects.</summary>
    private static NucleusOneLocation Parse(string id)
    {
        // An organization-only id parses but has a null location, and is refused here: documents
        // are filed only to projects or their folders.
        if (!NucleusOneLocation.TryParse(id, out _, out NucleusOneLocation? location) || location is null)
        {
            throw new EgressException(EgressFailure.Invalid, "Choose a Nucleus One project or folder.");
        }

        return location;
    }

    private static NotSupportedException Unsupported() =>
        new("Nucleus One files documents through its upload queue.");
}

/// <summary>
/// Repository field values in Nucleus One's own shape: each value a one-element list keyed by the field's id.
/// A date in its own shape, a number or a currency sent plainly, a yes or a no as <c>true</c>/<c>false</c>.
/// A value that does not fit its field's kind is named and left out.
/// </summary>
public static class NucleusOneValues
{
    // The service's own names for the fields it files by kind: whatever is not one of these is read as text.
    public const string DateType     = "FieldType_Date";
    public const string NumberType   = "FieldType_Number";
    public const string CurrencyType = "FieldType_Currency";
    public const string BoolType     = "FieldType_Bool";

    /// <summary>
    /// The values, from the document's values and the project's own fields, and the names left out and why. The field
    /// map runs first.
    /// </summary>
    public static (JsonObject Values, IReadOnlyList<string> Skipped) Build(
        IReadOnlyList<KeyValuePair<string, string>> fields,
        IReadOnlyList<NucleusOneField> projectFields,
        IReadOnlyList<FieldMapping> map)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(projectFields);

        // Matching is case-insensitive, so "Invoice No" and "invoice no" in the map reach the same
        // project field.
        var byName = projectFields
            .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var values = new JsonObject();
        // Values whose map line has no target are named before the mapped values are built, so
        // they lead the skipped list.
        var skipped = LeftOutByMap(fields, map).ToList();
        foreach ((string name, string value) in FieldMap.Apply(fields, map))
        {
            // A project with two fields of one name, or a name given twice: the first is used.
            if (!byName.TryGetValue(name, out NucleusOneField? field) || values.ContainsKey(field.Id))
            {
                continue;
            }

            string? cleaned = Clean(value, field.Type);
            if (cleaned is null)
            {
                // The value is quoted as it was given, before cleaning, so the message shows what
                // was actually in the document.
                skipped.Add($"\"{value}\" is not a {Describe(field.Type)} for the Nucleus One field {field.Name}");
                continue;
            }

            // Each value goes as a one-element list, so a date becomes ["2024-03-01"]-style text
            // in a JsonArray rather than a bare string.
            values[field.Id] = new JsonArray(JsonValue.Create(cleaned));
        }

        return (values, skipped);
    }

    /// <summary>Text in the project's own shape for its kind: a date in its own (or none), a number sent as a number, <c>true</c>/<c>false</c>.</summary>
    public static string? Clean(string value, string type)
    {
        ArgumentNullException.ThrowIfNull(value);

        return type switch
        {
            DateType     => ExportValues.TryIsoDate(value, out string date) ? date : null,
            NumberType or
            CurrencyType => ExportValues.TryNumber(value, out decimal amount) ? ExportValues.Invariant(amount) : null,
            BoolType     => ExportValues.TryBool(value, out bool yes) ? yes ? "true" : "false" : null,
            _            => value,
        };
    }

    // A value the map never put anywhere, said once, naming what was there; a map line with nothing to carry
    // is not a value to say.
    private static IEnumerable<string> LeftOutByMap(IReadOnlyList<KeyValuePair<string, string>> fields, IReadOnlyList<FieldMapping> map) =>
        FieldMap.Normalise(map)
            .Where(m => m.Target.Length == 0 && fields.Any(f => !string.IsNullOrWhiteSpace(f.Value) && string.Equals(f.Key, m.Field, StringComparison.OrdinalIgnoreCase)))
            .Select(m => m.Field + " is left out: its field map line has no Nucleus One field");

    private static string Describe(string type) => type switch
    {
        DateType => "date",
        BoolType => "yes or no",
        _        => "number",
    };
}
