using System.Collections.Concurrent;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One case's memory on disk: the versioned file a compiled route is
/// written to and read back from. A small header (version, stamp, answer
/// count and the earned-state block) leads the file so freshness can be
/// judged without reading the body.
/// </summary>
internal static class CaseFile
{
    // Version 7: the gap report counts every prompt it gives the model.
    // 6: the header carries a length-prefixed earned-state block the
    // header reader can take and a full read can skip past. 5: collections
    // remember the worst the model could do in their prompt and never ask
    // the same question twice; the gap report names collections queried
    // outside the recipe (ZaldaRenInstrumentation). 4: types may be
    // families (CaseLearner.Compact).
    internal const int Version = 7;

    // Version 3 is the oldest whose body sections still mean what
    // compiling makes of them: v4 let types be families, v5 let
    // collections remember the worst the model could do in their prompt.
    internal const int OldestReadable = 3;

    // Version 6 put the earned state in a length-prefixed block the
    // header reader can take without reading the body.
    private const int HeaderVersion = 6;

    public static void Strings(BinaryWriter writer, IEnumerable<string> values)
    {
        // Materialising once means the count written always matches the strings that follow, even
        // when the sequence is lazy.
        var list = values as IReadOnlyCollection<string> ?? [.. values];
        writer.Write(list.Count);
        foreach (var value in list)
            writer.Write(value);
    }

    public static IReadOnlyList<string> Strings(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        var result = new string[count];
        for (var i = 0; i < count; i++)
            result[i] = reader.ReadString();
        return result;
    }

    public static void Doubles(BinaryWriter writer, double[] values)
    {
        writer.Write(values.Length);
        foreach (var value in values)
            writer.Write(value);
    }

    public static double[] Doubles(BinaryReader reader)
    {
        // A negative count throws here; the callers that catch turn that into a null result.
        var result = new double[reader.ReadInt32()];
        for (var i = 0; i < result.Length; i++)
            result[i] = reader.ReadDouble();
        return result;
    }

    public static void Map(BinaryWriter writer, Dictionary<string, double> values)
    {
        writer.Write(values.Count);
        foreach (var (name, weight) in values)
        {
            writer.Write(name);
            writer.Write(weight);
        }
    }

    public static Dictionary<string, double> Map(BinaryReader reader, StringComparer comparer)
    {
        var result = new Dictionary<string, double>(comparer);
        // A zero or negative count reads nothing and returns an empty map; later duplicate names
        // overwrite earlier ones.
        for (var left = reader.ReadInt32(); left > 0; left--)
            result[reader.ReadString()] = reader.ReadDouble();
        return result;
    }

    /// <summary>
    /// Writes the whole file to a temporary twin first and moves it over
    /// the old one, so a reader never meets a half-written memory.
    /// </summary>
    public static void Write(
        string path, string stamp, CaseRoute route, CaseLearner? types, CaseGapLearner gaps,
        CaseRouteEarned? earned = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // A second writer to the same path shares this twin name, so concurrent writes of one case
        // are not kept apart here.
        var temporary = path + ".tmp";
        using (var stream = File.Create(temporary))
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(Version);
            writer.Write(stamp);
            writer.Write(route.Answers);

            // The block holds what compiling already measured — the
            // header peek reads the file's earned state without reading
            // its body.
            using (var block = new MemoryStream())
            {
                // The inner writer leaves the block stream open, so disposing it flushes the
                // earned state and Length is final before it is copied out.
                using (var memory = new BinaryWriter(block, System.Text.Encoding.UTF8, true))
                    (earned ?? CaseRouteEarned.Of(route, 0, null)).Save(memory);
                writer.Write((int)block.Length);
                // GetBuffer can be longer than the data written, so only Length bytes are copied;
                // the length written just before is what lets the header reader take the block and
                // the full read skip it.
                writer.Write(block.GetBuffer(), 0, (int)block.Length);
            }

            WriteBody(writer, route, types, gaps);
        }

        // The move replaces the old file in one step; a crash before it leaves the old memory
        // whole and only the .tmp twin behind.
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Body only — no version, stamp, answers line or earned block.
    /// </summary>
    internal static void WriteBody(
        BinaryWriter writer, CaseRoute route, CaseLearner? types, CaseGapLearner gaps)
    {
        // Either learner may be absent; a flag ahead of each says so.
        writer.Write(types is not null);
        types?.Save(writer);
        writer.Write(gaps is not null);
        gaps?.Save(writer);
        var fields = route.Fields ??
            new Dictionary<(string, string), (CaseValueLearner, bool)>();
        writer.Write(fields.Count);
        foreach (var ((field, recipe), fact) in fields)
        {
            writer.Write(field);
            writer.Write(recipe);
            writer.Write(fact.Item2);
            fact.Item1.Save(writer);
        }

        // The question book.
        var judges = route.Judges ?? new Dictionary<(string, string), CaseFieldJudge>();
        writer.Write(judges.Count);
        foreach (var ((field, recipe), judge) in judges)
        {
            writer.Write(field);
            writer.Write(recipe);
            judge.Save(writer);
        }
    }

    /// <summary>
    /// Reads just enough of a memory file to know whether it still
    /// deserves to be served — the lines the freshness check needs,
    /// without unpacking the pages. Returns null when the file is gone,
    /// truncated or of a shape the reader no longer knows.
    /// </summary>
    public static CaseFileHeader? ReadHeader(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            return ReadHeader(stream);
        }
        // Unreadable means unknown means missing, and a report is never
        // the thing that throws (call-3035 leg 5).
        catch (Exception) { return null; }
    }

    public static CaseFileHeader? ReadHeader(Stream stream)
    {
        try
        {
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            var version = reader.ReadInt32();
            // Unlike the full read, this does not reject versions above Version, so a newer file's
            // header is still read as far as this layout goes.
            if (version < OldestReadable) return null;
            var stamp = reader.ReadString();
            var recipes = reader.ReadInt32();

            // Old headers carried no block. The new ones' earned state
            // leads the file, so it is measured before the body is
            // touched.
            if (version < HeaderVersion) return new(version, stamp, recipes, null, true);
            var length = reader.ReadInt32();
            var block = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short block
            // means a truncated file and is refused rather than decoded.
            if (block.Length != length) return null;
            using var decoded = new BinaryReader(new MemoryStream(block));
            // The last flag is true for every version from 6 up to 7, since 7 is the newest this
            // code writes; a newer file still gets a header here, because only the full read
            // rejects versions above Version.
            return new(version, stamp, recipes, CaseRouteEarned.Load(decoded), version <= 7);
        }
        // A file no reader still knows is one compiling replaces — never
        // a wall. A torn header must not look like a warm route.
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Reads the routes, the type learner (null when the file saved
    /// without one — a settled route, 19 Jun 2026) and the gap learner
    /// back — null when the file is gone, truncated, or of a shape the
    /// reader no longer knows.
    /// </summary>
    public static (string Stamp, CaseLearner?, CaseGapLearner, int Recipes,
        Dictionary<(string, string), (CaseValueLearner, bool)> Fields,
        Dictionary<(string, string), CaseFieldJudge> Judges)? Read(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            return Read(stream);
        }
        // A memory the disk served badly is a memory that was not there:
        // compiling replaces an unusable file, so a stream that fails
        // mid-body exits the same way.
        catch (Exception) { return null; }
    }

    // Every shape from OldestReadable to Version — reading is compatibility.
    public static (string Stamp, CaseLearner?, CaseGapLearner, int Recipes,
        Dictionary<(string, string), (CaseValueLearner, bool)> Fields,
        Dictionary<(string, string), CaseFieldJudge> Judges)? Read(Stream stream)
    {
        try
        {
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            var version = reader.ReadInt32();
            // Files newer than Version are refused as well as too-old ones, because their body
            // layout is unknown to these loaders.
            if (version < OldestReadable || version > Version) return null;

            var stamp = reader.ReadString();
            var recipes = reader.ReadInt32();

            // Version 6's block is the header's business — this full read
            // skips past it.
            if (version >= 6) stream.Seek(reader.ReadInt32(), SeekOrigin.Current);

            // A file without a type section — a settled route's, which
            // never learned one (19 Jun 2026) — is readable; it carries
            // no judgment to consult.
            var types = reader.ReadBoolean()
                ? CaseLearner.Load(reader, withRetypeBar: version >= 4)
                : null;
            var gaps = reader.ReadBoolean()
                ? CaseGapLearner.Load(reader, patient: version >= 7, asksCounted: version >= 5)
                : null;
            var fields = new Dictionary<(string, string), (CaseValueLearner, bool)>();
            for (var left = reader.ReadInt32(); left > 0; left--)
            {
                var key = (reader.ReadString(), reader.ReadString());

                // Each key carries its own judged flag ahead of its learner.
                var judged = reader.ReadBoolean();
                // Duplicate keys in a file keep the last entry; a count of zero or below yields an
                // empty dictionary.
                fields[key] = (CaseValueLearner.Load(reader), judged);
            }

            var judges = new Dictionary<(string, string), CaseFieldJudge>();
            for (var left = reader.ReadInt32(); left > 0; left--)
            {
                var key = (reader.ReadString(), reader.ReadString());
                judges[key] = CaseFieldJudge.Load(reader);
            }

            return (stamp, types, gaps, recipes, fields, judges);
        }
        // A torn section is wire damage: serve no answer. The caller
        // replaces the file, so the route re-learns rather than refusing
        // forever.
        catch (Exception) { return null; }
    }
}

/// <summary>
/// A document page boiled down to what a memory can agree or disagree
/// about: the words the recipes are built from, where each one stands on
/// that page, and how big it is. No pixels, no confidences, no document
/// ids — the page may be one you read yesterday or one nobody has seen.
/// </summary>
internal static class CasePages
{
    public static CasePage Of(PageResult page)
    {
        // PixelWidth is the OCR image's own width — the unit polygons are in.
        var imageWidth = Math.Max(1.0, page.PixelWidth);
        var imageHeight = Math.Max(1.0, page.PixelHeight);

        var lines = new List<CaseLine>();
        // Lines with no polygon points are dropped, since Min and Max throw on an empty sequence.
        lines.AddRange(page.Lines
            .Where(line => line.Polygon.Count > 0)
            .Select(line =>
            {
                var left = line.Polygon.Min(point => point.X);
                var top = line.Polygon.Min(point => point.Y);
                return new CaseLine(
                    line.Text,
                    left / imageWidth,
                    top / imageHeight,
                    (line.Polygon.Max(point => point.X) - left) / imageWidth,
                    (line.Polygon.Max(point => point.Y) - top) / imageHeight);
            }));
        return new CasePage([.. lines]);
    }
}

/// <summary>
/// One line of OCR, positioned on its page: <c>X</c>/<c>Y</c> are where
/// it starts, as fractions of the page's own image (0–1), and
/// <c>Width</c>/<c>Height</c> how large it is on that unit. A recipe is
/// words *plus position* (message/case-learner.md) — without the
/// position, the question "which 7,698.17 is the total?" could not be
/// written down once.
/// </summary>
public sealed record CaseLine(
    string Text, double X, double Y, double Width, double Height);

/// <summary>One document page as a case sees it — its lines, in reading order.</summary>
public sealed record CasePage(IReadOnlyList<CaseLine> Lines);

/// <summary>
/// One document as a case memory stores it — pages, not a path, since the
/// memory must not know where its pages came from or whether it has
/// looked at them before.
/// </summary>
public sealed record CaseDocument(string Id, IReadOnlyList<CasePage> Pages);

// The route drill's background trainings run a bounded few at a time
// (EngineHostDefaults.CaseRoutes.Trainings). Nothing here is waiting on
// a client (call-2597 leg 3): a parked training runs once a running one
// frees its place.
internal static class CaseRouteTraining
{
    private static readonly LinkedList<(string Key, Action Train)> Waiting = new();
    private static int _running;

    internal static void Enqueue(string key, Action train)
    {
        lock (Waiting)
        {
            Waiting.AddLast((key, train));
            StartWhatFits();
        }
    }

    /// <summary>
    /// A seek that found nothing promotes the key's pending training to the
    /// front of the queue (call-3018 part 2) — the head goes where someone
    /// is asking. No-op when the key is not waiting (already running or
    /// never queued).
    /// </summary>
    internal static void Promote(string key)
    {
        lock (Waiting)
        {
            for (var node = Waiting.First; node != null; node = node.Next)
            {
                if (node.Value.Key != key) continue;
                Waiting.Remove(node);
                // Moving the existing node keeps one entry per occurrence; if a key was queued
                // twice, only its first waiting entry moves.
                Waiting.AddFirst(node);
                return;
            }
        }
    }

    /// <summary>Tests reach the queue through one path — review leg 1 on call-2597.</summary>
    internal static IReadOnlyList<string> WaitingForTests
    {
        // A snapshot copied under the lock, so callers can enumerate it while trainings start and
        // finish.
        get { lock (Waiting) return [.. Waiting.Select(item => item.Key)]; }
    }

    private static void StartWhatFits()
    {
        // At least one training always runs, even when the configured limit is zero or negative.
        // This is only called under the Waiting lock, which also guards _running.
        while (_running < Math.Max(1, EngineHostDefaults.CaseRoutes.Trainings) && Waiting.First is { } node)
        {
            Waiting.RemoveFirst();
            var train = node.Value.Train;
            _running++;
            // Each training gets its own background thread, so a pending one never holds the
            // process open at exit.
            new Thread(() =>
            {
                try { train(); }
                finally { lock (Waiting) { _running--; StartWhatFits(); } }
            })
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "case route training",
            }.Start();
        }
    }
}
