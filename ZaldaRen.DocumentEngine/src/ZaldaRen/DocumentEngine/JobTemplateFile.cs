/*
 * Immutable record bundling a job template's origin, job definition, data tables, lookup rules and
 * include/exclude lists.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Learned and LearnerVersion default to null when omitted.
/// </summary>
public sealed record JobTemplateFile(
    int TemplateSchemaVersion,
    JobTemplateOrigin Origin,
    JobTemplateJob Job,
    IReadOnlyList<JobTemplateDataTable> DataTables,
    IReadOnlyList<JobTemplateLookupRule> LookupRules,
    IReadOnlyList<string> Includes,
    IReadOnlyList<string> Excludes,
    JobTemplateLearned? Learned = null,
    int? LearnerVersion = null);
