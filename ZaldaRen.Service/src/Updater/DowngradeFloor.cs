using System.Text.Json;

namespace ZaldaRen.Updater;

/// <summary>
/// The oldest version a data root's settings can go back to without losing any: the coordinator
/// notes it in <c>coordinator\state\downgrade-floor.json</c> when it changes their shape.
/// </summary>
internal static class DowngradeFloor
{
    internal const string FileName = "downgrade-floor.json";

    /// <summary>Why going back to the version would lose settings, or null when it would not
    /// (or no floor is noted).</summary>
    internal static string? Refusal(string dataRoot, string version)
    {
        string? floor;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(dataRoot, "coordinator", "state", FileName)));
            floor = document.RootElement.TryGetProperty("version", out var value) ? value.GetString() : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
        return Version.TryParse(floor, out var lowest) && Version.TryParse(version, out var asked) && asked < lowest
            ? $"The settings in {dataRoot} have changed since version {version}: it would lose them (the oldest version that keeps them is {floor}). Add --accept-setting-loss to go back anyway."
            : null;
    }
}
