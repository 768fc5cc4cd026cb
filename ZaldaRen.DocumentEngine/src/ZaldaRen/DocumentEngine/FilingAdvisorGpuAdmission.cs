/*
 * Chooses which graphics card the filing advisor may use. It parses nvidia-smi CSV rows and
 * narrows them by CUDA_VISIBLE_DEVICES, the pinned allowed cards and a free-memory floor. It then
 * returns the UUID of the preferred card, or else the card with the most free memory.
 * AcquireDeviceAsync runs the query and turns a failed query or a lack of cards into exceptions.
 */
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>Picks a graphics card with enough free memory for the filing advisor.</summary>
internal static class FilingAdvisorGpuAdmission
{
    /// <summary>Normal jobs need this room on the selected card.</summary>
    internal const int MinimumFreeMib = 9216;
    /// <summary>
    /// Stricter floors that callers pass as minimumFreeMib for setup and visual jobs.
    /// </summary>
    internal const int SetupMinimumFreeMib = 10240;
    internal const int VisualMinimumFreeMib = 11264;

    /// <summary>Accepts CSV rows: index,GPU UUID,free MiB.</summary>
    internal static string? SelectDevice(string output, string? visibleDevices, int minimumFreeMib = MinimumFreeMib, IReadOnlyCollection<string>? allowedCards = null, string? preferred = null)
    {
        // A row is kept only if it has exactly three fields: an integer index, "GPU-" followed by
        // a GUID, and free memory as bare digits. Header or "N/A" rows are dropped.
        var cards = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split(',', StringSplitOptions.TrimEntries))
            .Where(parts => parts is [var index, var uuid, var free]
                && int.TryParse(index, out _)
                && uuid.StartsWith("GPU-", StringComparison.Ordinal)
                && Guid.TryParse(uuid[4..], out _)
                && int.TryParse(free, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .Select(parts => (Index: parts[0], Uuid: parts[1], Free: int.Parse(parts[2], CultureInfo.InvariantCulture))).ToList();
        if (visibleDevices is not null)
        {
            var allowed = visibleDevices.Split(',', StringSplitOptions.TrimEntries);
            // An entry of "0" matches only when exactly one card was parsed. Otherwise only UUID
            // entries match, and an empty variable keeps no cards.
            var singleDevice = cards.Count == 1;
            cards = cards.Where(device => allowed.Any(value =>
                singleDevice && value == "0" && device.Index == "0" || value == device.Uuid)).ToList();
        }
        if (allowedCards is not null) cards = cards.Where(device => allowedCards.Contains(device.Uuid, StringComparer.OrdinalIgnoreCase)).ToList();
        // Preferred card first, if it meets the floor; then most free. Given A 12000 and B 15000
        // with A preferred, A wins.
        return cards.Where(device => device.Free >= minimumFreeMib)
            .OrderByDescending(device => preferred is not null && string.Equals(device.Uuid, preferred, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(device => device.Free).Select(device => device.Uuid).FirstOrDefault();
    }

    internal static async Task<string?> AcquireDeviceAsync(CancellationToken cancellationToken, int minimumFreeMib = MinimumFreeMib)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The token can only stop the query before it starts, so the checks around it catch
        // cancellation.
        var output = await Task.Run(() => ResourceBudget.RunNvidiaSmiQuery("--query-gpu=index,uuid,memory.free", false, out _), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (output is null) throw new InvalidOperationException("Graphics memory could not be checked.");
        // If the variable is unset, there is no visibility filter.
        return SelectDevice(output, Environment.GetEnvironmentVariable("CUDA_VISIBLE_DEVICES"), minimumFreeMib, GraphicsPlacement.PinnedAllowedCards(), GraphicsPlacement.PinnedPlacement?.ReasonerUuid)
            ?? throw new InvalidOperationException("The advanced filing advisor needs more available graphics memory.");
    }
}
