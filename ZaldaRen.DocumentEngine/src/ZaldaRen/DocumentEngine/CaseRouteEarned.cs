using System.IO;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Everything trustworthy learning found out from a worked reference route.
/// Names only: which op-types repeat run after run, whether striking a page
/// run actually breaks this office's pages, and the field overwrite that moved
/// the retype gap the most. The page breaks are the one before's: many offices
/// emit page breaks as plain input rather than as the engine's .page operation,
/// so whether they must be struck is only seen with one read before. Never a
/// text and never an answer.
/// </summary>
/// <param name="Types">Op-types trusted enough to assume.</param>
/// <param name="PageBreaks">The offering's page breaks follow the operations.</param>
/// <param name="PageBreaksEarned">What typing the first breaks and striking the next buys.</param>
/// <param name="PageBreaksPutRight">Breaks learning put below a run that needed them.</param>
/// <param name="PageBreaksTurnedWrong">Breaks learning struck that the next read needed.</param>
/// <param name="Openings">The offering keeps the page breaks before its first operation.</param>
/// <param name="RetypeFrom">The lowest retype gap observed anywhere, the field-cost curve's floor.</param>
/// <param name="Fields">An overwritten field typed again where the first read hesitated the most.</param>
/// <param name="Judges">A field's judge put in once, where including it whole changed the most.</param>
/// <param name="FirstRouteMilliseconds">Thinking before the first keystroke.</param>
internal sealed record CaseRouteEarned(
    IReadOnlyList<string> Types,
    bool PageBreaks,
    double PageBreaksEarned,
    int? PageBreaksPutRight,
    int? PageBreaksTurnedWrong,
    bool Openings,
    double? RetypeFrom,
    IReadOnlyList<string> Fields,
    IReadOnlyList<string> Judges,
    long FirstRouteMilliseconds)
{
    /// <summary>True when the file teaches something the next read would be handed.</summary>
    public bool Lasting => PageBreaks || Fields.Count > 0 || Judges.Count > 0;

	/// <summary>What a route's learning carries into the next read of its type. The gap learner's
	/// own changes are taken when the route has one; the given changes stand in otherwise.</summary>
	public static CaseRouteEarned Of(CaseRoute route, long firstRouteMilliseconds, CaseGapChanges? gapChanges = null)
    {
        // The route's own gap learner wins; the passed changes are used only when that learner or
        // its changes are null.
        CaseGapChanges? changes = route.GapLearner?.Changes ?? gapChanges;
		CaseLearner? learner = route.TypeLearner;
        var types = learner == null
            ? new List<string>()
            : learner.Types.Where(type => learner.Trust(type) >= 0.6).ToList();
        // PageBreaks records only that a gap learner existed, not what it decided.
        bool open = route.GapLearner != null;
        double earned = route.GapLearner?.Earned ?? 0;
        int? putRight = changes?.PutRight;
        int? turnedWrong = changes?.TurnedWrong;
        bool openings = route.GapLearner?.KeepsOpenings == true;
        double? gapFrom = route.TypeLearner?.RetypeBar.From;
        // Keys are sorted ordinally so the same findings always save in the same order, regardless
        // of dictionary order or culture.
        IReadOnlyList<string> fields =
            [.. ((IEnumerable<(string, string)>?)route.Fields?.Keys ?? Array.Empty<(string, string)>())
                .Select(Key)
                .Order(StringComparer.Ordinal)];
        IReadOnlyList<string> judges =
            [.. ((IEnumerable<(string, string)>?)route.Judges?.Keys ?? Array.Empty<(string, string)>())
                .Select(Key)
                .Order(StringComparer.Ordinal)];
        return new CaseRouteEarned(
            types,
            open,
            earned,
            putRight,
            turnedWrong,
            openings,
            gapFrom,
            fields,
            judges,
            firstRouteMilliseconds);
    }

    /// <summary>
    /// Order here is the file layout; keep it in step with Load.
    /// </summary>
    internal void Save(BinaryWriter writer)
    {
        CaseFile.Strings(writer, Types);
        writer.Write(PageBreaks);
        writer.Write(PageBreaksEarned);
        // -1 stands for "no count"; Load turns any negative back into null, so a real count must
        // never be negative.
        writer.Write(PageBreaksPutRight ?? -1);
        writer.Write(PageBreaksTurnedWrong ?? -1);
        writer.Write(Openings);
        // -1.0 marks an absent retype gap; Load treats any negative value as null, so a genuine
        // negative floor would be lost.
        writer.Write(RetypeFrom ?? -1.0);
        CaseFile.Strings(writer, Fields);
        CaseFile.Strings(writer, Judges);
        writer.Write(FirstRouteMilliseconds);
    }

    /// <summary>
    /// Fields are read back in the exact order Save writes them; any change to Save must be
    /// mirrored here or every later field shifts.
    /// </summary>
    internal static CaseRouteEarned Load(BinaryReader reader)
    {
        IReadOnlyList<string> types = CaseFile.Strings(reader);
        bool open = reader.ReadBoolean();
        double earned = reader.ReadDouble();
        int putRight = reader.ReadInt32();
        int turnedWrong = reader.ReadInt32();
        bool openings = reader.ReadBoolean();
        double from = reader.ReadDouble();
        // The two Strings calls and ReadInt64 run in argument order, left to right, which matches
        // Fields, Judges, then the milliseconds as written.
        return new CaseRouteEarned(
            types,
            open,
            earned,
            putRight < 0 ? null : putRight,
            turnedWrong < 0 ? null : turnedWrong,
            openings,
            from < 0 ? null : from,
            CaseFile.Strings(reader),
            CaseFile.Strings(reader),
            reader.ReadInt64());
    }

    /// <summary>An attribute and layout pair written as one name.</summary>
    internal static string Key((string, string) key) => key.Item1 + " / " + key.Item2;
}
