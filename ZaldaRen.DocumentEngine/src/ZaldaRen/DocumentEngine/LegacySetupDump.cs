using ZaldaRen.DocumentEngine;
namespace ZaldaRen.DocumentEngine;
/// <summary>
/// Reads the setup of one job out of the text dump of a ZaldaRen 5 setup
/// database: a section per table, a header line of column names, a dashes
/// line, then one row per line with its cells between pipes.
/// </summary>
public static class LegacySetupDump
{
    /// <summary>
    /// Every table the dump may hold; a section of any other name is reported.
    /// </summary>
    internal static readonly IReadOnlyList<string> Tables =
    [
        "Classification", "ClassificationLevel", "ContentCentralClassification",
        "ContentCentralConnection", "ContentCentralIndexField",
        "DocumentDefinitionCache", "DocumentDefinitionCacheCompositeRule",
        "DocumentSignature", "ExportProfile", "IndexField",
        "IndexFieldProperties", "IndexFieldRule", "IndexFieldRuleItem",
        "IndexFieldSelection", "Job", "JobClassificationRule",
        "JobClassificationRuleSet", "JobClassificationRuleSetItem",
        "SystemSetting", "UserJob",
    ];

    /// <summary>
    /// The tables the conversion reads, and the columns it needs of each.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string[]> Read =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["Job"] = ["Id", "Name"],
            ["ClassificationLevel"] = ["Id", "JobId", "Level", "IsEnabled"],
            ["Classification"] = ["Id", "Name", "IsEnabled", "ClassificationLevelId", "ParentClassificationIdForInheritance"],
            ["IndexField"] = ["Id", "ClassificationId", "Name", "DisplayIndex", "JobFieldId", "GlobalFieldId", "IndexFieldPropertiesId", "JobId", "IsEnabled"],
            ["IndexFieldProperties"] = ["Id", "Type", "IsRequired", "AllowMultipleValues"],
            ["IndexFieldRule"] = ["Id", "RuleType"],
            ["IndexFieldRuleItem"] = ["IndexFieldId", "IndexFieldRuleId", "Enabled"],
            ["JobClassificationRuleSet"] = ["JobId", "ClassificationId"],
        };

    /// <summary>
    /// The tables a conversion cannot do without: a missing one is named next
    /// to the dump's other defects and fails the conversion.
    /// </summary>
    private static readonly string[] Required =
        ["Job", "ClassificationLevel", "Classification", "IndexField", "IndexFieldProperties"];

    /// <summary>
    /// The dump, as the tool writes it: a section per table ("table", dashes,
    /// "=== Name", a header line, a dashes line, then one line per row with
    /// its cells between pipes, "NULL" standing for no value). Sections run to
    /// the next section's first line.
    /// </summary>
    /// <returns>
    /// The sections by name (duplicates reported and the repeated section
    /// ignored), and the defects found, named by line.
    /// </returns>
    /// <remarks>A row whose cell count differs from its header's is left out and counted; where the conversion reads that table, the row is also reported.</remarks>
    internal static (Dictionary<string, Table> Sections, List<string> Mistakes) Parse(string text)
    {
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var sections = new Dictionary<string, Table>(StringComparer.Ordinal);
        var mistakes = new List<string>();
        var index = 0;
        bool StartsSection(int at) => at + 2 < lines.Length
            && lines[at].Trim() == "table" && IsDashes(lines[at + 1], 1)
            && lines[at + 2].StartsWith("=== ", StringComparison.Ordinal);
        void Skip()
        {
            while (index < lines.Length && !StartsSection(index))
                index++;
        }
        while (index < lines.Length && lines[index].Trim().Length == 0)
            index++;
        if (index < lines.Length && !StartsSection(index))
        {
            mistakes.Add($"line {index + 1}: the dump does not start with a section (\"table\", dashes, \"=== <Table>\").");
            // Text before the first section is reported once and then skipped.
            while (index < lines.Length && !StartsSection(index))
                index++;
        }
        while (index < lines.Length)
        {
            // Only reached at a section's start; lines outside any section were already skipped.
            if (!StartsSection(index))
            {
                index++;
                continue;
            }
            var name = lines[index + 2][4..].Trim();
            // After this step index points at the header line, so index itself is the 1-based
            // number of the "===" line.
            index += 3;
            if (!Tables.Contains(name, StringComparer.Ordinal))
            {
                mistakes.Add($"line {index}: unknown section \"{name}\".");
                Skip();
                continue;
            }
            // The first section of a name wins; a later one is reported and skipped whole.
            if (sections.ContainsKey(name))
            {
                mistakes.Add($"line {index}: section {name} appears twice.");
                Skip();
                continue;
            }
            // A header needs a line after it for its dashes; a header on the last line counts as
            // none.
            if (index + 1 >= lines.Length || lines[index].Trim().Length == 0)
            {
                mistakes.Add($"line {index + 1}: section {name} has no header.");
                Skip();
                continue;
            }
            var columns = lines[index].Split('|').Select(column => column.Trim()).ToArray();
            // An empty column name, as from a leading or trailing pipe, rejects the header.
            if (columns.Any(column => column.Length == 0) || !IsDashes(lines[index + 1], columns.Length))
            {
                mistakes.Add($"line {index + 1}: section {name}'s header is not followed by its dashes line.");
                Skip();
                continue;
            }
            index += 2;
            var rows = new List<IReadOnlyDictionary<string, string>>();
            var malformed = 0;
            while (index < lines.Length && !StartsSection(index))
            {
                var raw = lines[index];
                // A value may hold line breaks: a row holds exactly the
                // header's columns, so too few cells on a line means the value
                // continues on the next.
                var cells = raw.Split('|');
                // An empty line between rows is skipped, but a line of spaces is not and is read
                // as a row.
                if (raw.Length == 0)
                {
                    index++;
                    continue;
                }
                var start = index;
                // Lines are joined until the header's cell count is reached or the next section
                // starts; a value holding a pipe overshoots the count and the row is dropped.
                while (cells.Length < columns.Length && index + 1 < lines.Length
                    && !StartsSection(index + 1))
                {
                    raw += "\n" + lines[index + 1];
                    index++;
                    cells = raw.Split('|');
                }
                index++;
                // Both too many cells and too few left at the end of a section land here.
                if (cells.Length != columns.Length)
                {
                    malformed++;
                    if (Read.ContainsKey(name))
                        mistakes.Add($"line {start + 1}: a row of {name} has {cells.Length} cells for {columns.Length} columns (a value holds a pipe).");
                    continue;
                }
                var row = new Dictionary<string, string>(StringComparer.Ordinal);
                for (var column = 0; column < columns.Length; column++)
                    row[columns[column]] = cells[column] == "NULL" ? null! : cells[column];
                rows.Add(row);
            }
            sections[name] = new(name, columns, rows, malformed);
        }
        return (sections, mistakes);
    }

    /// <summary>
    /// A dashes line: exactly one dash-run per column, and no part holding any
    /// other character.
    /// </summary>
    private static bool IsDashes(string line, int columns)
    {
        var parts = line.Trim().Split('|');
        // The line is trimmed first, so outer spaces are allowed but spaces inside a part are not.
        return parts.Length == columns && parts.All(part => part.Length > 0 && part.All(character => character == '-'));
    }

    /// <summary>
    /// The setup of one job in the dump: the job given by its id or name (or,
    /// when none is given, the dump's only job), the enabled classifications
    /// of its enabled levels, and its enabled index fields with their
    /// properties and barcode rules.
    /// </summary>
    /// <returns>The warnings: tables that could not be read in part or are missing without failing the conversion.</returns>
    /// <exception cref="InvalidDataException">A dump with defects or missing sections or columns, or one in which the job cannot be determined.</exception>
    public static LegacySetupSource Source(string text, string job, out IReadOnlyList<string> warnings)
    {
        // A null text parses as an empty dump, which then fails only through the missing required
        // sections.
        var (tables, mistakes) = Parse(text ?? "");
        return Source(tables, mistakes, job, out warnings);
    }

    /// <summary>
    /// The setup of one job in tables read from a dump, or from the setup database itself
    /// (<see cref="LegacyJobReader"/>), with the defects found reading them.
    /// </summary>
    internal static LegacySetupSource Source(Dictionary<string, Table> tables, List<string> mistakes, string job, out IReadOnlyList<string> warnings)
    {
        var warningLines = new List<string>();
        mistakes.AddRange(Required.Where(name => !tables.ContainsKey(name))
            .Select(name => "section " + name + " is missing."));
        // A column is checked only where its section exists; a missing optional section is a
        // warning, not a defect.
        foreach (var (name, columns) in Read)
        {
            if (tables.TryGetValue(name, out var table))
                mistakes.AddRange(columns.Where(column => !table.Columns.Contains(column, StringComparer.Ordinal))
                    .Select(column => $"section {name} has no column {column}."));
        }
        foreach (var table in tables.Values.Where(table => table.MalformedRows > 0 && !Read.ContainsKey(table.Name)))
            warningLines.Add($"{table.MalformedRows} {(table.MalformedRows == 1 ? "row" : "rows")} of {table.Name} could not be read (a value holds a pipe); the conversion does not use that table.");
        foreach (var name in new[] { "IndexFieldRule", "IndexFieldRuleItem" }.Where(name => !tables.ContainsKey(name)))
            warningLines.Add("section " + name + " is missing, so no field is known to be read from a barcode.");
        if (mistakes.Count > 0)
            throw new InvalidDataException("The ZaldaRen 5 setup dump cannot be read: " + string.Join(" ", mistakes.Take(20)));

        IReadOnlyList<IReadOnlyDictionary<string, string>> Rows(string name)
            => tables.TryGetValue(name, out var table) ? table.Rows : [];
        bool Identified(IReadOnlyDictionary<string, string> row)
            => Same(Column(row, "Id"), job.Trim()) || Same(Column(row, "Name")?.Trim(), job.Trim());

        var jobs = Rows("Job");
        List<IReadOnlyDictionary<string, string>> matching;
        // With a job given, it may match by id or by trimmed name, ignoring case; with none, the
        // dump must hold exactly one job.
        if (!string.IsNullOrWhiteSpace(job))
            matching = jobs.Where(Identified).ToList();
        else if (jobs.Count != 1)
            matching = [];
        else
            matching = [jobs[0]];
        // A name shared by two jobs is refused rather than picking one; an id that equals another
        // job's name also counts as two matches.
        if (matching.Count != 1)
            throw new InvalidDataException(string.IsNullOrWhiteSpace(job)
                ? $"The dump holds {jobs.Count} jobs; name the one to convert by its id or name."
                : matching.Count == 0
                    ? "The dump holds no job of that id or name."
                    : "More than one job in the dump has that name; name it by its id.");
        var jobRow = matching[0];

        var jobId = Column(jobRow, "Id");
        var levels = Rows("ClassificationLevel")
            .Where(row => Same(Column(row, "JobId"), jobId) && Enabled(Column(row, "IsEnabled")))
            .ToDictionary(row => Column(row, "Id"), row => int.TryParse(Column(row, "Level"), out var level) ? level : 0,
                StringComparer.OrdinalIgnoreCase);
        var ruleSets = Rows("JobClassificationRuleSet").Where(row => Same(Column(row, "JobId"), jobId))
            .Select(row => Column(row, "ClassificationId")).Where(id => id != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var all = Rows("Classification");
        // ParentClassificationId is not among the columns Read demands, so its absence is no
        // defect; without it every class gets no parent name and a false last flag.
        var hasParent = tables["Classification"].Columns.Contains("ParentClassificationId", StringComparer.Ordinal);
        // Only classes whose level id is among the job's enabled levels are kept, so the levels
        // lookup in OrderBy cannot miss.
        var classes = all.Where(row => Column(row, "ClassificationLevelId") is { } levelId && levels.ContainsKey(levelId) && Enabled(Column(row, "IsEnabled")))
            .OrderBy(row => levels[Column(row, "ClassificationLevelId")])
            .ThenBy(row => Column(row, "Name") ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => Column(row, "Id"), StringComparer.OrdinalIgnoreCase)
            .Select(row =>
            {
                var id = Column(row, "Id");
                // A class is rooted when a rule set of this job names it or any class, of any job
                // or level, inherits from it.
                var rooted = ruleSets.Contains(id) || all.Any(child => Same(Column(child, "ParentClassificationIdForInheritance"), id));
                string parent = null;
                if (hasParent)
                    parent = Column(row, "ParentClassificationId") != null
                        ? Column(all.FirstOrDefault(other => Same(Column(other, "Id"), Column(row, "ParentClassificationId")))
                            ?? new Dictionary<string, string>(), "Name")
                        : null;
                return new LegacySetupClassification(id, Column(row, "Name"),
                    Column(row, "ParentClassificationIdForInheritance"), rooted, parent,
                    hasParent && all.Any(child => Same(Column(child, "ParentClassificationId"), id) && Enabled(Column(child, "IsEnabled"))) && !ruleSets.Contains(id));
            }).ToList();

        var items = Rows("IndexFieldRuleItem").Where(row => Enabled(Column(row, "Enabled"))).ToList();
        var ruleTypes = Rows("IndexFieldRule").Where(row => Column(row, "Id") != null)
            .ToDictionary(row => Column(row, "Id"), row => Column(row, "RuleType"), StringComparer.OrdinalIgnoreCase);
        bool In(string fieldId, string type) => items.Any(item =>
            Same(Column(item, "IndexFieldId"), fieldId) && Column(item, "IndexFieldRuleId") is { } ruleId
            && ruleTypes.GetValueOrDefault(ruleId) == type);
        // Rows sharing an id, compared without case, keep only the first, so a duplicate id cannot
        // throw here.
        var byId = Rows("IndexField").Where(row => Column(row, "Id") != null)
            .GroupBy(row => Column(row, "Id"), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var properties = Rows("IndexFieldProperties").Where(row => Column(row, "Id") != null)
            .GroupBy(row => Column(row, "Id"), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        LegacySetupField Field(IReadOnlyDictionary<string, string> row)
        {
            var id = Column(row, "Id");
            // A field's own JobFieldId, GlobalFieldId and properties id win; each missing one is
            // taken from the job field it points to, and the properties id last from the global
            // field. A dangling id leaves that step null.
            var assigned = ColumnOrNull(row, "JobFieldId") is { } jobFieldId ? byId.GetValueOrDefault(jobFieldId) : null;
            var globalId = ColumnOrNull(row, "GlobalFieldId") ?? ColumnOrNull(assigned, "GlobalFieldId");
            var global = globalId == null ? null : byId.GetValueOrDefault(globalId);
            var propertiesId = ColumnOrNull(row, "IndexFieldPropertiesId") ?? ColumnOrNull(assigned, "IndexFieldPropertiesId") ?? ColumnOrNull(global, "IndexFieldPropertiesId");
            var fieldProperties = propertiesId == null ? null : properties.GetValueOrDefault(propertiesId);
            return new LegacySetupField(id, Column(row, "ClassificationId"), Column(row, "Name"),
                int.TryParse(Column(row, "DisplayIndex"), out var displayIndex) ? displayIndex : 0,
                int.TryParse(ColumnOrNull(fieldProperties, "Type"), out var type) ? type : null,
                ColumnOrNull(fieldProperties, "IsRequired") is { } required ? Enabled(required) : null,
                ColumnOrNull(fieldProperties, "AllowMultipleValues") is { } multiple ? Enabled(multiple) : null,
                In(id, "2"), In(id, "1"));
        }
        var fields = Rows("IndexField").Where(row => Same(Column(row, "JobId"), jobId) && Enabled(Column(row, "IsEnabled")))
            .OrderBy(row => int.TryParse(Column(row, "DisplayIndex"), out var displayIndex) ? displayIndex : 0)
            .ThenBy(row => Column(row, "Id"), StringComparer.OrdinalIgnoreCase)
            .Select(Field).ToList();
        warnings = warningLines;
        return new(Column(jobRow, "Name") ?? "", classes, fields);
    }

    /// <summary>Two values are the same when both are present and equal regardless of case.</summary>
    internal static bool Same(string left, string right)
        => left != null && right != null && left.Equals(right, StringComparison.OrdinalIgnoreCase);

    /// <summary>A flag cell that is set.</summary>
    internal static bool Enabled(string value)
        => value == "1" || value == "True" || value == "true";

    /// <summary>A row's cell, or null where the row has no such column.</summary>
    internal static string Column(IReadOnlyDictionary<string, string> row, string column)
        => row.TryGetValue(column, out var value) ? value : null;

    /// <summary>A row's cell, or null where there is no row or no such column.</summary>
    internal static string ColumnOrNull(IReadOnlyDictionary<string, string> row, string column)
        => row != null ? Column(row, column) : null;

    /// <summary>A section of the dump: its table's name, header, readable rows, and the count of rows that could not be read.</summary>
    internal sealed record Table(
        string Name,
        IReadOnlyList<string> Columns,
        IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
        int MalformedRows);
}
