using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ZaldaRen.DocumentEngine
{
    /// <summary>
    /// The reviewed, non-secret schema decision extracted by a verified setup
    /// run. It names document types and fields only; never field values.
    /// </summary>
    public sealed record SetupSchemaDecisionReceipt(string DocumentType,
        string ModelIdentity, string LibraryVersion, string Disposition,
        IReadOnlyList<string> SourceTextSha256,
        IReadOnlyList<string> IndependentlyDiscoveredFields,
        IReadOnlyList<string> CheckedFields,
        IReadOnlyList<string> RepeatingColumns, JsonElement? ReferenceReview,
        JsonElement? CoverageReview = null,
        IReadOnlyList<string> ReferenceCandidates = null)
    {
        /// <summary>
        /// Defaults to zero when not set in an initializer; it is not part of the positional
        /// constructor.
        /// </summary>
        public int VisualPagesReviewed { get; init; }
        /// <summary>
        /// Null where nothing settled non-default roles (the join sends a
        /// null mapping) — so nothing is asserted without evidence.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, string> FieldRoles { get; init; }
        /// <summary>
        /// Omitted from JSON when null, like the other optional maps, so an unset value never
        /// appears as an explicit null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, string> FieldLabels { get; init; }
        /// <summary>
        /// Null means no absent roles were recorded, and the property is then left out of the JSON.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string> AbsentRoles { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyDictionary<string, string> FieldDescriptions { get; init; }
    }
}
