/*
 * Holds one filing plan together with its list of warning strings.
 */
#region Using Directives
using System.Collections.Generic;
#endregion

namespace ZaldaRen.DocumentEngine;

internal sealed record ContentCentralFilingCandidate(FilingPlan Plan, IReadOnlyList<string> Warnings);
