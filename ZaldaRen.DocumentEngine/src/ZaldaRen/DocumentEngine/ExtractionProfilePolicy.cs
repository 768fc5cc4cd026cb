using System;

namespace ZaldaRen.DocumentEngine;

/// <summary>The extraction profile a scan runs with: the user's preference, or - on
/// "auto" - the one the machine's readers can carry.</summary>
internal static class ExtractionProfilePolicy
{
	internal const string Auto = "auto";
	internal const string Faster = "faster";
	internal const string HigherAccuracy = "higher-accuracy";

	/// <summary>A known preference as given, "auto" for none; anything else throws.</summary>
	internal static string ValidatePreference(string preference)
	{
		return preference switch
		{
			null => Auto,
			Auto or Faster or HigherAccuracy => preference,
			_ => throw new ArgumentException("Unknown extraction profile.", nameof(preference)),
		};
	}

	/// <summary>
	/// An explicit preference always wins; only "auto" looks at the machine.
	/// </summary>
	internal static string Resolve(string preference, string extractionVerdict, bool hasCompatibleSemanticHelper = false, bool localReaderInstalled = true)
	{
		string validated = ValidatePreference(preference);
		if (validated != Auto)
		{
			return validated;
		}
		// With neither a local reader nor a semantic helper, higher accuracy has nothing to run
		// on.
		if (!localReaderInstalled && !hasCompatibleSemanticHelper)
		{
			return Faster;
		}
		// Only a "by-design-cpu" verdict without a helper stays on faster.
		if (extractionVerdict != "by-design-cpu" || hasCompatibleSemanticHelper)
		{
			return HigherAccuracy;
		}
		return Faster;
	}

	/// <summary>An automatic higher-accuracy choice falls back to faster when the heavy
	/// reader would run on the processor and no compatible semantic helper exists.</summary>
	internal static string ForHeavyReaderOnProcessor(string resolved, bool automatic, bool heavyReaderOnProcessor, bool hasCompatibleSemanticHelper)
	{
		if (resolved == HigherAccuracy && automatic && heavyReaderOnProcessor && !hasCompatibleSemanticHelper)
		{
			return Faster;
		}
		// Still validates, so an unknown profile throws here too.
		return ValidatePreference(resolved);
	}
}
