using System.IO.Compression;
using System.Security.Cryptography;
using SR = ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One rung's correct-vs-wrong-vs-refused tallies over the simulated population.
/// The whole point of the harness: a wrong answer must never outnumber a right one.
/// </summary>
public sealed record LookupValidationRungReport(
    string Rung,
    int Recovered,
    int WrongMatch,
    int Refused,
    double RecoveryRate,
    double WrongMatchRate);

/// <summary>
/// The report a consumer runs against its own site data.
/// </summary>
public sealed record LookupValidationReport(
    string DataTableId,
    string FindColumn,
    IReadOnlyList<string> ReturnColumns,
    string ValueKind,
    int SampledValueCount,
    int SimulatedReadingCount,
    int AlteredReadingCount,
    int Seed,
    IReadOnlyList<LookupValidationRungReport> Rungs,
    IReadOnlyList<string> Notes,
    /// <summary>
    /// The altered Reading strings the harness generated ("BOuNDARY 15" from a boundary).
    /// Carried so a caller that wants to spot-check the simulation against its own data can
    /// see what the readings actually looked like, not just the tallies.
    /// </summary>
    IReadOnlyList<string>? Sentences = null);

/// <summary>
/// Describes the reading engine in use. Device and TorchVersion may be null, so consumers must
/// treat them as optional rather than assume every provider reports them.
/// </summary>
public sealed record SemanticEngineInfo(
    string Provider,
    string Model,
    string? Device,
    string? TorchVersion);

/// <summary>
/// One read value with its confidence. EvidenceText may be null when no supporting text was
/// captured.
/// </summary>
public sealed record SemanticValue(string Value, double Confidence, string? EvidenceText);

/// <summary>
/// A named field read from a document. InstructionRead defaults to null, so callers that have no
/// instruction read can omit it.
/// </summary>
public sealed record SemanticField(
    string Name,
    string Value,
    double Confidence,
    string? EvidenceText,
    FieldInstructionRead? InstructionRead = null);
