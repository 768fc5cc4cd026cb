using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    private sealed partial record VerifiedBoundaryOpeningObservation;

    private sealed record VerifiedFieldFormatObservation(
        string TypeId,
        string FieldId,
        string FieldName,
        string BatchId,
        string DocumentId,
        string Value,
        string Pattern,
        string Example);

    /// <summary>
    /// A value's shape as a pattern, with one sample value that fits it.
    /// </summary>
    private sealed record ValueShape(string Pattern, string Example);

    // WI-A: the package did not come from a color-page scan, so it
    // cannot name a first-page-detection color cluster; it may carry a
    // machine-readable symbology string instead, in which case the
    // read-back path finds the first page bearing a barcode of an equal
    // symbology whose decoded value is an accepted synonym.
    private sealed record BoundaryBarcode(string Symbology, string Value);

    // DSC-11: the document fields one human correction has verified by hand,
    // per line-item document id; a re-extraction run must not supersede them.
    private sealed record ProtectedFieldKey(string DocumentId, string FieldName);

    /// <summary>
    /// The three sets of ids and keys that a re-extraction of one batch must leave untouched.
    /// </summary>
    private sealed record BatchCorrectionProtection(
        IReadOnlySet<string> TypeDocumentIds,
        IReadOnlySet<ProtectedFieldKey> FieldKeys,
        IReadOnlySet<string> LineItemDocumentIds);

    /// <summary>
    /// Treats a string pair as equal when both halves match ignoring case, so ("A","b") and
    /// ("a","B") land on the same key.
    /// </summary>
    private sealed class StringTupleComparer : IEqualityComparer<(string Left, string Right)>
    {
        /// <summary>
        /// One shared instance, since the comparer keeps no state.
        /// </summary>
        public static StringTupleComparer Instance { get; } = new();

        public bool Equals((string Left, string Right) left, (string Left, string Right) right) =>
            StringComparer.OrdinalIgnoreCase.Equals(left.Left, right.Left) &&
            StringComparer.OrdinalIgnoreCase.Equals(left.Right, right.Right);

        /// <summary>
        /// Hashes each half with the same ignore-case comparer used in Equals, so pairs that
        /// compare equal always hash equal; an ordinary tuple hash would split them.
        /// </summary>
        public int GetHashCode((string Left, string Right) value) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(value.Left),
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.Right));
    }

    /// <summary>
    /// One hand-corrected field value; FieldId and Kind may be null when the catalog gave no
    /// identity.
    /// </summary>
    private sealed record FieldCorrectionValue(
        string DocumentId,
        string FieldName,
        string Value,
        string CanonicalValue,
        string ValidationStatus,
        // The canonical field's identity and kind are stamped at correction
        // time from the field catalog (DSC-18); null where the catalog
        // declared no identity for the field.
        string? FieldId = null,
        string? Kind = null);

        // One bounded rescore slice (CAP-13): a chunk of batch ids whose one
        // forced rescore drains alone inside a write transaction. The slice
        // owns the intra-run degradation state: on the first SQLITE_BUSY the
        // slice halves and decays (down to one batch), and the run -- not
        // the slice -- presents exhaustion when even the single-batch slice
        // degrades.
        //
        // The HELD rescore time carries across slices within the one user
        // re-entry, and ONLY there: the next re-entry re-reads the current
        // turn, so a row the user changed between re-entries gets the new
        // turn -- never a stale one.
        private sealed partial class RescoreSlices
        {
            private readonly RescoreSliceSizer _sizer;
            private readonly DocumentStore _store;
            /// <summary>
            /// Null until a turn is held; once set, it stays for the remaining slices of this
            /// re-entry only.
            /// </summary>
            private double? _turnHeld;
        }

}
