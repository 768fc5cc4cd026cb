using System.Text.Json.Serialization;
namespace ZaldaRen.DocumentEngine;

/// <summary>How a numeric date orders its parts: month first, day first, or year first.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<DateOrder>))]
public enum DateOrder
{
    MonthFirst,
    DayFirst,
    YearFirst
}

/// <summary>
/// Unlike DateOrder, this has no year-first order.
/// </summary>
internal enum NumericDateOrder
{
    MonthDay,
    DayMonth
}

/// <summary>
/// Unspecified is first, so a default value declares no trust.
/// </summary>
public enum DocumentTypeTrustLevel
{
    /// <summary>No trust was declared.</summary>
    Unspecified,

    Provisional,

    AuthorizedLearned
}
