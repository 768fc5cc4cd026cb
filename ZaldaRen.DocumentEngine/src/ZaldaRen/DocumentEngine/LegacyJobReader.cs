using System.Data.Common;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using ZaldaRen.Stubs.Windows;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads an earlier ZaldaRen's (ZaldaRen 5's) setup database on its SQL Server: the connections
/// its installations record, its jobs, one job's setup in the shape
/// <see cref="LegacySetupConversion"/> takes, and the example pages it keeps for that job's
/// classifications. It only reads; the earlier installation is never changed.
/// </summary>
/// <remarks>
/// ZaldaRen 5 is looked for where the service keeps its own install away from: its default
/// program folders, the folders its own registry key and its installed-programs entry name (both
/// registry views), and its data folder beside the service's. Each of those that holds
/// ConnectionInfo.xml (one of the names ZaldaRen 5 leaves at its data root) gives the connection
/// strings written in it. Where .NET runs without a registry, the keys are read from the
/// folder-backed machine record that stands in for HKLM.
/// </remarks>
internal sealed class LegacyJobReader : IAsyncDisposable
{
    private const string NoneVisible =
        "No earlier ZaldaRen database is visible on this machine, so there is no earlier job to bring over.";

    private const string VendorKey = @"SOFTWARE\Dravobex\ZaldaRen";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string ConnectionFile = "ConnectionInfo.xml";

    private readonly SqlConnection connection;
    private readonly string connectionSource;
    private readonly IReadOnlyList<LegacyConnectionChoice> connections;
    private readonly List<string> copyWarnings = [];

    private LegacyJobReader(SqlConnection connection, string connectionSource, IReadOnlyList<LegacyConnectionChoice> connections)
    {
        this.connection = connection;
        this.connectionSource = connectionSource;
        this.connections = connections;
    }

    /// <summary>Warnings gathered while examples were copied.</summary>
    internal IReadOnlyList<string> CopyWarnings => copyWarnings;

    /// <summary>Every earlier-installation connection visible here.</summary>
    internal static IReadOnlyList<LegacyConnectionChoice> DiscoverConnections() =>
        Discover().Select(found => found.Choice).ToList();

    /// <summary>
    /// Opens the chosen connection, or the only one there is. Only a connection found on this
    /// machine is opened: a request chooses among them and never brings its own.
    /// </summary>
    internal static async Task<LegacyJobReader> OpenAsync(CancellationToken cancellationToken, string? connectionSource)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var found = Discover();
        var (choice, source) = connectionSource is not null
            ? found.FirstOrDefault(item => item.Choice.Id == connectionSource) is { Choice: not null } chosen
                ? chosen
                : throw new InvalidOperationException("That earlier database connection is not visible on this machine.")
            : found.Count switch
            {
                0 => throw new InvalidOperationException(NoneVisible),
                1 => found[0],
                _ => throw new InvalidOperationException("More than one earlier ZaldaRen database is visible on this machine; choose the one to read."),
            };
        var builder = new SqlConnectionStringBuilder(choice.Id);
        // A connection string that does not ask for encryption is opened as older clients opened
        // it, without asking; a server that requires encryption still gets it.
        if (!new DbConnectionStringBuilder { ConnectionString = choice.Id }.ContainsKey("Encrypt"))
            builder.Encrypt = SqlConnectionEncryptOption.Optional;
        var connection = new SqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken);
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
        return new LegacyJobReader(connection, source, found.Select(item => item.Choice).ToList());
    }

    /// <summary>The database's jobs, each with the document types and fields an import brings over.</summary>
    internal async Task<LegacyInstallation> ListAsync(CancellationToken cancellationToken)
    {
        var tables = await ReadSetupTablesAsync(cancellationToken);
        var jobs = (tables.TryGetValue("Job", out var job) ? job.Rows : []).Select(row =>
        {
            var id = LegacySetupDump.Column(row, "Id");
            var setup = Prepare(tables, id, id, out _);
            return new LegacyJobSummary(id, LegacySetupDump.Column(row, "Name") ?? "", setup.Job.DocumentTypes
                .Select(type => new LegacyTypeSummary(type.Id, type.Name, type.Fields.Select(field => field.Name).ToList()))
                .ToList());
        }).OrderBy(summary => summary.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return new LegacyInstallation(connection.Database, jobs, connectionSource, connections);
    }

    /// <summary>One job's setup as a new job under the import's id, with what the importer should review.</summary>
    internal async Task<LegacyPreparedSetup> ReadSetupAsync(Guid sourceJobId, string importId, CancellationToken cancellationToken)
    {
        var setup = Prepare(await ReadSetupTablesAsync(cancellationToken), sourceJobId.ToString(), importId, out var warnings);
        return setup with { Warnings = setup.Warnings.Concat(warnings).ToList() };
    }

    /// <summary>
    /// Copies the pages the job's classifications were taught from (each DocumentSignature keeps
    /// its page in its binary column) into the directory, one file an example, which carries the
    /// signature's id and is typed by the signature's classification.
    /// </summary>
    internal async Task<IReadOnlyList<LegacyExample>> CopyExamplesAsync(
        Guid sourceJobId, string directory, int recentPages, CancellationToken cancellationToken)
    {
        var examples = new List<LegacyExample>();
        await using (var find = new SqlCommand("""
            SELECT TOP (1) COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_NAME = @table AND DATA_TYPE IN ('varbinary', 'image', 'binary')
            ORDER BY ORDINAL_POSITION
            """, connection))
        {
            find.Parameters.AddWithValue("@table", "DocumentSignature");
            if (await find.ExecuteScalarAsync(cancellationToken) is not string page)
            {
                copyWarnings.Add("The earlier database keeps no example pages, so only the setup was brought over.");
            }
            else
            {
                await using var command = new SqlCommand($"""
                    SELECT s.Id, s.ClassificationId, s.[{page.Replace("]", "]]")}]
                    FROM DocumentSignature s
                    JOIN Classification c ON c.Id = s.ClassificationId
                    JOIN ClassificationLevel l ON l.Id = c.ClassificationLevelId
                    WHERE l.JobId = @job
                    ORDER BY s.Id
                    """, connection);
                command.Parameters.AddWithValue("@job", sourceJobId);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                var unreadable = 0;
                while (await reader.ReadAsync(cancellationToken))
                {
                    var bytes = reader.IsDBNull(2) ? [] : reader.GetFieldValue<byte[]>(2);
                    if (PageExtension(bytes) is not { } extension)
                    {
                        unreadable++;
                        continue;
                    }
                    // Files are named by their place in the signature order, so a retried copy
                    // writes the same names and no earlier value becomes a path.
                    var fileName = $"training-{examples.Count + 1:D4}{extension}";
                    await File.WriteAllBytesAsync(Path.Combine(directory, fileName), bytes, cancellationToken);
                    var signature = Cell(reader.GetValue(0))!;
                    examples.Add(new LegacyExample(signature, fileName, "training-example", Cell(reader.GetValue(1))!, signature));
                }
                if (unreadable > 0)
                    copyWarnings.Add($"{unreadable} earlier example page{(unreadable == 1 ? " is" : "s are")} in no format ZaldaRen reads and {(unreadable == 1 ? "was" : "were")} left out.");
            }
        }
        // The setup database keeps the pages its jobs were taught from, not the pages they read.
        if (recentPages > 0)
            copyWarnings.Add("The earlier database keeps no recent pages of its jobs, so none were brought over.");
        return examples;
    }

    public ValueTask DisposeAsync() => connection.DisposeAsync();

    /// <summary>The job's setup in the tables, converted under <paramref name="newJobId"/>.</summary>
    private static LegacyPreparedSetup Prepare(Dictionary<string, LegacySetupDump.Table> tables, string jobId, string newJobId,
        out IReadOnlyList<string> warnings) =>
        LegacySetupConversion.Convert(LegacySetupDump.Source(tables, [], jobId, out warnings), newJobId, DateTimeOffset.UtcNow);

    /// <summary>
    /// The tables the conversion reads, with those of their columns the database has
    /// (Classification's ParentClassificationId too, where it is there), in the dump's form.
    /// </summary>
    private async Task<Dictionary<string, LegacySetupDump.Table>> ReadSetupTablesAsync(CancellationToken cancellationToken)
    {
        var present = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        await using (var command = new SqlCommand("SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS", connection))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                if (!present.TryGetValue(reader.GetString(0), out var columns))
                    present[reader.GetString(0)] = columns = new(StringComparer.OrdinalIgnoreCase);
                columns.Add(reader.GetString(1));
            }
        }
        var tables = new Dictionary<string, LegacySetupDump.Table>(StringComparer.Ordinal);
        foreach (var (name, wanted) in LegacySetupDump.Read)
        {
            if (!present.TryGetValue(name, out var columns)) continue;
            var read = (name == "Classification" ? [.. wanted, "ParentClassificationId"] : wanted).Where(columns.Contains).ToArray();
            var rows = new List<IReadOnlyDictionary<string, string>>();
            // A table holding none of the columns is kept empty, so the conversion names what it lacks.
            tables[name] = new LegacySetupDump.Table(name, read, rows, 0);
            if (read.Length == 0) continue;
            await using var command = new SqlCommand(
                $"SELECT {string.Join(", ", read.Select(column => "[" + column + "]"))} FROM [{name}]", connection);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                rows.Add(read.Select((column, index) => (column, Cell(reader.GetValue(index))))
                    .ToDictionary(cell => cell.column, cell => cell.Item2!, StringComparer.Ordinal));
        }
        return tables;
    }

    /// <summary>A value as the dump writes it: no value as null, a flag as 1 or 0.</summary>
    private static string? Cell(object value) => value switch
    {
        DBNull => null,
        bool flag => flag ? "1" : "0",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>The extension of a page file the engine reads, from its first bytes; null for anything else.</summary>
    private static string? PageExtension(byte[] bytes) => bytes switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => ".png",
        [0xFF, 0xD8, 0xFF, ..] => ".jpg",
        [0x49, 0x49, 0x2A, 0x00, ..] or [0x4D, 0x4D, 0x00, 0x2A, ..] => ".tif",
        [0x25, 0x50, 0x44, 0x46, ..] => ".pdf",
        [0x47, 0x49, 0x46, 0x38, ..] => ".gif",
        [0x42, 0x4D, ..] => ".bmp",
        _ => null,
    };

    /// <summary>Each connection string ZaldaRen 5 recorded, with the file it was found in.</summary>
    private static List<(LegacyConnectionChoice Choice, string Source)> Discover()
    {
        var found = new List<(LegacyConnectionChoice Choice, string Source)>();
        foreach (var folder in EarlierLocations())
        {
            var file = Path.Combine(folder, ConnectionFile);
            if (!File.Exists(file)) continue;
            foreach (var text in ConnectionStrings(file))
            {
                SqlConnectionStringBuilder builder;
                try
                {
                    builder = new SqlConnectionStringBuilder(text);
                }
                catch (Exception exception) when (exception is ArgumentException or FormatException or KeyNotFoundException)
                {
                    EngineLog.Write($"Legacy import: a connection string of an earlier installation could not be read ({EngineLogTerm.Kind(exception)})");
                    continue;
                }
                if (found.Any(item => item.Choice.Id == text)) continue;
                var database = builder.InitialCatalog is { Length: > 0 } catalog ? catalog : null;
                var server = builder.DataSource is { Length: > 0 } dataSource ? dataSource : null;
                found.Add((new LegacyConnectionChoice(text,
                    $"{database ?? "ZaldaRen 5"} on {server ?? "this computer"} ({file})", database, server), file));
            }
        }
        return found;
    }

    /// <summary>The values of every ConnectionString element or attribute in the file.</summary>
    private static IEnumerable<string> ConnectionStrings(string file)
    {
        XDocument document;
        try
        {
            document = XDocument.Load(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or XmlException)
        {
            EngineLog.Write($"Legacy import: an earlier installation's connection file could not be read ({EngineLogTerm.Kind(exception)})");
            return [];
        }
        static bool Named(XName name) => name.LocalName.Equals("ConnectionString", StringComparison.OrdinalIgnoreCase);
        return document.Descendants().SelectMany(element => element.Attributes().Where(attribute => Named(attribute.Name))
                .Select(attribute => attribute.Value)
                .Concat(Named(element.Name) && !element.HasElements ? [element.Value] : Array.Empty<string>()))
            .Select(value => value.Trim()).Where(value => value.Length > 0);
    }

    /// <summary>
    /// The folders an installation of ZaldaRen 5 may keep its data in: its default program
    /// folders, its data folder beside the service's, and what its registry key and its
    /// installed-programs entry (ZaldaRen's, published by Dravobex) record.
    /// </summary>
    private static IEnumerable<string> EarlierLocations()
    {
        string[] installValues = ["InstallPath", "InstallDir", "InstallLocation"];
        static string? EntryLocation(Func<string, string?> value) =>
            value("DisplayName")?.Contains("ZaldaRen", StringComparison.OrdinalIgnoreCase) == true
            && value("Publisher")?.Contains("Dravobex", StringComparison.OrdinalIgnoreCase) == true
                ? value("InstallLocation") : null;
        var found = new List<string?>(new[]
        {
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
        }.Select(folder => Environment.GetFolderPath(folder) is { Length: > 0 } root ? Path.Combine(root, "Dravobex", "ZaldaRen") : null));
        if (!OperatingSystem.IsWindows())
        {
            var vendor = MachineRecordFolder.Read(VendorKey);
            found.AddRange(installValues.Select(name => vendor?.GetValueOrDefault(name)));
            foreach (var name in MachineRecordFolder.SubKeyNames(UninstallKey))
            {
                var entry = MachineRecordFolder.Read(UninstallKey + "\\" + name);
                found.Add(EntryLocation(value => entry?.GetValueOrDefault(value)));
            }
        }
        else
        {
            // A 32-bit installer records under the 32-bit view, a 64-bit one under the 64-bit view.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var vendor = machine.OpenSubKey(VendorKey);
                    found.AddRange(installValues.Select(name => vendor?.GetValue(name) as string));
                    using var uninstall = machine.OpenSubKey(UninstallKey);
                    foreach (var name in uninstall?.GetSubKeyNames() ?? [])
                    {
                        using var entry = uninstall!.OpenSubKey(name);
                        found.Add(EntryLocation(value => entry?.GetValue(value) as string));
                    }
                }
                catch (Exception exception)
                    when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                    // A view this account may not read says nothing about the other one.
                }
            }
        }
        return found.OfType<string>().Where(Path.IsPathFullyQualified).Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
