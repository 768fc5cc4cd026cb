namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Precision is 0 when nothing was held out; 3 right of 4 held out gives 0.75.
/// </summary>
public sealed record FieldFault(
    string Field,
    string Shape,
    string Detail,
    string With,
    int Support,
    int HeldOut,
    int HeldOutRight,
    bool Addressed = false)
{
    /// <summary>Rate on held-out cases — the number that says "emit these when they occur".</summary>
    public double Precision => HeldOut == 0 ? 0 : HeldOutRight / (double)HeldOut;
}
