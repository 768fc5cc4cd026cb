/*
 * Records one field trial's search and validation measurements and read count, and decides whether
 * its selected instruction can be adopted.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed record DedicatedFieldResult(
    string EvidenceKey,
    string Outcome,
    string SelectedInstruction,
    IReadOnlyList<FieldTrialMeasurement> Search,
    FieldTrialMeasurement? Validation,
    int ModelReads,
    string? SourceKey = null)
{
    /// <summary>
    /// Needs Outcome exactly "validated", a passing Validation (null fails), and a passing Search
    /// measurement whose instruction equals SelectedInstruction.
    /// </summary>
    public bool CanAdopt => Outcome == "validated" && Validation?.Passes == true &&
                            Search.Any(measurement => measurement.Instruction == SelectedInstruction && measurement.Passes);
}
