/*
 * Two immutable records hold setup data: a question with prompt, JSON format and instruction, and
 * a step request naming its step plus optional inputs.
 */
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Evidence is null when omitted.
/// </summary>
internal sealed record SetupQuestion(
    string Prompt,
    JsonObject Format,
    string Instruction,
    string? Evidence = null);

/// <summary>
/// Unless set, Attempt is 0 and AllowCaptured is true.
/// </summary>
internal sealed record SetupStepRequest(
    string Step,
    string? DocumentType = null,
    IReadOnlyList<string>? Texts = null,
    IReadOnlyList<string>? Names = null,
    LabUsefulFieldDiscoveryResult? Schema = null,
    string? FamilyId = null,
    IReadOnlyList<string>? FamilyIds = null,
    IReadOnlyList<string>? RoleIds = null,
    string? PriorAnswer = null,
    IReadOnlyList<SetupSchemaCoverage.Alias>? Aliases = null,
    int Attempt = 0,
    bool AllowCaptured = true,
    string? PageEvidence = null);
