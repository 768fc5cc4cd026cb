using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>One field recorded in an older ZaldaRen setup archive.</summary>
public sealed record LegacySetupField(string Id, string ClassificationId, string Name, int DisplayIndex = 0, int? Type = null, bool? IsRequired = null, bool? AllowMultipleValues = null, bool ReadBarcode = false, bool ReadText = false);

/// <summary>What an imported setup needs before it can become a job: the job (saved under a new identity) and its document library, plus anything worth saying to the person bringing it in.</summary>
public sealed record LegacySetupConversionResult(JobDefinition Job, JobTemplateFile Setup, IReadOnlyList<string> Warnings);

/// <summary>Turns an older ZaldaRen setup archive into a new job with one document type per classification and its fields.</summary>
public static class LegacySetupConversion
{
    internal const string ExportWarning = "Choose where new documents go in Export when you’re ready.";

    internal const int JobNameAtMost = 150;

    /// <summary>True for an untouched starter kind that carries nothing worth bringing in.</summary>
    internal static bool IsUnusedStarterClassification(string name, int fieldCount, bool hasUsage)
        => name.Trim().Equals("Classification Item", StringComparison.OrdinalIgnoreCase)
           && fieldCount == 0 && !hasUsage;

    /// <summary>Turns the shared source into a job and its document library carrying this device's app version.</summary>
    public static LegacySetupConversionResult ConvertToSetup(LegacySetupSource source, string appVersion)
    {
        // A new id is made on every call, so importing the same source twice gives two separate
        // jobs.
        LegacyPreparedSetup prepared = Convert(source, Guid.NewGuid().ToString(), DateTimeOffset.UtcNow);
        return new LegacySetupConversionResult(prepared.Job, DocumentStore.SettingsTemplate(prepared.Job, appVersion), prepared.Warnings);
    }

    /// <summary>Turns a Setup Dump text file into a job and its document library (the dump carries no app version).</summary>
    public static LegacySetupConversionResult ConvertDump(string dump, string job, string appVersion)
    {
        LegacySetupConversionResult converted = ConvertToSetup(LegacySetupDump.Source(dump, job, out IReadOnlyList<string> diagnostics), appVersion);
        // Dump reading diagnostics come after the conversion warnings.
        return converted with { Warnings = converted.Warnings.Concat(diagnostics).ToArray() };
    }

    /// <summary>
    /// Reads the legacy source and produces a new <see cref="JobDefinition"/> under
    /// <paramref name="newJobId"/> plus a warnings list. The job name is preserved.
    ///
    /// The Job's DocumentTypes list contains one <see cref="JobDocumentTypeDefinition"/>
    /// per kept classification, each carrying its <see cref="JobFieldDefinition"/> list.
    /// </summary>
    internal static LegacyPreparedSetup Convert(LegacySetupSource source, string newJobId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The export reminder is always the first warning, even when nothing else is reported.
        var warnings = new List<string> { ExportWarning };
        IReadOnlyList<LegacySetupClassification> classifications = source.Classifications ?? Array.Empty<LegacySetupClassification>();
        IReadOnlyList<LegacySetupField> allFields = source.Fields ?? Array.Empty<LegacySetupField>();
        var typeRows = new Dictionary<string, LegacySetupClassification>(StringComparer.OrdinalIgnoreCase);

        IEnumerable<LegacySetupField> FieldsOf(string typeId, HashSet<string> visiting)
        {
            // The visiting set holds the current chain of parents, so a cycle in InheritsFrom ends
            // here instead of recursing forever.
            if (!visiting.Add(typeId))
                return Array.Empty<LegacySetupField>(); // broken family pointer; no infinite walk
            var own = allFields
                .Where(row => row.ClassificationId is not null && row.ClassificationId.Equals(typeId, StringComparison.OrdinalIgnoreCase)
                              && !string.IsNullOrWhiteSpace(row.Name))
                .ToList();
            // The parent is followed only when it is a known classification. Inherited fields
            // whose name matches a field already collected (ignoring case) are dropped, so the
            // nearer kind's definition wins.
            if (typeRows.TryGetValue(typeId, out LegacySetupClassification? typeRow) && typeRow.InheritsFrom is { } parent && typeRows.ContainsKey(parent))
                own.AddRange(FieldsOf(parent, visiting).Where(row => !own.Any(field => string.Equals(field.Name, row.Name, StringComparison.OrdinalIgnoreCase))));
            // Removing the id on the way back leaves only the current chain in the set, so only a
            // true cycle is cut short.
            visiting.Remove(typeId);
            return own;
        }

        // Duplicate classification ids (ignoring case) keep the first row for parent lookups.
        foreach (LegacySetupClassification classification in classifications)
            typeRows.TryAdd(classification.Id, classification);

        var documentTypes = new List<JobDocumentTypeDefinition>();
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int nonTextConverted = 0;

        foreach (LegacySetupClassification classification in classifications)
        {
            string name = (classification.Name ?? "").Trim();
            // Every unnamed kind falls back to the same name and is then told apart by the clash
            // handling below.
            if (name.Length == 0) name = "Document type";

            // Own fields first, then inherited ones; a name is used once.
            var ruleFields = new List<JobFieldDefinition>();
            var seenFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each classification gets a fresh visiting set, so one kind's walk never blocks
            // another's.
            foreach (LegacySetupField row in FieldsOf(classification.Id, new HashSet<string>(StringComparer.OrdinalIgnoreCase)))
            {
                string fieldName = row.Name.Trim();
                if (fieldName.Equals("Document Type", StringComparison.OrdinalIgnoreCase))
                    fieldName = "Document Type (earlier field)";
                // A renamed "Document Type" field can still collide with an existing "Document
                // Type (earlier field)"; the first one seen is kept.
                if (!seenFieldNames.Add(fieldName)) continue;

                // Only a barcode-only field drops text. A field that reads neither barcode nor
                // text still reads text.
                bool includeText = row.ReadText || !row.ReadBarcode;
                string kind = (row.Type ?? 1) switch
                {
                    2 => "number",
                    3 => "currency",
                    4 => "date",
                    _ => "text"
                };
                // A null or unknown Type is counted here, as well as being mapped to text above,
                // so the warning covers every field whose kind was guessed.
                if (row.Type is not (1 or 2 or 3 or 4))
                    nonTextConverted++;
                // DisplayIndex follows the order the fields were collected, own fields then
                // inherited, numbered 0, 1, 2 and so on. The row's own DisplayIndex plays no part.
                ruleFields.Add(new JobFieldDefinition(
                    Guid.NewGuid().ToString(),
                    fieldName,
                    SemanticId: null!,
                    Kind: kind,
                    Required: row.IsRequired == true,
                    ReadText: includeText,
                    ReadBarcode: row.ReadBarcode,
                    Description: null!,
                    Multiple: row.AllowMultipleValues == true,
                    Position: ruleFields.Count));
            }

            // An untouched starter kind is not brought over.

            if (IsUnusedStarterClassification(name, ruleFields.Count, classification.HasUsage))
                continue;

            // A container kind with no fields of its own is not brought over.

            if (ruleFields.Count == 0 && classification.IsContainer)
                continue;

            // Document type names are unique across the job; prefix the parent name on a clash.

            if (!usedNames.Add(name))
            {
                // Skipped kinds never reach this point, so they reserve no name. With parent
                // "Acme", a second "Invoice" becomes "Acme - Invoice", and a third becomes "Acme -
                // Invoice (2)". Without a parent, the clash becomes "Invoice (2)".
                string? parent = classification.ParentName?.Trim();
                string disambiguated = parent is { Length: > 0 } ? parent + " - " + name : name;
                string unique = disambiguated;
                int counter = 2;
                while (!usedNames.Add(unique)) unique = $"{disambiguated} ({counter++})";
                name = unique;
            }

            documentTypes.Add(new JobDocumentTypeDefinition(
                classification.Id,
                name,
                null,
                null,
                "active",
                1,
                documentTypes.Count,
                ruleFields));
        }

        if (nonTextConverted > 0)
            warnings.Add($"{nonTextConverted} field{(nonTextConverted == 1 ? " was" : "s were")} brought over as text. Check their kind in Setup.");

        string jobName = (source.JobName ?? "").Trim();
        if (jobName.Length == 0) jobName = "Imported job";
        // The name is cut to 150 characters and then trailing spaces are trimmed, so it can end up
        // shorter than 150.
        if (jobName.Length > JobNameAtMost) jobName = jobName.Substring(0, JobNameAtMost).TrimEnd();

        var job = new JobDefinition(
            Id: newJobId,
            Name: jobName,
            Description: "Imported from earlier ZaldaRen",
            Accent: "blue",
            BootstrapMode: "import",
            Status: "active",
            SchemaVersion: 1,
            CreatedAt: now,
            UpdatedAt: now,
            DocumentTypes: documentTypes,
            SeparationMode: "automatic",
            LearningStance: new LearningStance());
        return new LegacyPreparedSetup(job, warnings);
    }
}
