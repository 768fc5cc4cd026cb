namespace ZaldaRen.DocumentEngine;

/// <summary>One line it weighed but left where it was.</summary>
internal readonly record struct CaseGapHeldBack(double Weight, bool Said, int Fold);
