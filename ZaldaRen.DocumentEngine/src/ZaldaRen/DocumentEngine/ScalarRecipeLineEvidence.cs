/*
 * Pairs a line's index and text with the list of positions that forms its polygon.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Text.Json;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine
{
    internal sealed record ScalarRecipeLineEvidence(int Index, string Text, IReadOnlyList<ScalarRecipePosition> Polygon);
}
