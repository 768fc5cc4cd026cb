/*
 * Holds one labelled value with its example number and evidence text.
 */
namespace ZaldaRen.SemanticReader;

public sealed record SchemaOutcomeCandidate(
    int ExampleNumber,
    string Label,
    string Value,
    string EvidenceText);
