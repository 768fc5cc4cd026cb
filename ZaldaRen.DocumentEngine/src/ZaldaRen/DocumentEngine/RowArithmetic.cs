using System;
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>A line of figures adds up or it does not. A quantity times a unit price is the
/// line, to the cent, and a credit is a negative line: the amount is the price times the
/// quantity wearing a minus sign.</summary>
internal static class RowArithmetic
{
    /// <summary>The row checks are armed when LEAN review or the second-opinion corroboration
    /// is on.</summary>
    internal static bool ArmsOn => LeanReview.Enabled || AiReviewMerge.Corroborate;

    /// <summary>
    /// Slightly over one cent, so a product and a printed amount a full cent apart still agree
    /// despite rounding.
    /// </summary>
    private static readonly decimal Tolerance = 0.011m;

    /// <summary>
    /// A missing quantity, price or amount cannot be checked, so such a row counts as computing.
    /// </summary>
    internal static bool Computes(decimal? quantity, decimal? price, decimal? amount)
        => quantity is not { } count || price is not { } unit || amount is not { } total
            || Math.Abs(Product(count, unit) - total) <= Tolerance;

    /// <summary>A credit prints the line with a minus sign: the amount is the line's positive
    /// product, negated.</summary>
    internal static bool ComputesAsCredit(decimal? quantity, decimal? price, decimal? amount)
        => Computes(quantity, price, amount)
        || (quantity is { } count && price is { } unit && amount is { } total
            && total < 0m && Product(count, unit) > 0m
            && Math.Abs(Product(count, unit) + total) <= Tolerance);

    /// <summary>A row is quantity, rate and amount, to the cent. The index of the first row
    /// that does not add, or -1.</summary>
    internal static int FirstBroken(IReadOnlyList<(decimal? Quantity, decimal? UnitPrice, decimal? Amount)> rows)
    {
        // The credit reading turns on only for a document that prints no positive amount at
        // all. A document of ordinary lines keeps its strict reading: a line whose printed
        // total is not its product is not a credit.
        var noPositiveAmount = rows.All(row => !(row.Amount is { } amount && amount > 0m));

        for (var index = 0; index < rows.Count; index++)
        {
            var (quantity, price, amount) = rows[index];

            // With no positive amount anywhere, for example quantity 2 at 5.00 printed as -10.00
            // passes; the same row among positive lines fails.
            var ok = noPositiveAmount
                ? ComputesAsCredit(quantity, price, amount)
                : Computes(quantity, price, amount);

            if (!ok)
            {
                return index;
            }
        }

        return -1;
    }

    internal static bool TableComputes(IReadOnlyList<(decimal? Quantity, decimal? UnitPrice, decimal? Amount)> rows)
        => FirstBroken(rows) < 0;

    /// <summary>The cent a line is charged at, not the product at full precision: a 15.5
    /// quantity at 12.345 is 191.3475, and a printed amount of 191.35 is the row.</summary>
    private static decimal Product(decimal quantity, decimal price)
        => decimal.Round(quantity * price, 2, MidpointRounding.AwayFromZero);
}
