/*
 * Declares private nested record types holding field instruction, format and quantity-balance
 * payloads, plus verified barcode observations; they carry data only, with value equality from
 * being records.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// TypeName and TableReadingPlan default to null, so callers may give only a field name and
    /// instruction.
    /// </summary>
    private sealed record FieldInstructionSuggestionPayload(
        string FieldName,
        string Instruction,
        string? TypeName = null,
        TableReadingPlan? TableReadingPlan = null);

    private sealed record LineItemQuantityBalancePayload(string TypeId, string FieldId);

    /// <summary>
    /// Holds a value pattern together with a sample formatted value for one type and field.
    /// </summary>
    private sealed record FieldFormatSuggestionPayload(string TypeId, string FieldId, string ValuePattern, string FormatExample);

    /// <summary>
    /// Ties a verified field value in one batch document to the barcode results listed in Matches.
    /// </summary>
    private sealed record VerifiedFieldBarcodeObservation(
        string TypeId,
        string FieldId,
        string FieldName,
        string BatchId,
        string DocumentId,
        string VerifiedValue,
        IReadOnlyList<BarcodeResult> Matches);

    /// <summary>
    /// Records the boundary barcodes seen for a batch at a given right-hand page number.
    /// </summary>
    private sealed record VerifiedBoundaryBarcodeObservation(
        string BatchId,
        int RightPageNumber,
        bool IsStart,
        IReadOnlyList<BoundaryBarcode> Barcodes);

    private sealed partial record VerifiedBoundaryOpeningObservation(
        string BatchId,
        int RightPageNumber,
        bool IsStart,
        IReadOnlySet<string> Terms);
}
