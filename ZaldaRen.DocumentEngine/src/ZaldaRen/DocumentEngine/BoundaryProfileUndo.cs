using System.IO;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Undoes one learned boundary lesson (an opening or a continuation profile) on a job, keeping the
/// boundary profiles and settings changed since the lesson was applied.
/// </summary>
static class BoundaryProfileUndo
{
    /// <summary>
    /// When the lesson created profiles, the current job without them; null when it created none.
    /// </summary>
    internal static JobDefinition? WithoutCreatedProfile(JobDefinition current, JobDefinition before,
        JobDefinition applied, string kind)
    {
        var (beforeIds, appliedProfiles, _) = Profiles(current, before, applied, kind);
        var created = appliedProfiles.Keys.Where(id => !beforeIds.ContainsKey(id)).ToHashSet(StringComparer.Ordinal);
        if (created.Count == 0) return null;
        return With(current, kind, id => !created.Contains(id), []);
    }

    /// <summary>
    /// The current job with the lesson's profiles put back as they were before it. A profile changed
    /// again since the lesson refuses the undo, so a newer edit is never rewound.
    /// </summary>
    internal static JobDefinition Restore(JobDefinition current, JobDefinition before, JobDefinition applied, string kind)
    {
        var (beforeProfiles, appliedProfiles, currentProfiles) = Profiles(current, before, applied, kind);
        var touched = beforeProfiles.Keys.Concat(appliedProfiles.Keys)
            .Where(id => !Same(beforeProfiles.GetValueOrDefault(id), appliedProfiles.GetValueOrDefault(id)))
            .ToHashSet(StringComparer.Ordinal);
        if (touched.Count == 0)
            throw new InvalidDataException("This boundary lesson changed nothing that can be put back.");
        if (touched.Any(id => !Same(currentProfiles.GetValueOrDefault(id), appliedProfiles.GetValueOrDefault(id))))
            throw new InvalidDataException("This boundary rule changed again. Its newer settings were kept.");
        return With(current, kind, id => !touched.Contains(id),
            [.. touched.Where(beforeProfiles.ContainsKey).Select(id => beforeProfiles[id])]);
    }

    // Profiles hold term lists, so two versions are the same when they serialise alike.
    private static bool Same(object? left, object? right) =>
        JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);

    // Profiles of the lesson's kind keyed by id, in the before, applied and current versions.
    private static (Dictionary<string, object> Before, Dictionary<string, object> Applied, Dictionary<string, object> Current) Profiles(
        JobDefinition current, JobDefinition before, JobDefinition applied, string kind)
    {
        Dictionary<string, object> Of(JobDefinition job) => kind switch
        {
            "boundary-opening" => (job.BoundaryOpeningProfiles ?? []).ToDictionary(x => x.Id, x => (object)x, StringComparer.Ordinal),
            "boundary-continuation" => (job.BoundaryContinuationProfiles ?? []).ToDictionary(x => x.Id, x => (object)x, StringComparer.Ordinal),
            _ => throw new InvalidDataException("This is not a boundary lesson.")
        };
        return (Of(before), Of(applied), Of(current));
    }

    private static JobDefinition With(JobDefinition current, string kind, Func<string, bool> keep, IReadOnlyList<object> restored) =>
        kind == "boundary-opening"
            ? current with { BoundaryOpeningProfiles = [.. (current.BoundaryOpeningProfiles ?? []).Where(x => keep(x.Id)), .. restored.Cast<BoundaryOpeningProfile>()] }
            : current with { BoundaryContinuationProfiles = [.. (current.BoundaryContinuationProfiles ?? []).Where(x => keep(x.Id)), .. restored.Cast<BoundaryContinuationProfile>()] };
}
