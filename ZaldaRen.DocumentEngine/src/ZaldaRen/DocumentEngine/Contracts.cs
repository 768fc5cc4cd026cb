/*
 * Declares immutable request and result records with value equality; each withdrawal and undo
 * request carries the field or document state and, for withdrawals, the schema version the caller
 * expects, and the two lab results are internal to this assembly.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record LayoutNameRequest(string LayoutId, string Anchor, string Name);
/// <summary>
/// Refusal is nullable, so a result may carry no refusal text.
/// </summary>
public sealed record LayoutNameResult(bool Saved, string Name, string? Refusal);
public sealed record FieldConfirmationWithdrawalRequest(string FieldId, FieldResult ExpectedField, int ExpectedSchemaVersion);
public sealed record RowConfirmationWithdrawalRequest(DocumentResult ExpectedDocument, int RowNumber, int ExpectedSchemaVersion);
public sealed record TypeConfirmationWithdrawalRequest(DocumentResult ExpectedDocument, int ExpectedSchemaVersion);
public sealed record FieldEditUndoRequest(string FieldName, FieldResult ExpectedField);
internal sealed record LabHeaderGroupNameResult(int Group, string DocumentType, double ElapsedMilliseconds);
internal sealed record LabDetailedDocumentTypeResult(int Group, string DocumentType, string DocumentSubtype, double ElapsedMilliseconds);
