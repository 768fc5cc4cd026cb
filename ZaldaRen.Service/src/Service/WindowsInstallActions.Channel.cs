using System.Text.Json;

namespace ZaldaRen.Service;

internal sealed partial class WindowsInstallActions
{
    /// <summary>The channel an update-channel file names, or null when there is none that reads.</summary>
    private static string? ExistingChannel(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("Channel", out var channel) && channel.ValueKind == JsonValueKind.String
                ? channel.GetString()
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
