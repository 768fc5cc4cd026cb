using System.Text.RegularExpressions;

namespace ZaldaRen.CloudExport.Desktop;

/// <summary>
/// Where the desktop's API key window leaves a key for the engine: one file a key in the data
/// folder's <c>cloud-key-intake</c>, named by the reference the window hands over, so only the
/// reference travels on the command line. A key is read once and its file deleted.
/// </summary>
public sealed partial class ApiKeyIntake
{
    public const string FolderName = "cloud-key-intake";

    private readonly string _folder;

    public ApiKeyIntake(string dataRoot)
    {
        _folder = Path.Combine(dataRoot, FolderName);
    }

    /// <summary>Whether the text is a reference the window could have handed over, and nothing else.</summary>
    public static bool IsReference(string? reference) => reference is not null && Reference().IsMatch(reference);

    /// <summary>The key left under the reference; its file is gone afterwards.</summary>
    public string Take(string reference)
    {
        if (!IsReference(reference))
        {
            throw new InvalidDataException("The API key window did not hand over a key.");
        }
        var path = Path.Combine(_folder, reference);
        string key;
        try
        {
            key = File.ReadAllText(path).Trim();
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new InvalidDataException("The API key window did not hand over a key.");
        }
        finally
        {
            File.Delete(path);
        }
        return key.Length > 0 ? key : throw new InvalidDataException("The API key is empty. Copy it again.");
    }

    /// <summary>Delete keys handed over longer ago than <paramref name="age"/> and never taken.</summary>
    public void Sweep(TimeSpan age)
    {
        if (!Directory.Exists(_folder))
        {
            return;
        }
        foreach (var file in Directory.EnumerateFiles(_folder))
        {
            if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow - age)
            {
                File.Delete(file);
            }
        }
    }

    [GeneratedRegex("^ckey_[0-9a-f]{32}$")]
    private static partial Regex Reference();
}
