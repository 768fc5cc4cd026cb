/*
 * Parses a requested cohort size and splits participant indexes into consecutive cohorts of at
 * most that size. It then runs the cohorts one after another. Each cohort gets a fresh
 * HomogeneousUnderstandingWaves that all of its participant callbacks share. The next cohort
 * starts only after every callback of the current one has finished.
 */
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Pure plan and executor for explicitly bounded homogeneous understanding. Each cohort
/// runs its participants through shared phase barriers before the next cohort starts.
/// </summary>
internal static class HomogeneousUnderstandingCohorts
{
    /// <summary>
    /// Returns null whenever the lab flag is off or the text is not a positive whole number made
    /// only of ASCII digits; Plan treats null as one cohort holding every participant.
    /// </summary>
    internal static int? ResolveRequestedDocuments(
        bool homogeneousLabEnabled,
        string? rawValue)
    {
        if (!homogeneousLabEnabled || string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        // Surrounding whitespace is trimmed, so " 12 " gives 12. "+5", "1e3" and "0" give null
        // because the digit scan rejects signs and letters and zero is not positive. "99999999999"
        // gives null because TryParse fails on overflow.
        string value = rawValue.Trim();
        if (value.Length == 0 ||
            value.Any(static character => character is < '0' or > '9') ||
            !int.TryParse(
                value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int parsed) ||
            parsed <= 0)
        {
            return null;
        }
        return parsed;
    }

    internal static IReadOnlyList<Cohort> Plan(
        IReadOnlyList<int> participantIndexes,
        int? requestedDocuments)
    {
        ArgumentNullException.ThrowIfNull(participantIndexes);
        // Zero or a negative size throws before the empty check, so it throws even for an empty
        // list.
        if (requestedDocuments is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedDocuments));
        }
        if (participantIndexes.Count == 0)
        {
            return [];
        }

        // The size is capped at the participant count. Example: 7 indexes with 3 requested gives
        // size 3, capacity (7+3-1)/3 = 3, and cohorts of 3, 3 and 1 numbered 0, 1 and 2 in input
        // order. Asking for 5 of 2 indexes gives one cohort of 2.
        int size = Math.Min(requestedDocuments ?? participantIndexes.Count, participantIndexes.Count);
        var cohorts = new List<Cohort>((participantIndexes.Count + size - 1) / size);
        for (int offset = 0; offset < participantIndexes.Count; offset += size)
        {
            int count = Math.Min(size, participantIndexes.Count - offset);
            var indexes = new int[count];
            for (int position = 0; position < count; position++)
            {
                indexes[position] = participantIndexes[offset + position];
            }
            cohorts.Add(new Cohort(cohorts.Count, indexes));
        }
        return cohorts;
    }

    internal static async Task RunAsync<TClassification, TDiscovery>(
        IReadOnlyList<Cohort> cohorts,
        int maximumConcurrency,
        HomogeneousUnderstandingWaves<TClassification, TDiscovery>.ClassifyPhase classify,
        HomogeneousUnderstandingWaves<TClassification, TDiscovery>.FieldPhase discoverFields,
        Func<TDiscovery, bool> hasTable,
        HomogeneousUnderstandingWaves<TClassification, TDiscovery>.TablePhase completeWithoutTable,
        HomogeneousUnderstandingWaves<TClassification, TDiscovery>.TablePhase readTable,
        Func<int, HomogeneousUnderstandingWaves<TClassification, TDiscovery>, CancellationToken, Task> runParticipant,
        CancellationToken cancellationToken,
        Action<Cohort>? cohortStarting = null)
        where TClassification : class
        where TDiscovery : class
    {
        ArgumentNullException.ThrowIfNull(cohorts);
        ArgumentNullException.ThrowIfNull(classify);
        ArgumentNullException.ThrowIfNull(discoverFields);
        ArgumentNullException.ThrowIfNull(hasTable);
        ArgumentNullException.ThrowIfNull(completeWithoutTable);
        ArgumentNullException.ThrowIfNull(readTable);
        ArgumentNullException.ThrowIfNull(runParticipant);
        if (maximumConcurrency < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumConcurrency));
        }

        // Cohorts run strictly in order and cancellation is checked between them here; if any
        // participant throws, WhenAll throws and later cohorts never start.
        foreach (Cohort cohort in cohorts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (cohort.ParticipantIndexes.Count == 0)
            {
                throw new ArgumentException("A homogeneous cohort cannot be empty.", nameof(cohorts));
            }

            cohortStarting?.Invoke(cohort);
            // The waves are sized to this cohort alone and disposed once all its participants
            // finish; duplicate indexes within a cohort make the constructor throw.
            using var waves = new HomogeneousUnderstandingWaves<TClassification, TDiscovery>(
                cohort.ParticipantIndexes,
                maximumConcurrency,
                classify,
                discoverFields,
                hasTable,
                completeWithoutTable,
                readTable);
            await Task.WhenAll(
                cohort.ParticipantIndexes.Select(async participantIndex =>
                {
                    try
                    {
                        await runParticipant(participantIndex, waves, cancellationToken);
                    }
                    finally
                    {
                        // This runs even if the callback threw or never claimed its index, so the
                        // index still signals all three barriers and the rest of the cohort is not
                        // left waiting; an index already claimed is left alone.
                        await waves.SkipItemIfUnstartedAsync(participantIndex, cancellationToken);
                    }
                }));
        }
    }

    internal sealed record Cohort(int Number, IReadOnlyList<int> ParticipantIndexes);
}
