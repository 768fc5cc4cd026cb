namespace ZaldaRen.DocumentEngine;

using System.Security.Cryptography;
using System.Text;

/// <summary>A content-safe receipt for one use of the operator detail instruction.</summary>
public sealed record FieldInstructionRead
{
    /// <summary>The instruction that helped choose the field value.</summary>
    public string InstructionSha256 { get; init; }
    /// <summary>The exact saved value it helped produce.</summary>
    public string Value { get; init; }
    /// <summary>When the normal decode used the instruction.</summary>
    public DateTimeOffset ReadAt { get; init; }

    /// <summary>
    /// ReadAt defaults to default(DateTimeOffset) when omitted; Record always supplies the current
    /// UTC time.
    /// </summary>
    public FieldInstructionRead(string InstructionSha256, string Value, DateTimeOffset ReadAt = default)
    {
        this.InstructionSha256 = InstructionSha256;
        this.Value = Value;
        this.ReadAt = ReadAt;
    }

    public void Deconstruct(out string InstructionSha256, out string Value, out DateTimeOffset ReadAt)
    {
        InstructionSha256 = this.InstructionSha256;
        Value = this.Value;
        ReadAt = this.ReadAt;
    }
}

/// <summary>Pure receipt rules, with no provider, process or user-specific sensitive text.</summary>
internal static class FieldInstructionUse
{
    /// <summary>Records use only when the configured reading retains its strongest decoded value.</summary>
    internal static FieldInstructionRead? Record(string? instruction, string? rawValue, string? retainedValue)
    {
        // A receipt is made only when the instruction is present and the retained value equals the
        // raw decoded value exactly, ordinal and case-sensitive.
        if (string.IsNullOrWhiteSpace(instruction) || string.IsNullOrWhiteSpace(rawValue) ||
            !string.Equals(rawValue, retainedValue, StringComparison.Ordinal)) return null;
        return new FieldInstructionRead(Hash(instruction), retainedValue!, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Stores only the uppercase hex SHA-256 of the UTF-8 instruction, so the receipt never carries
    /// the instruction text.
    /// </summary>
    internal static string Hash(string instruction) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instruction)));

    /// <summary>A later manual repair must make the human-decode claim false.</summary>
    internal static FieldInstructionRead? Retain(
        FieldInstructionRead? receipt, string? value, bool replaced) =>
        replaced || receipt?.Value != value ? null : receipt;
}
