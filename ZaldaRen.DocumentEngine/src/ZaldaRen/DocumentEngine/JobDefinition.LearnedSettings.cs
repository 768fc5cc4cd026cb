using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The learned version and its source on a field: set by learning, carried back by a learning
/// reset (<c>DocumentStore.RetireLearnedSettings</c>). Left out of the JSON while unset.
/// </summary>
public sealed partial record JobFieldDefinition
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Version { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; init; }
}

/// <summary>
/// Type-wide learned reading settings (the same settings a field holds, for every field of the
/// type), with the learned version and its source. A learning reset rolls them back together
/// with the fields'. Left out of the JSON while unset.
/// </summary>
public sealed partial record JobDocumentTypeDefinition
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Version { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReadingInstruction { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ValuePattern { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FormatExample { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ReadBarcode { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BarcodeSymbology { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BarcodeValuePrefix { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int LearnedFromCount { get; init; }
}
