using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;
/// <summary>One learned positioned-format map: the fields it read plainly, each with a location strategy and the example count that backs it.</summary>
public sealed record LayoutFieldMap(
    string LayoutId,
    string FieldName,
    string Strategy,
    string Anchor,
    int ValueLineCount,
    int BuiltFromExamples);

/// <summary>A type's reading strategy scored against the Record-agreeing labelled documents: <c>Agree</c> of <c>Peers</c> read Right on untrimmed clever-pdf, and <c>RecordRight</c> of the corpus's <c>RecordAnswers</c> agree with the source-of-record.</summary>
public sealed record TypeShapeAgreement(int Agree, int Peers, int RecordRight = 0, int RecordAnswers = 0);

// The C# engine's JSONL request/response wire contract.

/// <summary>A request/response envelope. <paramref name="Result"/> is only
/// present on success and <paramref name="Error"/> only on failure.</summary>
public sealed record EngineResponse(string Id, bool Ok, object? Result = null, EngineError? Error = null);

/// <summary>The error body, by <c>code</c>.</summary>
public sealed record EngineError(
    string Code,
    string Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Kind = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? SqliteCode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] UnreadPagesStop? UnreadPagesStop = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Cause = null);
