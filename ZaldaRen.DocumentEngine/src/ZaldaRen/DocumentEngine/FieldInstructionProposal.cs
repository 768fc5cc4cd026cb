/*
 * Immutable record of a proposed field instruction. DocumentType may be left out and then stays
 * null.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record FieldInstructionProposal(
    string FieldName,
    string Shape,
    string Instruction,
    int Answers,
    int Evidence,
    string? DocumentType = null);
