namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One mined field instruction: standing guidance that helps find a field's value.
/// Support is the number of correct reads that held it; HeldOut is how many held-out
/// correct reads it also predicts, and HeldOutMatches how many of those actually
/// matched the ground truth.
/// </summary>
/// <param name="Field">The normalized field name the instruction guards
/// ("permit-number", "invoice-number", ...).</param>
/// <param name="Shape">The observable abstraction of the value text the
/// instruction recognizes.</param>
/// <param name="Instruction">The guidance line itself.</param>
/// <param name="Support">How many observed correct reads of this field held the
/// instruction.</param>
/// <param name="HeldOut">How many held-out correct reads this instruction also
/// predicts.</param>
/// <param name="HeldOutMatches">How many of <paramref name="HeldOut"/> additionally
/// matched the ground-truth value.</param>
internal sealed record MinedFieldInstruction(
    string Field,
    string Shape,
    string Instruction,
    int Support,
    int HeldOut,
    int HeldOutMatches);
