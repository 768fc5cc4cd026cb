namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A line item is three numbers: quantity, unit price and amount. When they
/// do not balance, the unit price over the quantity may still be a whole
/// price, and this answers it.
/// </summary>
public static class LineItemColumns
{
    /// <summary>The slack allowed between the quantity times the unit price
    /// and the amount.</summary>
    public const decimal Tolerance = 0.02m;

    /// <summary>
    /// The whole unit price the line's own figures make, when there is one:
    /// the unit price over the positive quantity, kept only when that lands
    /// within a thousandth of a whole positive number. It is returned with the
    /// quantity and the unit price it came from.
    ///
    /// <para>A line with no amount, without a positive quantity and unit
    /// price, or whose figures already balance, gets none.</para>
    /// </summary>
    public static (decimal, decimal, decimal)? Unshift(decimal? quantity, decimal? unitPrice, decimal? amount)
    {
        // Null, zero or negative quantity or unit price, and a null amount, all end here, so the
        // casts below never meet a null.
        if (quantity is not > 0m || unitPrice is not > 0m || amount is not { } entered)
            return null;

        if (DocumentPipeline.LineItemBalances(quantity, unitPrice, entered))
            return null;

        decimal derived;
        // A tiny quantity can push the quotient past decimal's range; that line then gets no
        // answer rather than an exception.
        try { derived = (decimal)unitPrice / (decimal)quantity; }
        catch (OverflowException) { return null; }

        // Round uses banker's rounding, but within a thousandth the tie case cannot pass, so
        // 12.0004 gives 12 and 12.5 is rejected.
        var onTheScale = decimal.Round(derived);
        return onTheScale > 0m && Math.Abs(derived - onTheScale) <= 0.001m
            ? (onTheScale, (decimal)quantity, (decimal)unitPrice)
            : null;
    }
}
