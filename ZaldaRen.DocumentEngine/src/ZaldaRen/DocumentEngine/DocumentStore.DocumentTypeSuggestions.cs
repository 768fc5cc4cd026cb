using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Proposes document types: each layout answer that still stands proposes the operator's name
    /// for its member documents still held in the mined batches, and the named strangers outside
    /// those batches propose the reader's name, grouped without regard to case.
    /// </summary>
    private IReadOnlyList<SuggestionCandidateDraft> MineDocumentTypeSuggestions(JobDefinition job,
        IReadOnlyDictionary<string, ProcessResult> batches, IReadOnlyList<LayoutTypeAnswerRow> answers,
        IReadOnlyDictionary<string, (string RegionText, string Label)> doubted,
        IReadOnlyList<NamedStrangerRow>? strangers)
    {
        var held = batches.Values.SelectMany(batch => batch.Documents).Select(document => document.Id)
            .ToHashSet(StringComparer.Ordinal);
        var drafts = new List<SuggestionCandidateDraft>();
        foreach (var answer in answers)
        {
            var members = answer.MemberDocumentIds.Where(held.Contains).ToList();
            if (members.Count == 0 || string.IsNullOrWhiteSpace(answer.AnsweredName)) continue;
            var marks = members.Where(doubted.ContainsKey).Select(id => doubted[id].RegionText)
                .Where(text => !string.IsNullOrWhiteSpace(text)).Distinct(StringComparer.Ordinal).ToList();
            drafts.Add(DocumentTypeDraft($"document-type:{answer.LayoutKey}", answer.AnsweredName.Trim(),
                marks, members, false, 1.0, job));
        }
        foreach (var group in (strangers ?? []).Where(row => !row.Deleted && !string.IsNullOrWhiteSpace(row.ReaderTypeName))
                     .GroupBy(row => row.ReaderTypeName.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var members = group.Select(row => row.DocumentId).Distinct(StringComparer.Ordinal).ToList();
            var marks = group.Select(row => row.HeadText).Where(text => !string.IsNullOrWhiteSpace(text))
                .Distinct(StringComparer.Ordinal).ToList();
            // The reader's own name stays a guess until the job carries a type of that name.
            drafts.Add(DocumentTypeDraft($"document-type:reader:{group.Key.ToLowerInvariant()}", group.First().ReaderTypeName.Trim(),
                marks, members, !HasTypeNamed(job, group.Key), 0, job));
        }
        return drafts;
    }

    private SuggestionCandidateDraft DocumentTypeDraft(string key, string name, IReadOnlyList<string> marks,
        IReadOnlyList<string> members, bool namedByReader, double precision, JobDefinition job) =>
        new(key, "document-type",
            CurrentTypeTitle("", name, members.Count, job),
            CurrentTypeApplyDetail("", name, job),
            members.Count, precision,
            TargetTypeId: null!, TargetFieldId: null,
            PayloadJson: JsonSerializer.Serialize(new DocumentTypeSuggestionPayload(name, marks, members, namedByReader), _json),
            EvidenceJson: JsonSerializer.Serialize(new { memberDocumentIds = members }, _json));

    /// <summary>
    /// The title of a document-type suggestion under its current name: whether the name is
    /// already one of the job's types or would be added. The stored title stands without a name.
    /// </summary>
    private static string CurrentTypeTitle(string title, string? name, int supportCount, JobDefinition? job) =>
        string.IsNullOrWhiteSpace(name) ? title
        : HasTypeNamed(job, name)
            ? $"File {supportCount} matching documents as \"{name}\""
            : $"Add document type \"{name}\" ({supportCount} matching documents)";

    /// <summary>What applying a document-type suggestion does to the job under its current name.</summary>
    private static string CurrentTypeApplyDetail(string detail, string? name, JobDefinition? job) =>
        string.IsNullOrWhiteSpace(name) ? detail
        : HasTypeNamed(job, name)
            ? $"Applying files the matching documents under the existing type \"{name}\"."
            : $"Applying adds the type \"{name}\" to the job and files the matching documents under it.";

    private static bool HasTypeNamed(JobDefinition? job, string name) =>
        job?.DocumentTypes.Any(type => type.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)) == true;
}
