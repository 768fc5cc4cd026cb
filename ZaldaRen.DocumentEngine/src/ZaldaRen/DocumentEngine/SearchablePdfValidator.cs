/*
 * Checks that a PDF file's text layer decodes to exactly the text runs the frozen snapshot
 * expects, page by page and in order, using a small self-contained parser instead of a renderer.
 * The checks run in this order: the file envelope, a classic cross-reference table turned into
 * object offsets, the catalog found through the trailer's /Root, and a walk of the page tree that
 * carries inherited resources. After that, each page's fonts are resolved to ToUnicode CMaps
 * parsed into code-to-text maps, and its content streams are tokenized by ContentReader so that
 * each text-showing operator yields one decoded run. Each read is capped by a size, count or depth
 * limit and each regex match by a one-second timeout. Every method shares one FileStream and sets
 * its position before reading, so calls must run one at a time.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Validates exact PDF bytes against the frozen semantic model without
/// depending on a third-party PDF renderer or its security surface.
/// </summary>
internal static class SearchablePdfValidator
{
    /// <summary>
    /// 64 KiB serves two purposes: it is the FileStream buffer size, and it is the size of the tail
    /// window searched for %%EOF, startxref and /Root, so a trailer must lie within the file's last
    /// 65536 bytes.
    /// </summary>
    private const int ScanChunkBytes = 65536;
    /// <summary>
    /// Caps both the entry count a single xref subsection header may claim and the number of in-use
    /// objects indexed in total.
    /// </summary>
    private const int MaximumPdfObjects = 100000;
    /// <summary>
    /// The xref table, including its subsection headers and entries up to the trailer keyword, must
    /// fit in 8 MiB read from the startxref offset.
    /// </summary>
    private const int MaximumCrossReferenceBytes = 8388608;
    /// <summary>
    /// An object's dictionary text must reach a stream marker or endobj within 2 MiB of its offset,
    /// or ReadObjectPrefix rejects it.
    /// </summary>
    private const int MaximumStructuralObjectBytes = 2097152;
    /// <summary>
    /// This is the read size for object prefixes and inflated streams, and the rented buffer may be
    /// larger.
    /// </summary>
    private const int ObjectReadChunkBytes = 16384;
    /// <summary>
    /// The CMap limits apply to ToUnicode streams: 2 MiB stored and 8 MiB after inflation.
    /// </summary>
    private const int MaximumCompressedCMapBytes = 2097152;
    private const int MaximumDecodedCMapBytes = 8388608;
    /// <summary>
    /// Page content streams may be up to 64 MiB stored and 64 MiB inflated; the decoded limit also
    /// caps single hex or literal strings inside content.
    /// </summary>
    private const int MaximumCompressedContentBytes = 67108864;
    private const int MaximumDecodedContentBytes = 67108864;
    /// <summary>
    /// Bounds a single bfrange span as well as the running total of mapped codes in one CMap.
    /// </summary>
    private const int MaximumMappingsPerCMap = 131072;
    /// <summary>
    /// Up to 32 codespace ranges are accepted per CMap; their distinct byte widths become the
    /// candidate code lengths used by DecodeGlyphs.
    /// </summary>
    private const int MaximumCodeSpacesPerCMap = 32;
    /// <summary>
    /// Counts distinct ToUnicode streams across the whole document, because the cache passed to
    /// ResolveFonts lives for one validation.
    /// </summary>
    private const int MaximumToUnicodeMaps = 16;
    /// <summary>
    /// The root Pages node is at depth 0, so nodes down to depth 64 are accepted and depth 65
    /// throws.
    /// </summary>
    private const int MaximumPageTreeDepth = 64;
    /// <summary>
    /// Limits both the operands pending before an operator and the items in one content array.
    /// </summary>
    private const int MaximumOperands = 4096;
    /// <summary>
    /// Bounds nested arrays in content so that recursion in TryReadToken stays shallow.
    /// </summary>
    private const int MaximumArrayDepth = 8;

    /// <summary>
    /// Opens the file by path with read sharing and random access, validates it, and disposes the
    /// stream on return.
    /// </summary>
    internal static void RequireValid(ExportSnapshot snapshot, string pdfPath, string builderVersion)
    {
        try
        {
            using var stream = new FileStream(
                pdfPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                ScanChunkBytes,
                FileOptions.RandomAccess);
            RequireValidCore(snapshot, stream, builderVersion);
        }
        catch (Exception exception) when (
            exception is RegexMatchTimeoutException or OverflowException or ArgumentException)
        {
            // Regex timeouts, OverflowException from checked arithmetic, and ArgumentException
            // from parsing helpers are reported as one InvalidDataException, keeping the original
            // as the inner exception.
            throw new InvalidDataException("The searchable PDF's Unicode text layer is malformed.", exception);
        }
    }

    /// <summary>
    /// Validates a stream the caller already owns; the stream is repositioned during checks and is
    /// left open.
    /// </summary>
    internal static void RequireValid(
        ExportSnapshot snapshot,
        FileStream exactPdf,
        string builderVersion)
    {
        try
        {
            RequireValidCore(snapshot, exactPdf, builderVersion);
        }
        catch (Exception exception) when (
            exception is RegexMatchTimeoutException or OverflowException or ArgumentException)
        {
            throw new InvalidDataException("The searchable PDF's Unicode text layer is malformed.", exception);
        }
    }

    /// <summary>
    /// The flow ends successfully only if every page holds the expected number of runs and each run
    /// equals the expected text under ordinal comparison.
    /// </summary>
    private static void RequireValidCore(
        ExportSnapshot snapshot,
        FileStream stream,
        string builderVersion)
    {
        // The cheap header and %%EOF checks come first, so a clearly non-PDF file is rejected
        // before any table parsing.
        RequirePdfEnvelope(stream);
        // Each inner list holds the text of the runs the builder yields for one snapshot page, and
        // that list length is the run count the page must contain.
        var expected = ExpectedTextRuns(snapshot, builderVersion);
        // FindRootReference and every later object lookup depend on this index, which maps each
        // in-use object to the single offset read from the xref table.
        var objects = FindObjectOffsets(stream);
        var rootReference = FindRootReference(stream);
        var rootObject = ReadObjectHeader(stream, objects, rootReference);
        // The catalog text is only scanned for its /Pages reference, and any other catalog keys
        // are ignored.
        var pagesReference = ReadRequiredReference(rootObject, "Pages", "The searchable PDF catalog has no page tree.");
        var pageReferences = new List<PdfObjectReference>(expected.Count);
        var pageResources = new List<string>(expected.Count);
        var visiting = new HashSet<PdfObjectReference>();
        // Pages are collected in tree order together with their effective resources text, so both
        // lists are indexed by page position.
        TraversePageTree(stream, objects, pagesReference, null, 0, visiting, pageReferences, pageResources);
        // Page counts are compared before any content is decoded. For example, a snapshot with 3
        // pages against a PDF tree with 4 leaves fails here.
        if (pageReferences.Count != expected.Count)
            throw new InvalidDataException("The searchable PDF page count does not match the frozen document.");

        // Shared across pages, so a ToUnicode stream referenced by fonts on several pages is
        // parsed once and counts once toward MaximumToUnicodeMaps.
        var cMaps = new Dictionary<PdfObjectReference, ParsedCMap>();
        for (var pageIndex = 0; pageIndex < pageReferences.Count; pageIndex++)
        {
            var pageHeader = ReadObjectHeader(stream, objects, pageReferences[pageIndex]);
            // A page that expects no runs gets an empty font map, so any text-showing operator in
            // its content fails RequireTextContext; such a page therefore must show no text, and
            // its fonts are never resolved.
            var resources = expected[pageIndex].Count == 0
                ? new Dictionary<string, ParsedCMap>(StringComparer.Ordinal)
                : ResolveFonts(
                    stream, objects, ResolveResources(stream, objects, pageHeader, pageResources[pageIndex]), cMaps);
            var observed = new List<string>(expected[pageIndex].Count);
            // All content streams of a page feed one observed list, in the order the page lists
            // them, so runs may be split across streams.
            foreach (var contentReference in ReadContentReferences(pageHeader))
            {
                ReadShownText(
                    ReadObjectStream(stream, objects, contentReference, MaximumCompressedContentBytes,
                        MaximumDecodedContentBytes, "page content"),
                    resources,
                    observed);
            }

            // The count is checked before the texts so the message can report both numbers, for
            // example 5 observed against 6 required.
            if (observed.Count != expected[pageIndex].Count)
            {
                throw new InvalidDataException(
                    $"The searchable PDF page {pageIndex + 1} contains {observed.Count} text runs; " +
                    $"the frozen OCR requires {expected[pageIndex].Count} in order.");
            }
            // Comparison is ordinal and positional, so the same texts in a different order still
            // fail.
            for (var runIndex = 0; runIndex < observed.Count; runIndex++)
            {
                if (!observed[runIndex].Equals(expected[pageIndex][runIndex], StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        $"The searchable PDF page {pageIndex + 1} text run {runIndex + 1} " +
                        "does not match the frozen OCR order.");
                }
            }
        }
    }

    /// <summary>
    /// Each page's runs are materialized into arrays at once, so the builder is called once per
    /// page whatever the later lookups do.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> ExpectedTextRuns(
        ExportSnapshot snapshot,
        string builderVersion) =>
        snapshot.Document.Pages.Select(page =>
            ExportArtifactBuilder.SearchableTextRunsForBuilder(page, builderVersion)
                .Select(run => run.Text)
                .ToArray()
        ).ToArray();

    /// <summary>
    /// Requires at least 16 bytes, a leading "%PDF-" and an "%%EOF" somewhere in the final 64 KiB;
    /// the version digits after the header are not checked.
    /// </summary>
    private static void RequirePdfEnvelope(FileStream stream)
    {
        if (stream.Length < 16)
            throw new InvalidDataException("The searchable PDF is truncated.");
        Span<byte> header = stackalloc byte[5];
        stream.Position = 0;
        stream.ReadExactly(header);
        if (!header.SequenceEqual("%PDF-"u8))
            throw new InvalidDataException("The searchable PDF header is invalid.");
        // In a file shorter than 64 KiB the whole file is the tail.
        var tailLength = (int)Math.Min(ScanChunkBytes, stream.Length);
        var tail = new byte[tailLength];
        stream.Position = stream.Length - tailLength;
        stream.ReadExactly(tail);
        // ASCII decoding turns non-ASCII bytes into '?', which cannot form a false "%%EOF" match.
        if (!Encoding.ASCII.GetString(tail).Contains("%%EOF", StringComparison.Ordinal))
            throw new InvalidDataException("The searchable PDF trailer is invalid.");
    }

    /// <summary>
    /// Reads the same 64 KiB tail and takes the last /Root reference found there, so a later
    /// trailer section takes precedence over an earlier one inside the window.
    /// </summary>
    private static PdfObjectReference FindRootReference(FileStream stream)
    {
        var tailLength = (int)Math.Min(ScanChunkBytes, stream.Length);
        var tail = new byte[tailLength];
        stream.Position = stream.Length - tailLength;
        stream.ReadExactly(tail);
        var text = Encoding.ASCII.GetString(tail);
        var matches = Regex.Matches(
            text,
            @"/Root\s+(?<object>\d+)\s+(?<generation>\d+)\s+R\b",
            RegexOptions.CultureInvariant,
            RegexTimeout);
        if (matches.Count == 0)
            throw new InvalidDataException("The searchable PDF trailer has no catalog reference.");
        // ParseReference rejects object number 0, so "/Root 0 0 R" counts as malformed.
        return ParseReference(matches[^1], "The searchable PDF catalog reference is malformed.");
    }

    /// <summary>
    /// Parses only a classic xref table: the last startxref before %%EOF in the tail gives its
    /// offset, and the index is built from in-use entries up to the trailer keyword. Each entry
    /// maps to a one-element list.
    /// </summary>
    private static Dictionary<PdfObjectReference, List<long>> FindObjectOffsets(FileStream stream)
    {
        var tailLength = (int)Math.Min(ScanChunkBytes, stream.Length);
        var tail = new byte[tailLength];
        stream.Position = stream.Length - tailLength;
        stream.ReadExactly(tail);
        var text = Encoding.ASCII.GetString(tail);
        var startMatches = Regex.Matches(
            text,
            @"startxref\s+(?<offset>\d+)\s+%%EOF",
            RegexOptions.CultureInvariant,
            RegexTimeout);
        // NumberStyles.None rejects signs and spaces, and an offset equal to or past the file
        // length is rejected before any window is read.
        if (startMatches.Count == 0 ||
            !long.TryParse(startMatches[^1].Groups["offset"].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var xrefOffset) ||
            xrefOffset < 0 || xrefOffset >= stream.Length)
        {
            throw new InvalidDataException("The searchable PDF cross-reference offset is malformed.");
        }

        // A classic xref subsection is not self-delimiting: a header may claim
        // a huge entry count while the file contains only the valid table we
        // actually parse.  Bound the contiguous table before trusting its
        // header, and reject a missing or unterminated trailer.
        var xrefWindow = ReadWindow(stream, xrefOffset, MaximumCrossReferenceBytes);
        using var reader = new StringReader(Encoding.ASCII.GetString(xrefWindow));
        // The xref keyword must be the first line at the startxref offset; xref streams and other
        // layouts fail here.
        if (!string.Equals(reader.ReadLine()?.Trim(), "xref", StringComparison.Ordinal))
            throw new InvalidDataException("The searchable PDF does not contain the expected bounded cross-reference table.");

        var objects = new Dictionary<PdfObjectReference, List<long>>();
        // Reads subsections until "trailer", so a table with several subsections, such as "0 1"
        // followed by "3 2", is indexed in one pass.
        while (true)
        {
            var line = reader.ReadLine();
            if (line is null)
                throw new InvalidDataException("The searchable PDF cross-reference table is unterminated.");
            line = line.Trim();
            // Blank lines between subsections are tolerated.
            if (line.Length == 0) continue;
            if (line.Equals("trailer", StringComparison.Ordinal)) break;
            var header = Regex.Match(
                line,
                @"^(?<first>\d+)\s+(?<count>\d+)$",
                RegexOptions.CultureInvariant,
                RegexTimeout);
            // The long-widened sum keeps first+count within int, which guarantees the later
            // checked(first + entry) cannot overflow. A header such as "0 200000" is rejected by
            // the per-subsection cap before any entry is read.
            if (!header.Success ||
                !int.TryParse(header.Groups["first"].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var first) ||
                !int.TryParse(header.Groups["count"].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var count) ||
                first < 0 || count < 0 ||
                first + (long)count > int.MaxValue || count > MaximumPdfObjects)
            {
                throw new InvalidDataException("The searchable PDF cross-reference subsection is malformed.");
            }

            // The loop reads exactly count lines, and each must be a fixed-width entry: a 10-digit
            // offset, a 5-digit generation and n or f.
            for (var entry = 0; entry < count; entry++)
            {
                var entryText = reader.ReadLine();
                if (entryText is null)
                    throw new InvalidDataException("The searchable PDF cross-reference subsection is truncated.");
                var match = Regex.Match(
                    entryText,
                    @"^(?<offset>\d{10})\s+(?<generation>\d{5})\s+(?<state>[nf])\s*$",
                    RegexOptions.CultureInvariant,
                    RegexTimeout);
                if (!match.Success ||
                    !long.TryParse(match.Groups["offset"].Value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out var objectOffset) ||
                    !int.TryParse(match.Groups["generation"].Value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out var generation))
                {
                    throw new InvalidDataException("The searchable PDF cross-reference entry is malformed.");
                }
                // Free entries are skipped, but they still take a line and an object number in the
                // subsection.
                if (match.Groups["state"].Value == "f") continue;
                // The object number is the subsection start plus the entry's position. For
                // example, in subsection "5 3" the third entry is object 7.
                var objectNumber = checked(first + entry);
                // Object 0, offsets beyond the file, exceeding the object cap, and a repeated
                // number-and-generation pair all fall through to the ambiguity error.
                if (objectNumber > 0 &&
                    objectOffset >= 0 && objectOffset < stream.Length &&
                    objects.Count < MaximumPdfObjects &&
                    objects.TryAdd(
                        new PdfObjectReference(objectNumber, generation),
                        [objectOffset]))
                {
                    continue;
                }
                throw new InvalidDataException("The searchable PDF cross-reference table is ambiguous.");
            }
        }

        return objects;
    }

    /// <summary>
    /// Returns an object's text from its "N G obj" line up to whichever comes first of the stream
    /// marker and endobj. Only this dictionary part is searched by the callers' regexes.
    /// </summary>
    private static string ReadObjectHeader(
        FileStream stream,
        IReadOnlyDictionary<PdfObjectReference, List<long>> index,
        PdfObjectReference reference)
    {
        var offset = RequireUniqueOffset(stream, index, reference);
        var bytes = ReadObjectPrefix(stream, offset, MaximumStructuralObjectBytes);
        var streamAt = IndexOfStreamMarker(bytes, out _);
        var end = IndexOf(bytes, "endobj"u8);
        // When both markers are present the nearer one wins; when one is missing, Math.Max selects
        // the one that was found. For example, streamAt 40 and end -1 give 40, and two misses give
        // -1.
        var limit = streamAt >= 0 && end >= 0 ? Math.Min(streamAt, end) : Math.Max(streamAt, end);
        if (limit < 0)
            throw new InvalidDataException("The searchable PDF contains an oversized or unterminated object.");
        return Encoding.ASCII.GetString(bytes, 0, limit);
    }

    /// <summary>
    /// Reads a stream object's raw data and returns it inflated when the dictionary names
    /// FlateDecode, or as stored when no filter is named; role only labels error messages.
    /// </summary>
    private static byte[] ReadObjectStream(
        FileStream stream,
        IReadOnlyDictionary<PdfObjectReference, List<long>> index,
        PdfObjectReference reference,
        int maximumCompressedBytes,
        int maximumDecodedBytes,
        string role)
    {
        var offset = RequireUniqueOffset(stream, index, reference);
        var bytes = ReadObjectPrefix(stream, offset, MaximumStructuralObjectBytes);
        var streamMarker = IndexOfStreamMarker(bytes, out var markerBytes);
        if (streamMarker < 0)
            throw new InvalidDataException($"The searchable PDF {role} object has no stream.");
        var header = Encoding.ASCII.GetString(bytes, 0, streamMarker);
        // The length must be a direct integer in the dictionary text before the stream marker, and
        // it must not exceed the caller's compressed limit.
        var lengthMatch = Regex.Match(
            header,
            @"/Length\s+(?<length>\d+)\b",
            RegexOptions.CultureInvariant,
            RegexTimeout);
        if (!lengthMatch.Success ||
            !int.TryParse(lengthMatch.Groups["length"].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var length) ||
            length < 0 || length > maximumCompressedBytes)
        {
            throw new InvalidDataException($"The searchable PDF {role} stream length is invalid.");
        }
        // Data begins right after the line break following the keyword stream. For example, an
        // object at offset 1000 with the marker at prefix index 50 and CRLF gives data at 1058.
        var dataOffset = checked(offset + streamMarker + markerBytes);
        if (dataOffset < 0 || checked(dataOffset + length) > stream.Length)
            throw new InvalidDataException($"The searchable PDF {role} stream is truncated.");

        var compressed = new byte[length];
        stream.Position = dataOffset;
        stream.ReadExactly(compressed);
        // Any /Filter other than FlateDecode is refused; unfiltered data is returned as read,
        // already bounded by the compressed limit.
        if (header.Contains("/FlateDecode", StringComparison.Ordinal))
        {
            using var input = new MemoryStream(compressed, writable: false);
            using var inflater = new ZLibStream(input, CompressionMode.Decompress);
            return ReadBounded(inflater, maximumDecodedBytes);
        }
        if (header.Contains("/Filter", StringComparison.Ordinal))
            throw new InvalidDataException($"The searchable PDF {role} uses an unsupported stream filter.");
        return compressed;
    }

    /// <summary>
    /// Looks up an object's offset and confirms that the bytes there begin with its own "N G obj"
    /// header, so an xref entry pointing into another object is caught before parsing.
    /// </summary>
    private static long RequireUniqueOffset(
        FileStream stream,
        IReadOnlyDictionary<PdfObjectReference, List<long>> index,
        PdfObjectReference reference)
    {
        if (!index.TryGetValue(reference, out var offsets) || offsets.Count == 0)
            throw new InvalidDataException("The searchable PDF references a missing object.");
        // Offsets are stored as lists, and only a single offset counts as resolvable.
        if (offsets.Count != 1)
            throw new InvalidDataException("The searchable PDF references an ambiguous object revision.");
        var prefix = Encoding.ASCII.GetString(ReadWindow(stream, offsets[0], 64));
        var expected = $"{reference.ObjectNumber} {reference.Generation} obj";
        // The character after "obj" must be whitespace when present. For example, reference 1 0
        // accepts "1 0 obj\n" but rejects "1 0 obj<<" and "10 0 obj".
        if (!prefix.StartsWith(expected, StringComparison.Ordinal) ||
            (prefix.Length > expected.Length && !char.IsWhiteSpace(prefix[expected.Length])))
        {
            throw new InvalidDataException("The searchable PDF cross-reference points to the wrong object.");
        }
        return offsets[0];
    }

    /// <summary>
    /// Walks Pages and Page nodes depth-first and adds leaf pages in child order. Each node passes
    /// its effective resources down, so a page without /Resources uses the nearest ancestor's.
    /// </summary>
    private static void TraversePageTree(
        FileStream stream,
        IReadOnlyDictionary<PdfObjectReference, List<long>> index,
        PdfObjectReference reference,
        string? inheritedResources,
        int depth,
        ISet<PdfObjectReference> visiting,
        ICollection<PdfObjectReference> pages,
        ICollection<string> resources)
    {
        // visiting holds only the current path, because each node is removed in finally; that is
        // enough to catch a Kids entry that loops back to an ancestor.
        if (depth > MaximumPageTreeDepth || !visiting.Add(reference))
            throw new InvalidDataException("The searchable PDF page tree is cyclic or too deep.");
        try
        {
            var header = ReadObjectHeader(stream, index, reference);
            var currentResources = ResolveResources(stream, index, header, inheritedResources);
            if (Regex.IsMatch(header, @"/Type\s*/Pages\b", RegexOptions.CultureInvariant, RegexTimeout))
            {
                // The lazy match stops at the first ']' after /Kids, so the child list must be a
                // flat array of references.
                var kids = Regex.Match(
                    header,
                    @"/Kids\s*\[(?<kids>.*?)\]",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant,
                    RegexTimeout);
                if (!kids.Success)
                    throw new InvalidDataException("The searchable PDF page tree has no bounded child list.");
                var children = ReadReferences(kids.Groups["kids"].Value);
                if (children.Count == 0)
                    throw new InvalidDataException("The searchable PDF page tree contains an empty branch.");
                foreach (var child in children)
                    TraversePageTree(stream, index, child, currentResources, depth + 1, visiting, pages, resources);
                return;
            }
            // Since /Type /Pages is tested first, \b keeps "/Page" from matching the start of
            // "/Pages". Any other node type is rejected.
            if (!Regex.IsMatch(header, @"/Type\s*/Page\b", RegexOptions.CultureInvariant, RegexTimeout))
                throw new InvalidDataException("The searchable PDF page tree references a non-page object.");
            pages.Add(reference);
            resources.Add(currentResources);
        }
        finally
        {
            // The node is released on both normal and error exits, so siblings may legitimately
            // reach it again through another branch.
            visiting.Remove(reference);
        }
    }

    /// <summary>
    /// Returns the text in which a node's fonts are to be searched: a referenced resources object's
    /// dictionary text, the node's own header when /Resources is inline, or the inherited text. At
    /// the root with no /Resources that inherited value is null, which ResolveFonts rejects.
    /// </summary>
    private static string ResolveResources(
        FileStream stream,
        IReadOnlyDictionary<PdfObjectReference, List<long>> index,
        string objectHeader,
        string? inheritedResources)
    {
        var indirect = Regex.Match(
            objectHeader,
            @"/Resources\s+(?<object>\d+)\s+(?<generation>\d+)\s+R\b",
            RegexOptions.CultureInvariant,
            RegexTimeout);
        if (indirect.Success)
        {
            return ReadObjectHeader(
                stream,
                index,
                ParseReference(indirect, "The searchable PDF resource reference is malformed."));
        }
        // For inline resources the whole object header is returned, not just the resources
        // dictionary, so later font searches scan that entire header text.
        return objectHeader.Contains("/Resources", StringComparison.Ordinal)
            ? objectHeader
            : inheritedResources!;
    }

    /// <summary>
    /// Maps each font resource name to its parsed ToUnicode CMap. Parsing goes through the shared
    /// cache, so each distinct ToUnicode object is read and parsed only once per validation.
    /// </summary>
    private static IReadOnlyDictionary<string, ParsedCMap> ResolveFonts(
        FileStream stream,
        IReadOnlyDictionary<PdfObjectReference, List<long>> index,
        string resources,
        IDictionary<PdfObjectReference, ParsedCMap> cMaps)
    {
        if (string.IsNullOrWhiteSpace(resources))
            throw new InvalidDataException("The searchable PDF page has no text resources.");
        // The lazy match ends at the first ">>" after /Font, so the font dictionary must hold only
        // name-to-reference pairs, with no nested dictionaries.
        var fontMatch = Regex.Match(
            resources,
            @"/Font\s*<<(?<fonts>.*?)>>",
            RegexOptions.Singleline | RegexOptions.CultureInvariant,
            RegexTimeout);
        if (!fontMatch.Success)
            throw new InvalidDataException("The searchable PDF page has no font dictionary.");
        var fonts = new Dictionary<string, ParsedCMap>(StringComparer.Ordinal);
        // Only entries of the form /Name N G R are taken; other text inside the dictionary is
        // ignored, and if nothing matches, the empty-map error below fires.
        foreach (Match font in Regex.Matches(
            fontMatch.Groups["fonts"].Value,
            @"/(?<name>[^\s/<>{}\[\]()]+)\s+(?<object>\d+)\s+(?<generation>\d+)\s+R\b",
            RegexOptions.CultureInvariant,
            RegexTimeout))
        {
            var fontReference = ParseReference(font, "The searchable PDF font reference is malformed.");
            var fontHeader = ReadObjectHeader(stream, index, fontReference);
            var cMapReference = ReadRequiredReference(fontHeader, "ToUnicode", "The searchable PDF text font has no Unicode map.");
            // A cache miss counts toward MaximumToUnicodeMaps before parsing, so a 17th distinct
            // map is refused without being read.
            if (!cMaps.TryGetValue(cMapReference, out var parsed))
            {
                if (cMaps.Count >= MaximumToUnicodeMaps)
                    throw new InvalidDataException("The searchable PDF contains too many Unicode text maps.");
                parsed = ParseCMap(ReadObjectStream(
                    stream, index, cMapReference, MaximumCompressedCMapBytes, MaximumDecodedCMapBytes, "Unicode-map"));
                cMaps.Add(cMapReference, parsed);
            }
            // Names are matched ordinally, and a name listed twice is rejected even when both
            // entries point to the same font.
            if (!fonts.TryAdd(font.Groups["name"].Value, parsed))
                throw new InvalidDataException("The searchable PDF font resource is ambiguous.");
        }
        if (fonts.Count == 0)
            throw new InvalidDataException("The searchable PDF page has no mapped text font.");
        return fonts;
    }

    /// <summary>
    /// Prefers the array form of /Contents and falls back to a single reference; both forms yield
    /// references in drawing order.
    /// </summary>
    private static IReadOnlyList<PdfObjectReference> ReadContentReferences(string pageHeader)
    {
        var array = Regex.Match(
            pageHeader,
            @"/Contents\s*\[(?<contents>.*?)\]",
            RegexOptions.Singleline | RegexOptions.CultureInvariant,
            RegexTimeout);
        // Just as with Kids, the lazy match ends at the first ']', and the bracketed text must
        // contain at least one reference.
        if (array.Success)
        {
            var references = ReadReferences(array.Groups["contents"].Value);
            if (references.Count == 0)
                throw new InvalidDataException("The searchable PDF page has an empty content list.");
            return references;
        }
        var single = Regex.Match(
            pageHeader,
            @"/Contents\s+(?<object>\d+)\s+(?<generation>\d+)\s+R\b",
            RegexOptions.CultureInvariant,
            RegexTimeout);
        if (!single.Success)
            throw new InvalidDataException("The searchable PDF page has no content stream.");
        return [ParseReference(single, "The searchable PDF page content reference is malformed.")];
    }

    /// <summary>
    /// Collects every "N G R" triple in order from free text; any other tokens between them are
    /// skipped.
    /// </summary>
    private static IReadOnlyList<PdfObjectReference> ReadReferences(string value)
    {
        var references = new List<PdfObjectReference>();
        // The lookbehind stops a match from starting in the middle of a number, so "12 0 R" yields
        // object 12 rather than object 2.
        foreach (Match match in Regex.Matches(
            value,
            @"(?<!\d)(?<object>\d+)\s+(?<generation>\d+)\s+R\b",
            RegexOptions.CultureInvariant,
            RegexTimeout))
        {
            references.Add(ParseReference(match, "The searchable PDF object reference is malformed."));
        }
        return references;
    }

    /// <summary>
    /// Finds the first "/Key N G R" in the text, so direct values for the key, such as an inline
    /// dictionary, count as absent.
    /// </summary>
    private static PdfObjectReference ReadRequiredReference(string value, string key, string error)
    {
        var match = Regex.Match(
            value,
            $@"/{Regex.Escape(key)}\s+(?<object>\d+)\s+(?<generation>\d+)\s+R\b",
            RegexOptions.CultureInvariant,
            RegexTimeout);
        if (!match.Success) throw new InvalidDataException(error);
        return ParseReference(match, error);
    }

    /// <summary>
    /// Converts a regex match's object and generation groups into a reference. Unsigned digits
    /// only, object number at least 1 and generation at least 0; a value too large for int fails
    /// the parse and raises the given error.
    /// </summary>
    private static PdfObjectReference ParseReference(Match match, string error)
    {
        if (!int.TryParse(match.Groups["object"].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var objectNumber) ||
            !int.TryParse(match.Groups["generation"].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var generation) || objectNumber <= 0 || generation < 0)
        {
            throw new InvalidDataException(error);
        }
        return new PdfObjectReference(objectNumber, generation);
    }

    /// <summary>
    /// Parses a ToUnicode CMap line by line into a code-to-text map. Codespace ranges must be
    /// declared before the bfchar and bfrange lines that rely on them, because AddMapping checks
    /// each code only against the ranges collected so far.
    /// </summary>
    private static ParsedCMap ParseCMap(byte[] bytes)
    {
        var mappings = new Dictionary<SourceCode, string>();
        var codeSpaces = new List<CodeSpace>();
        var section = CMapSection.None;
        var mappedCodes = 0;
        // PDF structural tokens are ASCII; arbitrary hex data remains binary.
        foreach (var rawLine in Encoding.ASCII.GetString(bytes).Split('\n'))
        {
            var line = rawLine.Trim();
            // Begin keywords are preceded by a count, such as "2 beginbfchar", so they are matched
            // by suffix, while the end keywords must stand alone on their line.
            if (line.EndsWith("begincodespacerange", StringComparison.Ordinal))
            {
                section = CMapSection.CodeSpace;
                continue;
            }
            if (line.Equals("endcodespacerange", StringComparison.Ordinal))
            {
                section = CMapSection.None;
                continue;
            }
            if (line.EndsWith("beginbfchar", StringComparison.Ordinal))
            {
                section = CMapSection.Character;
                continue;
            }
            if (line.Equals("endbfchar", StringComparison.Ordinal))
            {
                section = CMapSection.None;
                continue;
            }
            if (line.EndsWith("beginbfrange", StringComparison.Ordinal))
            {
                section = CMapSection.Range;
                continue;
            }
            if (line.Equals("endbfrange", StringComparison.Ordinal))
            {
                section = CMapSection.None;
                continue;
            }
            // Lines outside the three sections, such as CMap header and dictionary lines, are
            // skipped without inspection.
            if (section == CMapSection.None) continue;

            var tokens = Regex.Matches(
                    line,
                    "<(?<hex>[0-9A-Fa-f]+)>",
                    RegexOptions.CultureInvariant,
                    RegexTimeout)
                .Cast<Match>()
                .Select(match => match.Groups["hex"].Value)
                .ToArray();
            // Each codespace line must hold exactly two hex codes of equal width in ascending
            // order. For example, <0000> <FFFF> declares two-byte codes.
            if (section == CMapSection.CodeSpace)
            {
                if (tokens.Length != 2)
                    throw new InvalidDataException("The searchable PDF contains a malformed Unicode code space.");
                var start = ParseSource(tokens[0]);
                var end = ParseSource(tokens[1]);
                // Widths must match because SourceCode compares byte length as well as value, so
                // <00> and <0000> are different codes.
                if (start.ByteLength != end.ByteLength || end.Value < start.Value)
                    throw new InvalidDataException("The searchable PDF contains an invalid Unicode code space.");
                if (codeSpaces.Count >= MaximumCodeSpacesPerCMap)
                    throw new InvalidDataException("The searchable PDF contains too many Unicode code spaces.");
                codeSpaces.Add(new CodeSpace(start.Value, end.Value, start.ByteLength));
                continue;
            }

            // A bfchar line maps one source code to one destination; mappedCodes grows by one per
            // line.
            if (section == CMapSection.Character)
            {
                if (tokens.Length != 2)
                    throw new InvalidDataException("The searchable PDF contains a malformed Unicode character map.");
                AddMapping(mappings, codeSpaces, ParseSource(tokens[0]), ParseDestination(tokens[1]));
                mappedCodes++;
            }
            else
            {
                // A bfrange line has a start code, an end code, and then either an array of
                // destinations or a single starting destination.
                if (tokens.Length < 3)
                    throw new InvalidDataException("The searchable PDF contains a malformed Unicode range map.");
                var start = ParseSource(tokens[0]);
                var end = ParseSource(tokens[1]);
                if (start.ByteLength != end.ByteLength || end.Value < start.Value)
                    throw new InvalidDataException("The searchable PDF contains a malformed Unicode range map.");
                // The span is inclusive. For example, <0001> <0003> covers 3 codes, and spans
                // above MaximumMappingsPerCMap are refused before any mapping is added.
                var count = checked((long)end.Value - start.Value + 1);
                if (count > MaximumMappingsPerCMap)
                    throw new InvalidDataException("The searchable PDF contains an oversized Unicode range map.");
                // Array form: each code gets its own destination in order. For example, <0001>
                // <0003> [<0041> <0042> <0043>] yields 5 tokens, count 3 plus 2, mapping 1, 2 and
                // 3 to A, B and C.
                if (line.Contains('[', StringComparison.Ordinal))
                {
                    if (tokens.Length != count + 2)
                        throw new InvalidDataException("The searchable PDF contains an incomplete Unicode range map.");
                    for (var offset = 0; offset < count; offset++)
                    {
                        AddMapping(
                            mappings,
                            codeSpaces,
                            new SourceCode(checked(start.Value + (uint)offset), start.ByteLength),
                            ParseDestination(tokens[offset + 2]));
                    }
                }
                else
                {
                    // Counter form: the destination is read as an unsigned number of at most 8 hex
                    // digits and incremented per code.
                    if (tokens.Length != 3 || tokens[2].Length > 8 ||
                        !uint.TryParse(tokens[2], NumberStyles.AllowHexSpecifier,
                            CultureInfo.InvariantCulture, out var counterStart))
                        throw new InvalidDataException("The searchable PDF contains an invalid Unicode range destination.");
                    for (var offset = 0; offset < count; offset++)
                    {
                        // Each destination is re-rendered with the same hex width as the token.
                        // For example, <0001> <0003> <0041> gives "0041", "0042" and "0043", so
                        // the width check in ParseDestination still applies.
                        var destination = checked(counterStart + (uint)offset)
                            .ToString($"X{tokens[2].Length}", CultureInfo.InvariantCulture);
                        AddMapping(
                            mappings,
                            codeSpaces,
                            new SourceCode(checked(start.Value + (uint)offset), start.ByteLength),
                            ParseDestination(destination));
                    }
                }
                // The running total covers all three line kinds, and the check after it enforces
                // the per-CMap cap across bfchar and bfrange together.
                mappedCodes = checked(mappedCodes + (int)count);
            }
            if (mappedCodes > MaximumMappingsPerCMap)
                throw new InvalidDataException("The searchable PDF contains too many Unicode mappings.");
        }
        // A CMap lacking either codespaces or mappings cannot decode anything, so it is refused
        // outright.
        if (codeSpaces.Count == 0 || mappings.Count == 0)
            throw new InvalidDataException("The searchable PDF's Unicode text map is empty.");
        // Widths are sorted longest first so DecodeGlyphs tries the widest code at each position.
        // For example, codespaces of widths 1, 2 and 2 give [2, 1].
        var codeLengths = codeSpaces.Select(value => value.ByteLength).Distinct().OrderDescending().ToArray();
        return new ParsedCMap(mappings, codeLengths);
    }

    /// <summary>
    /// Turns a hex source code into its value and byte width.
    /// </summary>
    private static SourceCode ParseSource(string hex)
    {
        // Two to eight hex digits of even length give widths 1 to 4 bytes, all of which fit a
        // uint. For example, "0041" becomes value 0x41 with width 2.
        if (hex.Length is < 2 or > 8 || (hex.Length & 1) != 0 ||
            !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
        {
            throw new InvalidDataException("The searchable PDF contains an invalid Unicode source code.");
        }
        return new SourceCode(value, hex.Length / 2);
    }

    /// <summary>
    /// Adds one code-to-text mapping after checking that the code lies inside a declared codespace
    /// of the same width; a code mapped twice is refused rather than overwritten.
    /// </summary>
    private static void AddMapping(
        IDictionary<SourceCode, string> mappings,
        IReadOnlyCollection<CodeSpace> codeSpaces,
        SourceCode source,
        string destination)
    {
        // A code must fall inside a declared range of identical width. For example, one-byte <41>
        // is refused when only <0000> <FFFF> is declared.
        if (!codeSpaces.Any(space => space.ByteLength == source.ByteLength &&
                source.Value >= space.Start && source.Value <= space.End)) {
            throw new InvalidDataException(
                "The searchable PDF maps a glyph outside its Unicode code space.");
        }
        if (!mappings.TryAdd(source, destination))
            throw new InvalidDataException("The searchable PDF contains an ambiguous Unicode glyph mapping.");
    }

    /// <summary>
    /// Decodes a hex destination as UTF-16BE text.
    /// </summary>
    private static string ParseDestination(string hex)
    {
        // Destinations are 4 to 32 hex digits with even length, that is 2 to 16 bytes, enough for
        // up to 8 UTF-16 units.
        if (hex.Length is < 4 or > 32 || (hex.Length & 1) != 0)
            throw new InvalidDataException("The searchable PDF contains an invalid Unicode destination.");
        var bytes = Convert.FromHexString(hex);
        // A destination made only of zero bytes is refused before decoding.
        if (bytes.All(value => value == 0))
            throw new InvalidDataException("The searchable PDF contains a null Unicode text mapping.");
        string result;
        try
        {
            result = StrictBigEndianUnicode.GetString(bytes);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException(
                "The searchable PDF contains malformed Unicode mapping data.", exception);
        }
        // The rune walk rejects U+0000 anywhere in the decoded text, including within otherwise
        // non-zero data such as <00410000>.
        var remaining = result.AsSpan();
        while (!remaining.IsEmpty)
        {
            if (Rune.DecodeFromUtf16(remaining, out var rune, out var consumed) != OperationStatus.Done ||
                consumed <= 0 || rune.Value == 0)
            {
                throw new InvalidDataException("The searchable PDF contains malformed Unicode mapping data.");
            }
            remaining = remaining[consumed..];
        }
        return result;
    }

    /// <summary>
    /// Tokenizes one content stream and appends one decoded string per text-showing operator (Tj,
    /// ', " and TJ) to observed. All other operators are accepted but ignored, and they discard
    /// their operands.
    /// </summary>
    private static void ReadShownText(
        byte[] content,
        IReadOnlyDictionary<string, ParsedCMap> fonts,
        ICollection<string> observed)
    {
        var lexer = new ContentReader(content);
        var operands = new List<ContentOperand>();
        var inText = false;
        string? currentFont = null;
        // Operands pile up until an operator token appears; the operator then checks the pile, and
        // operands.Clear() empties it for the next one.
        while (lexer.TryReadToken(depth: 0, out var operand, out var operation))
        {
            if (operand is not null)
            {
                if (operands.Count >= MaximumOperands)
                    throw new InvalidDataException("The searchable PDF content has too many pending operands.");
                operands.Add(operand);
                continue;
            }
            // Operators without a case, such as Td, Tm or cm, fall through, so their operands are
            // dropped without validation.
            switch (operation)
            {
                case "BT":
                    if (inText) throw new InvalidDataException("The searchable PDF contains nested text objects.");
                    inText = true;
                    currentFont = null;
                    break;
                case "ET":
                    if (!inText) throw new InvalidDataException("The searchable PDF closes a missing text object.");
                    inText = false;
                    currentFont = null;
                    break;
                // Tf needs exactly a name and a number inside BT/ET. The name is only recorded
                // here; RequireTextContext resolves it against the page fonts when text is shown.
                case "Tf":
                    if (!inText || operands.Count != 2 ||
                        operands[0].Kind != ContentOperandKind.Name ||
                        operands[1].Kind != ContentOperandKind.Number)
                        throw new InvalidDataException("The searchable PDF contains an invalid text-font operation.");
                    currentFont = operands[0].Text;
                    break;
                // Tj and ' each take one string operand and add one run. The line advance that '
                // also performs does not affect the text.
                case "Tj" or "'":
                    RequireTextContext(inText, currentFont, fonts, out var tjFont);
                    if (operands.Count != 1 ||
                        operands[0].Kind != ContentOperandKind.Bytes)
                        throw new InvalidDataException("The searchable PDF text operation has invalid glyph operands.");
                    observed.Add(DecodeGlyphs(operands[0].Bytes!, tjFont));
                    break;
                // The two leading numbers of " are spacing values and are only type-checked; the
                // string is the run.
                case "\"":
                    RequireTextContext(inText, currentFont, fonts, out var quoteFont);
                    if (operands.Count != 3 ||
                        operands[0].Kind != ContentOperandKind.Number ||
                        operands[1].Kind != ContentOperandKind.Number ||
                        operands[2].Kind != ContentOperandKind.Bytes)
                        throw new InvalidDataException("The searchable PDF spaced-text operation is malformed.");
                    observed.Add(DecodeGlyphs(operands[2].Bytes!, quoteFont));
                    break;
                // A TJ array becomes a single run. Its strings are decoded and joined, and its
                // numbers are positioning adjustments that add no text. For example, [(AB) -120
                // (C)] gives "ABC".
                case "TJ":
                    RequireTextContext(inText, currentFont, fonts, out var tjArrayFont);
                    if (operands.Count != 1 || operands[0].Kind != ContentOperandKind.Array)
                        throw new InvalidDataException("The searchable PDF text-array operation is malformed.");
                    var shown = new StringBuilder();
                    foreach (var item in operands[0].Items!)
                    {
                        if (item.Kind == ContentOperandKind.Bytes)
                            shown.Append(DecodeGlyphs(item.Bytes!, tjArrayFont));
                        else if (item.Kind != ContentOperandKind.Number)
                            throw new InvalidDataException("The searchable PDF text array contains an invalid value.");
                    }
                    observed.Add(shown.ToString());
                    break;
            }
            // Clearing after every operator, including ignored ones, keeps leftover operands from
            // one operator from being counted toward the next.
            operands.Clear();
        }
        // A stream must close every text object it opens; pending trailing operands are not
        // checked.
        if (inText)
            throw new InvalidDataException("The searchable PDF contains an unterminated text object.");
    }

    /// <summary>
    /// Text may be shown only inside BT/ET, after a Tf, and only with a font name that the page's
    /// resources map to a CMap.
    /// </summary>
    private static void RequireTextContext(
        bool inText,
        string? currentFont,
        IReadOnlyDictionary<string, ParsedCMap> fonts,
        out ParsedCMap cMap)
    {
        if (!inText || string.IsNullOrWhiteSpace(currentFont) || !fonts.TryGetValue(currentFont, out cMap!))
        {
            throw new InvalidDataException(
                "The searchable PDF shows text without a mapped font.");
        }
    }

    /// <summary>
    /// Splits the glyph bytes into codes by greedy longest match against the CMap and joins the
    /// mapped texts. For example, with widths [2, 1] and bytes 00 41 01, 0x0041 is tried first,
    /// then the trailing 0x01 as a one-byte code.
    /// </summary>
    private static string DecodeGlyphs(byte[] bytes, ParsedCMap cMap)
    {
        var decoded = new StringBuilder(bytes.Length);
        var offset = 0;
        while (offset < bytes.Length)
        {
            var matched = false;
            // Widths longer than the remaining bytes are skipped, so a one-byte code can still
            // finish a string whose last code is short.
            foreach (var length in cMap.CodeByteLengths)
            {
                if (offset + length > bytes.Length) continue;
                uint value = 0;
                // Runtime CMaps can declare three-byte codes; never infer the
                // common two-byte code width from a PDF font subtype.
                for (var index = 0; index < length; index++) value = (value << 8) | bytes[offset + index];
                if (cMap.Mappings.TryGetValue(new SourceCode(value, length), out var text))
                {
                    decoded.Append(text);
                    offset += length;
                    matched = true;
                    break;
                }
            }
            // Bytes that no width can match reject the whole stream, so every drawn glyph must
            // have Unicode text.
            if (!matched)
                throw new InvalidDataException("The searchable PDF draws an unmapped text glyph.");
        }
        return decoded.ToString();
    }

    /// <summary>
    /// Copies a decoding stream into memory in 16 KiB chunks and stops once the total would pass
    /// maximumBytes, so a small compressed stream cannot inflate without bound.
    /// </summary>
    private static byte[] ReadBounded(Stream input, int maximumBytes)
    {
        using var output = new MemoryStream();
        var buffer = ArrayPool<byte>.Shared.Rent(ObjectReadChunkBytes);
        try
        {
            while (true)
            {
                var read = input.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                // The limit is checked before writing, so output never holds more than
                // maximumBytes; a result of exactly the limit is accepted.
                if (output.Length + read > maximumBytes)
                    throw new InvalidDataException("The searchable PDF contains an oversized decoded stream.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Finds the stream keyword together with its line break and reports the break's length through
    /// markerBytes. The CRLF form is searched first; otherwise the LF form's index, or -1, is
    /// returned with markerBytes 7.
    /// </summary>
    private static int IndexOfStreamMarker(ReadOnlySpan<byte> value, out int markerBytes)
    {
        var crlf = value.IndexOf("stream\r\n"u8);
        markerBytes = 8;
        if (crlf >= 0) return crlf;
        var lf = value.IndexOf("stream\n"u8);
        markerBytes = 7;
        return lf;
    }

    /// <summary>
    /// Reads up to maximumBytes from position, clipped at end of file. An out-of-range position
    /// yields an empty array, which then fails the caller's prefix or header checks.
    /// </summary>
    private static byte[] ReadWindow(FileStream stream, long position, int maximumBytes)
    {
        if (position < 0 || position >= stream.Length) return [];
        var length = (int)Math.Min(maximumBytes, stream.Length - position);
        var buffer = new byte[length];
        stream.Position = position;
        stream.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>
    /// Reads an object from its offset in chunks until the bytes read so far contain a stream
    /// marker or endobj, so a large stream body is not read here; reaching end of file or
    /// maximumBytes first is refused.
    /// </summary>
    private static byte[] ReadObjectPrefix(FileStream stream, long position, int maximumBytes)
    {
        if (position < 0 || position >= stream.Length)
            throw new InvalidDataException("The searchable PDF object offset is invalid.");
        using var buffer = new MemoryStream(Math.Min(ObjectReadChunkBytes, maximumBytes));
        var chunk = ArrayPool<byte>.Shared.Rent(ObjectReadChunkBytes);
        try
        {
            stream.Position = position;
            // Each pass requests only what remains under maximumBytes, so the buffer never exceeds
            // the limit.
            while (buffer.Length < maximumBytes)
            {
                var request = (int)Math.Min(chunk.Length, maximumBytes - buffer.Length);
                var read = stream.Read(chunk, 0, request);
                if (read == 0) break;
                buffer.Write(chunk, 0, read);
                // The whole retained buffer is searched after each chunk, so a marker split across
                // two chunks is still found.
                var retained = buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length));
                if (IndexOfStreamMarker(retained, out _) >= 0 ||
                    IndexOf(retained, "endobj"u8) >= 0)
                {
                    return buffer.ToArray();
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk);
        }
        throw new InvalidDataException("The searchable PDF contains an oversized or unterminated object.");
    }

    private static int IndexOf(ReadOnlySpan<byte> value, ReadOnlySpan<byte> pattern) =>
        value.IndexOf(pattern);

    /// <summary>
    /// The six PDF whitespace bytes: NUL, tab, LF, form feed, CR and space.
    /// </summary>
    private static bool IsPdfWhitespace(byte value) =>
        value is 0 or 9 or 10 or 12 or 13 or 32;

    /// <summary>
    /// Whitespace plus the PDF delimiter characters; names and bare tokens end at any of these.
    /// </summary>
    private static bool IsPdfDelimiter(byte value) =>
        IsPdfWhitespace(value) || value is (byte)'(' or (byte)')' or (byte)'<' or
            (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    /// <summary>
    /// Equality covers both number and generation, so 5 0 and 5 1 are different keys in the offset
    /// index.
    /// </summary>
    private readonly record struct PdfObjectReference(int ObjectNumber, int Generation);
    /// <summary>
    /// A CMap source code; the width is part of equality, so &lt;41&gt; and &lt;0041&gt; stay
    /// distinct mapping keys.
    /// </summary>
    private readonly record struct SourceCode(uint Value, int ByteLength);
    /// <summary>
    /// An inclusive range of code values for a single code width.
    /// </summary>
    private readonly record struct CodeSpace(uint Start, uint End, int ByteLength);
    /// <summary>
    /// Code-to-text mappings plus the distinct code widths, ordered longest first for DecodeGlyphs.
    /// </summary>
    private sealed record ParsedCMap(
        IReadOnlyDictionary<SourceCode, string> Mappings,
        IReadOnlyList<int> CodeByteLengths);
    /// <summary>
    /// One content operand: Text holds a name or number token, Bytes a decoded string, and Items an
    /// array's elements; only the member matching Kind is set by ContentReader.
    /// </summary>
    private sealed record ContentOperand(
        ContentOperandKind Kind,
        string? Text = null,
        byte[]? Bytes = null,
        IReadOnlyList<ContentOperand>? Items = null);
    private enum CMapSection { None, CodeSpace, Character, Range }
    private enum ContentOperandKind { Name, Number, Bytes, Array }
    /// <summary>
    /// Each regex match gets at most one second; RequireValid reports a timeout as malformed data.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Big-endian UTF-16 with no byte-order mark that throws on invalid sequences such as unpaired
    /// surrogates, instead of substituting U+FFFD.
    /// </summary>
    private static readonly Encoding StrictBigEndianUnicode =
        new UnicodeEncoding(bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: true);

    /// <summary>
    /// A forward-only tokenizer over one decoded content stream. The current position lives in
    /// _offset, which each TryReadToken call advances past exactly one token.
    /// </summary>
    private sealed class ContentReader(byte[] bytes)
    {
        private readonly byte[] _bytes = bytes;
        private int _offset;

        /// <summary>
        /// Returns false only at end of data. Otherwise it sets exactly one of operand or
        /// operation: names, strings, numbers and arrays are operands, and any other bare token is
        /// an operation.
        /// </summary>
        internal bool TryReadToken(
            int depth,
            out ContentOperand? operand,
            out string? operation)
        {
            operand = null;
            operation = null;
            SkipWhitespaceAndComments();
            if (_offset >= _bytes.Length) return false;
            var current = _bytes[_offset];
            // A name runs from after the slash to the next delimiter. For example, "/F1 12 Tf"
            // yields the name F1, and a lone "/" is refused.
            if (current == (byte)'/')
            {
                _offset++;
                var start = _offset;
                while (_offset < _bytes.Length && !IsPdfDelimiter(_bytes[_offset])) _offset++;
                if (_offset == start)
                    throw new InvalidDataException("The searchable PDF contains an empty resource name.");
                operand = new ContentOperand(
                    ContentOperandKind.Name,
                    Text: Encoding.ASCII.GetString(_bytes, start, _offset - start));
                return true;
            }
            // "<<" would open an inline dictionary, which this reader does not parse, so only a
            // single '<' starts a hex string.
            if (current == (byte)'<')
            {
                if (_offset + 1 < _bytes.Length && _bytes[_offset + 1] == (byte)'<')
                    throw new InvalidDataException("The searchable PDF content contains an unsupported inline dictionary.");
                operand = new ContentOperand(ContentOperandKind.Bytes, Bytes: ReadHexString());
                return true;
            }
            if (current == (byte)'(')
            {
                operand = new ContentOperand(ContentOperandKind.Bytes, Bytes: ReadLiteralString());
                return true;
            }
            // Arrays recurse with depth + 1 and accept only operands; an operator token inside
            // brackets is refused.
            if (current == (byte)'[')
            {
                if (depth >= MaximumArrayDepth)
                    throw new InvalidDataException("The searchable PDF content array is too deeply nested.");
                _offset++;
                var items = new List<ContentOperand>();
                while (true)
                {
                    SkipWhitespaceAndComments();
                    if (_offset >= _bytes.Length)
                        throw new InvalidDataException("The searchable PDF content array is unterminated.");
                    if (_bytes[_offset] == (byte)']')
                    {
                        _offset++;
                        break;
                    }
                    // The recursive call's own depth check keeps arrays from nesting beyond
                    // MaximumArrayDepth levels.
                    if (!TryReadToken(depth + 1, out var item, out var nestedOperation) ||
                        item is null || nestedOperation is not null)
                        throw new InvalidDataException("The searchable PDF content array contains an invalid token.");
                    if (items.Count >= MaximumOperands)
                        throw new InvalidDataException("The searchable PDF content array is oversized.");
                    items.Add(item);
                }
                operand = new ContentOperand(ContentOperandKind.Array, Items: items);
                return true;
            }
            if (current == (byte)']')
                throw new InvalidDataException("The searchable PDF content contains an unmatched array terminator.");
            // Anything else is a bare token. A stray ')', '>', '{' or '}' consumes no bytes and is
            // refused as an unsupported delimiter.
            var tokenStart = _offset;
            while (_offset < _bytes.Length && !IsPdfDelimiter(_bytes[_offset])) _offset++;
            if (_offset == tokenStart)
                throw new InvalidDataException("The searchable PDF content contains an unsupported delimiter.");
            var token = Encoding.ASCII.GetString(_bytes, tokenStart, _offset - tokenStart);
            // Tokens that parse as invariant floating-point numbers are operands; others, such as
            // BT, Tj or re, become operations.
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                operand = new ContentOperand(ContentOperandKind.Number, Text: token);
            else
                operation = token;
            return true;
        }

        /// <summary>
        /// Skips whitespace and %-comments repeatedly; a comment ends before CR or LF, and the next
        /// pass consumes that break as whitespace.
        /// </summary>
        private void SkipWhitespaceAndComments()
        {
            while (_offset < _bytes.Length)
            {
                if (IsPdfWhitespace(_bytes[_offset]))
                {
                    _offset++;
                    continue;
                }
                // Reaching any other byte ends the skip with the cursor on that byte.
                if (_bytes[_offset] != (byte)'%') return;
                while (_offset < _bytes.Length &&
                    _bytes[_offset] is not ((byte)'\r' or (byte)'\n'))
                {
                    _offset++;
                }
            }
        }

        /// <summary>
        /// Decodes &lt;...&gt; into bytes, skipping whitespace inside. An odd nibble count pads the
        /// final nibble with zero, so &lt;414&gt; yields 0x41 0x40.
        /// </summary>
        private byte[] ReadHexString()
        {
            _offset++;
            var nibbles = new List<byte>();
            while (_offset < _bytes.Length && _bytes[_offset] != (byte)'>')
            {
                var value = _bytes[_offset++];
                if (IsPdfWhitespace(value)) continue;
                if (!TryHexNibble(value, out var nibble))
                    throw new InvalidDataException("The searchable PDF content has a malformed hexadecimal string.");
                nibbles.Add(nibble);
                // The nibble cap mirrors the decoded-content limit, so a single hex string cannot
                // grow past 64 MiB of bytes.
                if (nibbles.Count > MaximumDecodedContentBytes * 2L)
                    throw new InvalidDataException("The searchable PDF content text string is oversized.");
            }
            if (_offset >= _bytes.Length)
                throw new InvalidDataException("The searchable PDF content has an unterminated hexadecimal string.");
            _offset++;
            // Even-indexed nibbles fill the high half of a byte and odd-indexed nibbles the low
            // half.
            var result = new byte[(nibbles.Count + 1) / 2];
            for (var index = 0; index < nibbles.Count; index++)
                result[index / 2] |= (byte)(nibbles[index] << ((index % 2) == 0 ? 4 : 0));
            return result;
        }

        /// <summary>
        /// Decodes (...) into bytes. Balanced inner parentheses stay part of the string, and only
        /// the closing ')' that brings depth back to zero ends it; for example, (a(b)c) yields
        /// a(b)c.
        /// </summary>
        private byte[] ReadLiteralString()
        {
            _offset++;
            var depth = 1;
            using var result = new MemoryStream();
            while (_offset < _bytes.Length && depth > 0)
            {
                var value = _bytes[_offset++];
                // Escapes are handled before the parenthesis count, so \( and \) add a literal
                // byte without changing the depth.
                if (value == (byte)'\\')
                {
                    if (_offset >= _bytes.Length)
                        throw new InvalidDataException("The searchable PDF content has an incomplete string escape.");
                    var escaped = _bytes[_offset++];
                    switch (escaped)
                    {
                        // A backslash before a line break (CR, LF or CRLF) is a line continuation
                        // and adds nothing.
                        case (byte)'\r':
                            if (_offset < _bytes.Length && _bytes[_offset] == (byte)'\n') _offset++;
                            break;
                        case (byte)'\n':
                            break;
                        case (byte)'n':
                            result.WriteByte((byte)'\n');
                            break;
                        case (byte)'r':
                            result.WriteByte((byte)'\r');
                            break;
                        case (byte)'t':
                            result.WriteByte((byte)'\t');
                            break;
                        case (byte)'b':
                            result.WriteByte(8);
                            break;
                        case (byte)'f':
                            result.WriteByte(12);
                            break;
                        // One to three octal digits form a single byte. For example, \101 yields
                        // 65, which is A.
                        case >= (byte)'0' and <= (byte)'7':
                            var octal = escaped - (byte)'0';
                            for (var digit = 1; digit < 3 && _offset < _bytes.Length &&
                                _bytes[_offset] is >= (byte)'0' and <= (byte)'7'; digit++)
                            {
                                octal = (octal * 8) + (_bytes[_offset++] - (byte)'0');
                            }
                            result.WriteByte((byte)octal);
                            break;
                        // Any other escaped byte stands for itself. For example, \\ yields a
                        // backslash.
                        default:
                            result.WriteByte(escaped);
                            break;
                    }
                    continue;
                }
                // Unescaped parentheses adjust the nesting depth; the final closing parenthesis is
                // not written.
                if (value == (byte)'(') depth++;
                else if (value == (byte)')')
                {
                    depth--;
                    if (depth == 0) break;
                }
                result.WriteByte(value);
                if (result.Length > MaximumDecodedContentBytes)
                    throw new InvalidDataException("The searchable PDF content text string is oversized.");
            }
            if (depth != 0)
                throw new InvalidDataException("The searchable PDF content has an unterminated literal string.");
            return result.ToArray();
        }

        /// <summary>
        /// Maps one ASCII hex digit, in either case, to its value from 0 to 15; any other byte
        /// returns false and the caller rejects the string.
        /// </summary>
        private static bool TryHexNibble(byte value, out byte nibble)
        {
            if (value is >= (byte)'0' and <= (byte)'9')
            {
                nibble = (byte)(value - (byte)'0');
                return true;
            }
            if (value is >= (byte)'A' and <= (byte)'F')
            {
                nibble = (byte)(value - (byte)'A' + 10);
                return true;
            }
            if (value is >= (byte)'a' and <= (byte)'f')
            {
                nibble = (byte)(value - (byte)'a' + 10);
                return true;
            }
            nibble = 0;
            return false;
        }
    }

}
