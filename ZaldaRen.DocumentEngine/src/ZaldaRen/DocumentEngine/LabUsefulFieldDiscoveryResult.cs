/*
 * Immutable value record holding a repeating-rows flag, document field names and repeating-table
 * column names.
 */
using System.Collections.Generic;
using System.Text.Json;
namespace ZaldaRen.DocumentEngine;

internal sealed record LabUsefulFieldDiscoveryResult
(
    bool HasRepeatingRows,
    IReadOnlyList<string> DocumentFields,
    IReadOnlyList<string> RepeatingTableColumns
);
