using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The training set kept beside a model: its folder and batch names, how a document's
/// identity is hashed and checked, and the file names it may hold.
/// </summary>
public static class JobTrainingSets
{
    public const int FormatVersion = 1;
    public const int LearnerVersion = 1;
    public const string FolderName = "training-set";
    public const string BatchPrefix = "training-";
    internal const string ManifestName = "manifest.json";
    internal const string Person = "person";
    internal const int RestoreChunk = 100;
    internal const long LargestEntryBytes = 67_108_864L;
    internal const string CarriedKey = "carried:";

    internal const string IncludesSentence = "The training set beside this file (in its .models folder): every document whose type a person or the AI check confirmed, with its page images, its stored page text, its confirmed answers (blank ones included) and who gave each, and the slice each learner used it in. A job it is applied to learns and scores from it at once, and keeps it out of its own work: it is never exported or asked about.";

    /// <summary>
    /// Ordinal prefix check; a null batch id is never a training batch.
    /// </summary>
    public static bool IsTrainingBatch(string? batchId) =>
        batchId?.StartsWith(BatchPrefix, StringComparison.Ordinal) ?? false;

    public static string Folder(string templatePath) =>
        System.IO.Path.Combine(JobTemplates.ModelFolder(templatePath), FolderName);

    /// <summary>sha256 of the source key and every page's image hash, one to a line.</summary>
    internal static string Identity(string sourceKey, IEnumerable<string> pageHashes) =>
        Hex(SHA256.HashData(Encoding.UTF8.GetBytes(sourceKey + "\n" + string.Join("\n", pageHashes))));

    /// <summary>
    /// A carried entry names its identity in its source key; any other is re-hashed
    /// from its source key and page images.
    /// </summary>
    internal static bool IdentityHolds(JobTrainingSetDocument entry) =>
        entry.SourceKey.StartsWith(CarriedKey, StringComparison.Ordinal)
            ? entry.SourceKey[CarriedKey.Length..] == entry.Identity && IsHex64(entry.Identity)
            : entry.Identity == Identity(entry.SourceKey, entry.Pages.Select(page => page.ImageSha256));

    /// <summary>
    /// Only lowercase digits count, matching what Hex writes; an uppercase hash fails.
    /// </summary>
    private static bool IsHex64(string value) =>
        value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Lowercased so identities compare equal to the lowercase hex in the file-name patterns and
    /// IsHex64.
    /// </summary>
    internal static string Hex(byte[] hash) =>
        Convert.ToHexString(hash).ToLowerInvariant();

    /// <summary>The commit after the '+' of the assembly's informational version, or none.</summary>
    internal static string? EngineCommit()
    {
        var version = typeof(JobTrainingSets).Assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;
        int plus = version?.IndexOf('+') ?? -1;
        // A version with no '+', a leading '+', or nothing after it yields null, so a bare "1.0.0"
        // or "1.0.0+" reports no commit.
        if (plus <= 0 || plus + 1 >= version!.Length)
        {
            return null;
        }
        return version[(plus + 1)..];
    }

    /// <summary>The exclude sentences, reworded where the training set carries what they leave behind.</summary>
    internal static IReadOnlyList<string> Excludes(IReadOnlyList<string> excludes) =>
    [
        .. excludes.Select(sentence =>
            sentence.StartsWith("Batches, documents", StringComparison.Ordinal)
                ? "Batches stay behind. The confirmed documents, their page images and page text travel in the training set beside this file, not in it."
                : sentence.StartsWith("Correction events", StringComparison.Ordinal)
                    ? "Correction events stay behind; the confirmed answers in them travel in the training set beside this file, each with who gave it."
                    : sentence),
    ];

    /// <summary>
    /// Page images are named by a 64-hex hash with a short lowercase extension of one to five
    /// characters, such as "pages/&lt;hash&gt;.png".
    /// </summary>
    internal static readonly Regex ImageName = new("^pages/[0-9a-f]{64}\\.[a-z0-9]{1,5}$", RegexOptions.CultureInvariant);
    internal static readonly Regex OcrName = new("^ocr/[0-9a-f]{64}\\.json$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Document entries use a five-to-nine digit number, so "documents/00042.json" passes and
    /// "documents/42.json" does not.
    /// </summary>
    internal static readonly Regex DocumentName = new("^documents/[0-9]{5,9}\\.json$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; output is kept on one line.
    /// </summary>
    internal static JsonSerializerOptions FileJson { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = false };
}
