using System;
using System.Globalization;
using System.IO;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The export boundary's one typing rule, for the value each selected field EXPORTS
/// (canonical, else captured): a typed decimal / integer / boolean value exports AS
/// that typed value - a JSON number or a JSON boolean - which is what a Power Automate
/// decimal / integer / boolean payload column needs. A canonical value that does not
/// parse as its kind REFUSES rather than guess a value; every other kind (text, date,
/// choice, id, country) exports verbatim. No guess, no fallback past a refusal, no
/// blank. Shared by the per-file export and the batch export.
/// </summary>
public static class ExportValueTyping
{
	/// <summary>The one typing rule (see the type comment): an integer kind's value
	/// exports as an INTEGER - "25042 2 93" must not; a decimal kind's value (number,
	/// decimal, currency, percentage) exports as an invariant DECIMAL; a boolean kind's
	/// value exports as a BOOLEAN - "yes"/"No" must not. A value that does not parse as
	/// its kind throws. Date, text, choice, id and country export verbatim.</summary>
	public static object TypedCanonicalValue(string canonicalValue, string fieldKind)
	{
		// A null canonical value exports as null rather than refusing; ExportValue never sends one
		// here, so only a direct caller sees this.
		if (canonicalValue == null)
		{
			return null;
		}
		// Kinds match case-insensitively, so "Integer" and "INTEGER" type the same way; a null
		// kind falls through to verbatim.
		string kind = (fieldKind ?? string.Empty).ToLowerInvariant();
		if (kind == "integer")
		{
			// NumberStyles.Integer allows only a sign and surrounding white space, so "1,000" or
			// "25042 2 93" refuse instead of exporting a wrong integer.
			if (long.TryParse(canonicalValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
			{
				return integer;
			}
			throw new InvalidDataException("A canonical integer export value is invalid.");
		}
		if (kind is "number" or "decimal" or "currency" or "percentage")
		{
			// NumberStyles.Number allows thousands separators and a decimal point under the
			// invariant culture: "1,234.50" gives 1234.50, while "1.234,50" refuses.
			if (decimal.TryParse(canonicalValue, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number))
			{
				return number;
			}
			throw new InvalidDataException("A canonical decimal export value is invalid.");
		}
		if (kind == "boolean")
		{
			// bool.TryParse takes only "true" or "false", in any case and with surrounding white
			// space, so "yes" and "1" refuse.
			if (bool.TryParse(canonicalValue, out bool boolean))
			{
				return boolean;
			}
			throw new InvalidDataException("A canonical boolean export value is invalid.");
		}
		return canonicalValue;
	}

	/// <summary>The per-field export VALUE: the canonical value typed by the target
	/// column's kind (see <see cref="TypedCanonicalValue"/>), else the captured value
	/// verbatim; null when there is neither value at all. Shared by the per-file export
	/// and the batch export.</summary>
	public static object ExportValue(string capturedValue, string canonicalValue, string fieldKind)
	{
		// A canonical value, even an empty string, wins over the captured one; only a null
		// canonical value lets the captured value through untyped.
		return canonicalValue != null ? TypedCanonicalValue(canonicalValue, fieldKind) : capturedValue;
	}
}
