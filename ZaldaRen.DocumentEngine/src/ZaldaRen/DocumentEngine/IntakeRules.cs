using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The learned field and table rules an extraction applies. <see cref="IntakeRules.Empty"/>
/// carries none: no field targeting and no table rules.
/// </summary>
internal sealed record IntakeRules(
    IReadOnlyDictionary<(string DocumentTypeId, string FieldId), AdoptedFieldRules> Fields,
    IIntakeTableRules Tables = null)
{
    /// <summary>
    /// A single shared instance. Its Fields dictionary is empty and Tables is null, so IsEmpty is
    /// true.
    /// </summary>
    internal static IntakeRules Empty { get; } = new(
        new Dictionary<(string, string), AdoptedFieldRules>());

    internal OwnNames OwnNames { get; init; }

    /// <summary>
    /// The page-location prior recorded for each field, keyed by field id.
    /// </summary>
    internal IReadOnlyDictionary<string, FieldPagePrior> PagePriors { get; init; }

    /// <summary>
    /// Known captures keyed by their source file's absolute path and by its file name.
    /// </summary>
    internal IReadOnlyDictionary<string, DocumentCapture> CapturesBySource { get; init; }

    /// <summary>The capture a document was produced from, null when none is known.</summary>
    internal DocumentCapture CaptureFor(IReadOnlyList<PageResult> pages)
    {
        IReadOnlyDictionary<string, DocumentCapture> captures = CapturesBySource;
        if (captures is null || captures.Count <= 0 || pages.Count == 0
            || string.IsNullOrWhiteSpace(pages[0].SourcePath))
            return null;
        string source = pages[0].SourcePath;

        // The full path is tried first. The bare file name is the fallback, so two sources with
        // the same name in different folders resolve to the same capture.
        return captures.TryGetValue(Path.GetFullPath(source), out DocumentCapture capture)
            ? capture
            : captures.TryGetValue(Path.GetFileName(source), out DocumentCapture byName) ? byName : null;
    }

    /// <summary>True when there is nothing that could change an extraction result.</summary>
    internal bool IsEmpty => Fields.Count == 0 && Tables is null;

    /// <summary>
    /// Both parts of the key are upper-cased here, so Fields must be keyed with upper-case ids or
    /// the lookups will miss.
    /// </summary>
    internal AdoptedFieldRules For(string type, string field)
        => Fields.TryGetValue((type.ToUpperInvariant(), field.ToUpperInvariant()), out AdoptedFieldRules rules) ? rules : null;
}
