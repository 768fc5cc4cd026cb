/*
 * Adds an exporter's metadata to a PDF by appending one incremental revision, and separately
 * replaces a PDF's trailer /ID and its two uuid copies with a value hashed from an export id. Both
 * paths decode the bytes as Latin-1, find the last startxref and read the classic trailer there.
 * They rely on the dictionary, string and regex readers below, which step over literal strings and
 * comments. Embed cleans the values first, then builds the XMP packet and the Info dictionary.
 * After the old bytes it writes a new catalog, a metadata stream, an info object, a
 * cross-reference table of every live object and a trailer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.CloudExport.Pdf;

/// <summary>Writes ZaldaRen's values into a PDF — XMP and the Info dictionary — and into nothing else.</summary>
/// <remarks>
/// <para>An incremental update: every byte of the file already written stays untouched, and one new revision — its three objects, their cross-reference section and the trailer that ties them in — is appended after the old end-of-file marker.</para>
/// <para>Deliberately small: it understands classic, uncompressed cross-reference tables only and refuses anything else rather than guessing. The old catalog's own bytes are never rewritten.</para>
/// <para><see cref="PdfValues.PdfA"/> only advertises the file's conformance level in its XMP; OutputIntent stays a decision of whoever renders the PDF/A in the first place.</para>
/// </remarks>
public static partial class PdfValueEmbedder
{
	/// <summary>The XMP namespace of ZaldaRen's own values.</summary>
	public const string Namespace = "https://ns.dravobex.com/zaldaren/fields/1.0/";

	/// <summary>The namespace the file's own structured field list is declared in.</summary>
	public const string FieldNamespace = "https://ns.dravobex.com/zaldaren/field/1.0/";

	/// <summary>The creator tool ZaldaRen writes, in Info and XMP.</summary>
	public const string Producer = "ZaldaRen";

	/// <summary>
	/// Embed raises this message only when PdfA is asked for and /ID cannot be read;
	/// WithRepeatableId raises it whenever /ID cannot be read.
	/// </summary>
	private const string UnreadableId = "The archival PDF's file identifier (/ID) is missing or unreadable, so the PDF/A file was not written.";

	/// <summary>
	/// Raised by WithRepeatableId when /ID reads but is not a 16-byte pair of equal halves, or when
	/// its uuid text is not found exactly twice before the trailer.
	/// </summary>
	private const string UnexpectedId = "The archival PDF's file identifier (/ID) is not written the way ZaldaRen expects, so the PDF/A file was not written.";

	/// <summary>
	/// Latin-1 maps every byte to one char and back, so the decoded file's string indices are byte
	/// offsets and re-encoding written text reproduces its bytes exactly.
	/// </summary>
	private static readonly Encoding Latin1 = Encoding.Latin1;

	/// <summary>
	/// An indirect reference as read from "N G R".
	/// </summary>
	private sealed record ObjectRef(int Number, int Generation);

	/// <summary>
	/// One classic xref line: the byte offset, the generation, and whether the type letter was 'n'
	/// (in use) rather than 'f'.
	/// </summary>
	private sealed record XrefEntry(long Offset, int Generation, bool InUse);

	/// <summary>
	/// Start and End are offsets within the trailer dictionary string: Start at the '[' and End one
	/// past the ']'.
	/// </summary>
	private sealed record TrailerId(byte[] First, byte[] Second, int Start, int End)
	{
		/// <summary>
		/// Uppercase hex strings; for two 16-byte ids the text is always 71 characters whatever the
		/// bytes, which WithRepeatableId relies on to size its output.
		/// </summary>
		public string Written => $"[<{Convert.ToHexString(First)}> <{Convert.ToHexString(Second)}>]";
	}

	/// <summary>
	/// Returns a new array: the input bytes unchanged, then the appended revision. New objects take
	/// the numbers /Size and /Size + 1, so for /Size 12 the XMP stream is object 12, Info is 13 and
	/// the new trailer says /Size 14. Throws InvalidDataException when there is no readable classic
	/// trailer, /Size, /Root or catalog, or when PdfA is asked for and /ID is unreadable.
	/// </summary>
	public static byte[] Embed(byte[] pdf, PdfValues values)
	{
		ArgumentNullException.ThrowIfNull(pdf);
		ArgumentNullException.ThrowIfNull(values);
		// Cleaning first means every later string, in XMP and Info alike, is free of control
		// characters and broken surrogates, and property names are already checked.
		values = Clean(values);
		var text = Latin1.GetString(pdf);
		// The last startxref names the newest cross-reference section; only a classic table there
		// is accepted.
		var xref = LastStartXref(text);
		var trailer = TrailerAt(text, xref);
		var size = IntOf(trailer, "Size") ?? throw new InvalidDataException("The PDF trailer has no /Size.");
		var root = RefOf(trailer, "Root") ?? throw new InvalidDataException("The PDF trailer has no /Root.");
		// The /ID pair is carried into the new trailer; without PdfA a missing one just leaves /ID
		// out.
		var id = IdOf(trailer);
		if (id is null && values.PdfA)
			throw new InvalidDataException(UnreadableId);
		// Entries merges the whole /Prev chain, newest first, so the catalog offset found here is
		// its current definition.
		var entries = Entries(text, xref);
		if (!entries.TryGetValue(root.Number, out var catalog) || !catalog.InUse)
			throw new InvalidDataException("The PDF catalog is not in its cross-reference table.");
		// Reads the catalog dictionary at its offset after checking that "N G obj" stands exactly
		// there.
		var catalogDictionary = ObjectDictionary(text, catalog.Offset, root);
		var metadata = size;
		var info = size + 1;
		var newCatalog = WithMetadata(catalogDictionary, metadata);
		var xmp = Xmp(values);
		// The capacity is only a starting size: the old bytes, the XMP, and room for the three
		// objects and the table.
		using var output = new MemoryStream(pdf.Length + xmp.Length + 4096);
		output.Write(pdf);
		// A newline is added when the file does not end in one, so the first new object header
		// starts on its own line.
		if (pdf.Length != 0 && pdf[^1] != '\n')
			Write(output, "\n");
		// Sorted so Runs can group consecutive numbers. Every in-use object of the old chain is
		// listed again, so the new table is complete without a /Prev link. Object 0 is skipped
		// here because its free entry is written by hand.
		var offsets = new SortedDictionary<int, (long Offset, int Generation)>();
		foreach (var (number, entry) in entries.Where(item => item.Value.InUse && item.Key > 0))
			offsets[number] = (entry.Offset, entry.Generation);
		// The catalog keeps its number and generation, and this newer definition supersedes the
		// old one, whose bytes stay where they were. Each offset is taken before the header is
		// written, so it points at "N G obj".
		offsets[root.Number] = (output.Position, root.Generation);
		Write(output, $"{root.Number} {root.Generation} obj\n{newCatalog}\nendobj\n");
		offsets[metadata] = (output.Position, 0);
		// /Length is the byte count of the UTF-8 XMP packet, which is stored uncompressed.
		Write(output, $"{metadata} 0 obj\n<< /Type /Metadata /Subtype /XML /Length {xmp.Length.ToString(CultureInfo.InvariantCulture)} >>\nstream\n");
		output.Write(xmp);
		Write(output, "\nendstream\nendobj\n");
		offsets[info] = (output.Position, 0);
		Write(output, $"{info} 0 obj\n{Info(values)}\nendobj\n");
		// This byte offset of the new section becomes the startxref value.
		var section = output.Position;
		// Each entry line is exactly 20 bytes, as the "D10 D5 n \n" lines below also are; the "0
		// 1" subsection gives object 0 its free entry.
		var table = new StringBuilder("xref\n0 1\n0000000000 65535 f \n");
		foreach (var run in Runs(offsets))
		{
			// Example: numbers 1, 2, 3, 7, 12 and 13 give the headers "1 3", "7 1" and "12 2",
			// each followed by its lines.
			table.Append(CultureInfo.InvariantCulture, $"{run[0].Key} {run.Count}\n");
			foreach (var (_, (offset, generation)) in run)
				table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(' ')
					.Append(generation.ToString("D5", CultureInfo.InvariantCulture)).Append(" n \n");
		}

		// The old pair is written again from its decoded bytes as hex, so it stays the same
		// identifier even when the old trailer used literal strings.
		var structuredId = id is null ? string.Empty : " /ID " + id.Written;
		// A hybrid file's cross-reference stream is named again, so objects it holds in object
		// streams stay reachable.
		var hybrid = IntOf(trailer, "XRefStm") is { } stream ? " /XRefStm " + stream.ToString(CultureInfo.InvariantCulture) : string.Empty;
		// /Info points at the new object, and /Size is one past it; the old trailer's /Prev is not
		// repeated.
		table.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {info + 1} /Root {root.Number} {root.Generation} R /Info {info} 0 R{structuredId}{hybrid} >>\nstartxref\n{section}\n%%EOF\n");
		Write(output, table.ToString());
		return output.ToArray();
	}

	/// <summary>
	/// The syntax written here is ASCII; Info text outside printable ASCII arrives already as hex
	/// from PdfString.
	/// </summary>
	private static void Write(Stream output, string text) => output.Write(Latin1.GetBytes(text));

	/// <summary>The same PDF with its /ID pair, and the two places its uuid is written before the trailer, replaced by an id derived from <paramref name="exportId"/> and the file's own bytes — so the same export always writes the same file.</summary>
	internal static byte[] WithRepeatableId(byte[] pdf, string exportId)
	{
		ArgumentNullException.ThrowIfNull(pdf);
		ArgumentException.ThrowIfNullOrEmpty(exportId);
		var text = Latin1.GetString(pdf);
		var xref = LastStartXref(text);
		var trailer = TrailerAt(text, xref);
		// The trailer dictionary's "<<" is found the same way TrailerAt finds it, so adding the
		// id's relative Start and End to it gives file offsets.
		var dictionary = text.IndexOf("<<", text.IndexOf("trailer", (int)xref, StringComparison.Ordinal), StringComparison.Ordinal);
		var id = IdOf(trailer) ?? throw new InvalidDataException(UnreadableId);
		// Only a 16-byte id whose two halves are equal is accepted, since one uuid then stands for
		// both.
		if (id.First.Length != 16 || !id.First.AsSpan().SequenceEqual(id.Second))
			throw new InvalidDataException(UnexpectedId);
		// head ends just before the '[' of /ID and tail starts just after its ']'. The
		// cross-reference table lies inside head, so its offsets stay valid as long as head keeps
		// its length.
		var head = pdf.AsSpan(0, dictionary + id.Start);
		var tail = pdf.AsSpan(dictionary + id.End);
		// The lowercase "uuid:" form of the current id, 41 characters for 16 bytes, which must
		// occur in head exactly twice.
		var copy = Latin1.GetBytes(Uuid(id.First));
		var ids = new List<int>();
		var searched = 0;
		while (true)
		{
			// The search resumes after each hit, so overlapping occurrences are not counted twice.
			var found = head[searched..].IndexOf(copy);
			if (found < 0)
				break;
			ids.Add(searched + found);
			searched += found + copy.Length;
		}

		if (ids.Count != 2)
			throw new InvalidDataException(UnexpectedId);
		// Stated once with zeros, measured, then written again into a file already the right size: measurement first, because the hash covers the measured bytes.
		var output = new byte[head.Length + RepeatableArray(new byte[16]).Length + tail.Length];
		// The first fill writes zeros into both uuid places and into the /ID array, so the hash
		// never sees the old id, and two files that differ only in it produce the same result.
		Fill(output, new byte[16], head, tail, ids);
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		// A NUL follows the export id so it cannot run into the file bytes that come next in the
		// hash input.
		hash.AppendData(Encoding.UTF8.GetBytes(exportId + "\0"));
		hash.AppendData(output);
		var unique = hash.GetHashAndReset().AsSpan(0, 16).ToArray();
		// Sets the version nibble to 8 and the variant bits to 10, so the 16 bytes read as a
		// version-8 UUID of the standard variant.
		unique[6] = (byte)((unique[6] & 0x0f) | 0x80);
		unique[8] = (byte)((unique[8] & 0x3f) | 0x80);
		// The second fill overwrites the same places with the same lengths; everything else
		// already stands in output from the first fill.
		Fill(output, unique, head, tail, ids);
		return output;
	}

	/// <summary>
	/// Both halves are the same id, as WithRepeatableId requires; Start and End are unused here.
	/// </summary>
	private static string RepeatableArray(byte[] id) => new TrailerId(id, id, 0, 0).Written;

	/// <summary>
	/// Lowercase hex grouped 8-4-4-4-12 after "uuid:", the same text WithRepeatableId searches for.
	/// </summary>
	private static string Uuid(byte[] id)
	{
		var hex = Convert.ToHexStringLower(id);
		return $"uuid:{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
	}

	/// <summary>
	/// Assembles output from head, then the id's uuid text at each place (offsets into head), then
	/// the /ID array and tail. The caller sizes output, and each place must leave 41 bytes inside
	/// head.
	/// </summary>
	internal static void Fill(byte[] output, byte[] id, ReadOnlySpan<byte> head, ReadOnlySpan<byte> tail, List<int> places)
	{
		head.CopyTo(output);
		var copy = Latin1.GetBytes(Uuid(id));
		foreach (var place in places)
			copy.CopyTo(output, place);
		var array = Latin1.GetBytes(RepeatableArray(id));
		array.CopyTo(output, head.Length);
		tail.CopyTo(output.AsSpan(head.Length + array.Length));
	}

	/// <summary>
	/// Takes the last "startxref" in the file, so an appended update wins over earlier ones, and
	/// reads the first run of digits after it; a value beyond the end of the file is rejected.
	/// </summary>
	private static long LastStartXref(string text)
	{
		var at = text.LastIndexOf("startxref", StringComparison.Ordinal);
		if (at < 0)
			throw new InvalidDataException("The PDF has no startxref.");
		var number = Number().Match(text, at + "startxref".Length);
		if (!number.Success || !long.TryParse(number.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var xref) || xref >= text.Length)
			throw new InvalidDataException("The PDF's startxref is unreadable.");
		return xref;
	}

	/// <summary>The trailer dictionary written right after a classic table at <paramref name="xref"/>.</summary>
	private static string TrailerAt(string text, long xref)
	{
		// A classic section begins with the keyword "xref" exactly at the offset; a
		// cross-reference stream begins with an object header instead and is rejected here.
		if (string.CompareOrdinal(text, (int)xref, "xref", 0, 4) != 0)
			throw new InvalidDataException("The PDF's last cross-reference section is a stream; ZaldaRen embeds values only in classic tables.");
		// The first "trailer" after the table ends it; its dictionary is then read by bracket
		// counting that skips strings and comments.
		var at = text.IndexOf("trailer", (int)xref, StringComparison.Ordinal);
		if (at < 0)
			throw new InvalidDataException("The PDF has no trailer.");
		var open = text.IndexOf("<<", at, StringComparison.Ordinal);
		return Dictionary(text, open);
	}

	/// <summary>Every entry of the classic table at <paramref name="xref"/>, plus those of the sections it says come before it; the later definition of a number wins, as the file intends.</summary>
	private static Dictionary<int, XrefEntry> Entries(string text, long xref)
	{
		// Walks the /Prev chain from the newest section; TryAdd keeps the first definition seen,
		// which is the newest one.
		var entries = new Dictionary<int, XrefEntry>();
		var seen = new HashSet<long>();
		for (long? at = xref; at.HasValue; at = IntOf(TrailerAt(text, at.Value), "Prev"))
		{
			// Stops on an offset already visited, which would otherwise loop forever, and after 64
			// sections.
			if (!seen.Add(at.Value) || seen.Count > 64)
				break;
			var cursor = (int)at.Value + "xref".Length;
			// A subsection header must be the first non-space text at the cursor; when "trailer"
			// comes next, the match lies further on, the index test fails and the loop ends.
			for (Match header; (header = SubsectionHeader().Match(text, cursor)).Success && header.Index == Skip(text, cursor);)
			{
				var first = int.Parse(header.Groups[1].Value, CultureInfo.InvariantCulture);
				var count = int.Parse(header.Groups[2].Value, CultureInfo.InvariantCulture);
				var lines = Skip(text, header.Index + header.Length);
				for (var index = 0; index < count; index++)
				{
					// Each entry is 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
					// space, the type letter and a two-byte end of line; only the first 18 are
					// read. Example: "0000012345 00000 n" gives offset 12345, generation 0, in
					// use.
					var line = text.Substring(lines + index * 20, 18);
					entries.TryAdd(first + index, new XrefEntry(
						long.Parse(line.Substring(0, 10), CultureInfo.InvariantCulture),
						int.Parse(line.Substring(11, 5), CultureInfo.InvariantCulture),
						line[17] == 'n'));
				}

				// The next header, if any, follows the last entry.
				cursor = lines + count * 20;
			}
		}

		return entries;
	}

	/// <summary>One position past the white space starting at <paramref name="position"/>.</summary>
	private static int Skip(string text, int position)
	{
		// Only tab, line feed, carriage return and space count here, the characters that separate
		// xref headers and entries.
		while (position < text.Length && text[position] is '\t' or '\n' or '\r' or ' ')
			position++;
		return position;
	}

	/// <summary>One object's dictionary, checking the object header that stands there.</summary>
	private static string ObjectDictionary(string text, long offset, ObjectRef reference)
	{
		// The header must stand exactly at the offset, so a wrong table fails here instead of
		// reading some other object.
		var header = $"{reference.Number} {reference.Generation} obj";
		if (string.CompareOrdinal(text, (int)offset, header, 0, header.Length) != 0)
			throw new InvalidDataException("The PDF catalog is not where its cross-reference table says.");
		var open = text.IndexOf("<<", (int)offset + header.Length, StringComparison.Ordinal);
		return Dictionary(text, open);
	}

	/// <summary>One complete dictionary, reading its own <c>&lt;&lt;...&gt;&gt;</c> — literal strings and comments included.</summary>
	private static string Dictionary(string text, int open)
	{
		if (open < 0 || string.CompareOrdinal(text, open, "<<", 0, 2) != 0)
			throw new InvalidDataException("The PDF dictionary is unreadable.");
		// Depth counts "<<" and ">>" pairs, so nested dictionaries stay whole; the result runs
		// from the opening "<<" to its matching ">>" inclusive.
		var depth = 0;
		for (var index = open; index < text.Length; index++)
		{
			// Literal strings and comments are stepped over, so brackets inside them do not count.
			if (text[index] == '(')
				index = EndOfLiteral(text, index);
			else if (text[index] == '%')
				while (index < text.Length && text[index] is not ('\n' or '\r'))
					index++;
			else if (text[index] == '<' && index + 1 < text.Length && text[index + 1] == '<')
			{
				depth++;
				index++;
			}
			else if (text[index] == '<')
			{
				// A single '<' opens a hex string, which is skipped to its '>'; a missing '>' ends
				// the scan and the dictionary is reported as unterminated.
				var close = text.IndexOf('>', index + 1);
				index = close < 0 ? text.Length : close;
			}
			else if (text[index] == '>' && index + 1 < text.Length && text[index + 1] == '>')
			{
				depth--;
				index++;
				if (depth == 0)
					return text[open..(index + 1)];
			}
		}

		throw new InvalidDataException("The PDF dictionary does not end.");
	}

	/// <summary>Where a literal string opening at <paramref name="open"/> ends — balanced parentheses and escapes count.</summary>
	private static int EndOfLiteral(string text, int open)
	{
		// Counts nested parentheses from the opening one; a backslash skips the next character, so
		// "\)" never closes. Example: "(a(b)c)" reaches depth 2 and returns the index of the last
		// ')'.
		var depth = 0;
		for (var index = open; index < text.Length; index++)
		{
			switch (text[index])
			{
				case '(':
					depth++;
					break;
				case ')' when --depth == 0:
					return index;
				case '\\':
					index++;
					break;
			}
		}

		throw new InvalidDataException("A PDF string does not end.");
	}

	/// <summary>The dictionary with everything that could hide a word blanked out — PDF arrives from anywhere and a crafted string or comment must not fake a key.</summary>
	private static string Blanked(string dictionary)
	{
		// Works on a copy of the same length, so every index in the result matches the original;
		// IdOf relies on that to read values at positions it found in the blanked text.
		var cut = dictionary.ToCharArray();
		for (var index = 0; index < cut.Length; index++)
		{
			if (cut[index] == '(')
			{
				var close = EndOfLiteral(dictionary, index);
				// String contents become spaces but the parentheses stay, so a search for ')' in
				// the blanked text finds the real closing one.
				Array.Fill(cut, ' ', index + 1, close - index - 1);
				index = close;
			}
			else if (cut[index] == '%')
				while (index < cut.Length && cut[index] is not ('\n' or '\r'))
					cut[index++] = ' ';
		}

		return new string(cut);
	}

	/// <summary>The integer after <paramref name="key"/> — top level of the dictionary only, never a number of an indirect reference.</summary>
	private static int? IntOf(string dictionary, string key)
	{
		// Runs on the blanked text and takes the first match. (?!\d) stops backtracking to a
		// shorter number, and the last lookahead rejects a reference: "/Size 12" yields 12, "/Prev
		// 3 0 R" yields null.
		var match = Regex.Match(Blanked(dictionary), $@"/{key}\s+(\d+)(?!\d)(?!\s+\d+\s+R)", RegexOptions.CultureInvariant);
		return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
	}

	/// <summary>The indirect reference after <paramref name="key"/> — top level of the dictionary only.</summary>
	private static ObjectRef? RefOf(string dictionary, string key)
	{
		// Example: "/Root 1 0 R" yields number 1 and generation 0; a key followed by anything
		// other than a reference yields null.
		var match = Regex.Match(Blanked(dictionary), $@"/{key}\s+(\d+)\s+(\d+)\s+R", RegexOptions.CultureInvariant);
		return match.Success
			? new ObjectRef(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture))
			: null;
	}

	/// <summary>The /ID pair of a classic table's trailer: both copies' bytes and the range the array occupies within the dictionary — where an in-place rewrite puts the repeatable array.</summary>
	private static TrailerId? IdOf(string trailer)
	{
		// Matching is done on the blanked text and values are read from the original; both have
		// the same length, so positions carry over.
		var blank = Blanked(trailer);
		var key = IdArray().Match(blank);
		if (!key.Success)
			return null;
		var position = key.Index + key.Length;
		// Start is the '[' itself, the last character of the match.
		var start = position - 1;
		var identifiers = new byte[2][];
		for (var index = 0; index < identifiers.Length; index++)
		{
			position = SkipSpaceAndComments(trailer, position);
			if (position >= trailer.Length || trailer[position] is not ('(' or '<'))
				return null;
			var literal = trailer[position] == '(';
			// The closer is searched in the blanked text, where escaped or nested parentheses
			// inside a literal are already spaces.
			var close = blank.IndexOf(literal ? ')' : '>', position + 1);
			if (close < 0)
				return null;
			var inside = trailer[(position + 1)..close];
			var bytes = literal ? LiteralBytes(inside) : HexBytes(inside);
			if (bytes is null)
				return null;
			identifiers[index] = bytes;
			position = close + 1;
		}

		position = SkipSpaceAndComments(trailer, position);
		// Anything but a closing ']' after two strings, a third string for example, makes the pair
		// unreadable.
		return position < trailer.Length && trailer[position] == ']'
			? new TrailerId(identifiers[0], identifiers[1], start, position + 1)
			: null;
	}

	/// <summary>
	/// The six PDF white-space characters, including NUL and form feed, which Skip does not count.
	/// </summary>
	private static bool IsPdfSpace(char c) => c is '\0' or '\t' or '\n' or '\f' or '\r' or ' ';

	/// <summary>Past white space and comments — both are white space in PDF, a comment ending at the line's end.</summary>
	private static int SkipSpaceAndComments(string text, int position)
	{
		while (position < text.Length && (IsPdfSpace(text[position]) || text[position] == '%'))
			if (text[position] == '%')
			{
				while (position < text.Length && text[position] is not ('\n' or '\r'))
					position++;
			}
			else
				position++;
		return position;
	}

	/// <summary>The bytes a hex string stands for; <c>null</c> for anything else — any text may hold hex-looking words, and none of them is an identifier.</summary>
	private static byte[]? HexBytes(string inside)
	{
		// White space between digits is ignored, and an odd digit count gets a trailing 0, so
		// "ABC" yields 0xAB, 0xC0; an empty string yields no bytes.
		var digits = new string(inside.Where(c => !IsPdfSpace(c)).ToArray());
		return !digits.All(char.IsAsciiHexDigit)
			? null
			: Convert.FromHexString(digits.Length % 2 == 0 ? digits : digits + '0');
	}

	/// <summary>The bytes a literal string stands for — escapes counted, a line break counting as the line feed it says it is.</summary>
	private static byte[] LiteralBytes(string inside)
	{
		var bytes = new List<byte>(inside.Length);
		for (var index = 0; index < inside.Length; index++)
		{
			switch (inside[index])
			{
				// A raw CR or CRLF inside the string counts as one line feed.
				case '\r':
					bytes.Add((byte)'\n');
					if (index + 1 < inside.Length && inside[index + 1] == '\n')
						index++;
					break;
				case '\\' when index + 1 < inside.Length:
					switch (inside[++index])
					{
						// Up to three octal digits form one byte, so "\101" yields 65; the byte
						// cast keeps only the low eight bits.
						case var digit and >= '0' and <= '7':
							var octal = digit - '0';
							var digits = 0;
							while (digits < 2 && index + 1 < inside.Length && inside[index + 1] is >= '0' and <= '7')
							{
								octal = octal * 8 + (inside[++index] - '0');
								digits++;
							}

							bytes.Add((byte)octal);
							break;
						// A backslash before an end of line joins the lines and adds no byte.
						case '\r':
							if (index + 1 < inside.Length && inside[index + 1] == '\n')
								index++;
							break;
						case '\n':
							break;
						// Known escapes map to their control characters; any other escaped
						// character, such as '(' or a backslash, stands for itself.
						default:
							bytes.Add(inside[index] switch
							{
								'n' => (byte)'\n',
								'r' => (byte)'\r',
								't' => (byte)'\t',
								'b' => (byte)'\b',
								'f' => (byte)'\f',
								var other => (byte)other,
							});
							break;
					}

					break;
				// Each char came from Latin-1 decoding, so casting it back gives the original
				// byte; a trailing lone backslash also lands here.
				default:
					bytes.Add((byte)inside[index]);
					break;
			}
		}

		return bytes.ToArray();
	}

	/// <summary>The old catalog with its /Metadata replaced — or with one added when it told no reader where the file's XMP is.</summary>
	private static string WithMetadata(string catalog, int metadataNumber)
	{
		// Every existing "/Metadata N G R" is cut out with its leading white space, then the final
		// ">>" is dropped and one new entry is added before a fresh ">>". Example: "<< /Type
		// /Catalog /Pages 2 0 R >>" becomes "<< /Type /Catalog /Pages 2 0 R /Metadata 12 0 R >>".
		var cut = MetadataEntry().Replace(catalog, " ");
		return cut[..^2].TrimEnd() + $" /Metadata {metadataNumber} 0 R >>";
	}

	/// <summary>Consecutive object numbers grouped into xref subsections.</summary>
	private static List<List<KeyValuePair<int, (long Offset, int Generation)>>> Runs(SortedDictionary<int, (long, int)> ordered)
	{
		var runs = new List<List<KeyValuePair<int, (long, int)>>>();
		foreach (var item in ordered)
		{
			// A new run starts whenever the number is not one more than the last one added.
			if (runs.Count == 0 || runs[^1][^1].Key + 1 != item.Key)
				runs.Add([]);
			runs[^1].Add(item);
		}

		return runs;
	}

	/// <summary>
	/// Strips control characters, unpaired surrogates and U+FFFE/U+FFFF from every text value,
	/// checks property names, and turns empty property and table lists into null, so later code has
	/// one case for none.
	/// </summary>
	private static PdfValues Clean(PdfValues values) => values with
	{
		Title = CleanText(values.Title),
		DocumentType = values.DocumentType is null ? null : CleanText(values.DocumentType),
		Producer = CleanText(values.Producer),
		Fields = values.Fields.Select(f => KeyValuePair.Create(CleanText(f.Key), CleanText(f.Value))).ToList(),
		Properties = values.Properties is { Count: > 0 } properties
			? [.. properties.Select(p => KeyValuePair.Create(PropertyName(p.Key), CleanText(p.Value)))]
			: null,
		Tables = values.Tables is { Count: > 0 } tables ? [.. tables.Select(t => KeyValuePair.Create(CleanText(t.Key), CleanText(t.Value)))] : null,
	};

	/// <summary>
	/// A property name must start with a lowercase ASCII letter and hold only ASCII letters and
	/// digits. Names from XmpFieldNames start uppercase or with "Field_", so the two can never
	/// collide in the shared XMP namespace. An empty name throws.
	/// </summary>
	private static string PropertyName(string name) => name.Length > 0 && char.IsAsciiLetterLower(name[0]) && name.All(char.IsAsciiLetterOrDigit)
		? name
		: throw new ArgumentException($"\"{name}\" is not a ZaldaRen property name.", nameof(name));

	/// <summary>The non-empty properties and fields as one line, the properties first.</summary>
	private static string? Keywords(PdfValues values)
	{
		// Example: properties lang=de, fields Name=Ann and Note empty give "lang: de; Name: Ann";
		// with nothing non-blank the result is null and Keywords is left out of both Info and XMP.
		var items = (values.Properties ?? [])
			.Concat(values.Fields)
			.Where(f => !string.IsNullOrWhiteSpace(f.Value))
			.Select(f => f.Key + ": " + f.Value)
			.ToList();
		return items.Count == 0 ? null : string.Join("; ", items);
	}

	private static string Info(PdfValues values)
	{
		// Title is always present; Subject carries the document type, and both dates below are
		// written from Created.
		var entries = new List<string> { "/Title " + PdfString(values.Title) };
		if (values.DocumentType is not null)
			entries.Add("/Subject " + PdfString(values.DocumentType));
		var keywords = Keywords(values);
		if (keywords is not null)
			entries.Add("/Keywords " + PdfString(keywords));
		entries.Add("/Creator " + PdfString(Producer));
		entries.Add("/Producer " + PdfString(values.Producer));
		var created = PdfString(PdfDate(values.Created));
		entries.Add("/CreationDate " + created);
		entries.Add("/ModDate " + created);
		return "<< " + string.Join(' ', entries) + " >>";
	}

	/// <summary>The file's XMP packet: Dublin Core, PDF, XMP basic, PDF/A identification, the extension schema and ZaldaRen's own values.</summary>
	internal static byte[] Xmp(PdfValues values)
	{
		// Field and table names are converted in one pass, so they are unique across both lists.
		// The first Fields.Count names belong to fields and the rest to tables, in input order,
		// which the index loops below rely on.
		var tables = values.Tables ?? [];
		var fieldNames = XmpFieldNames(values.Fields.Select(f => f.Key).Concat(tables.Select(t => t.Key)));
		var properties = fieldNames.Take(values.Fields.Count).ToList();
		var tableNames = fieldNames.Skip(values.Fields.Count).ToList();
		var xmp = new StringBuilder();
		// The packet header holds a U+FEFF character, encoded as UTF-8 along with the rest.
		xmp.Append("<?xpacket begin=\"").Append('\uFEFF').Append("\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
		xmp.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n");
		Open(xmp, "dc", "http://purl.org/dc/elements/1.1/");
		xmp.Append("<dc:format>application/pdf</dc:format>\n");
		Alt(xmp, "dc:title", values.Title);
		if (values.DocumentType is not null)
			Alt(xmp, "dc:description", values.DocumentType);
		xmp.Append("</rdf:Description>\n");
		Open(xmp, "pdf", "http://ns.adobe.com/pdf/1.3/");
		var keywords = Keywords(values);
		if (keywords is not null)
			Property(xmp, "pdf:Keywords", keywords);
		Property(xmp, "pdf:Producer", values.Producer);
		xmp.Append("</rdf:Description>\n");
		Open(xmp, "xmp", "http://ns.adobe.com/xap/1.0/");
		Property(xmp, "xmp:CreatorTool", Producer);
		// Created in UTC with an explicit +00:00 offset, written to all three XMP dates and
		// matching the Info dates.
		var stamp = values.Created.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "+00:00";
		Property(xmp, "xmp:CreateDate", stamp);
		Property(xmp, "xmp:ModifyDate", stamp);
		Property(xmp, "xmp:MetadataDate", stamp);
		xmp.Append("</rdf:Description>\n");
		// PdfA adds only the part and conformance identification; nothing else in the file changes
		// for it.
		if (values.PdfA)
		{
			Open(xmp, "pdfaid", "http://www.aiim.org/pdfa/ns/id/");
			Property(xmp, "pdfaid:part", "2");
			Property(xmp, "pdfaid:conformance", "U");
			xmp.Append("</rdf:Description>\n");
		}

		// The extension schema declares the same names, in the same groups, as the description
		// that follows writes.
		Extension(xmp, values.DocumentType is not null, properties, (values.Properties ?? []).Select(p => p.Key).ToList(), tableNames);
		xmp.Append("<rdf:Description rdf:about=\"\" xmlns:zaldaren=\"").Append(Namespace).Append("\" xmlns:zaldarenField=\"").Append(FieldNamespace).Append("\">\n");
		if (values.DocumentType is not null)
			Property(xmp, "zaldaren:DocumentType", values.DocumentType);
		foreach (var property in values.Properties ?? [])
			Property(xmp, $"zaldaren:{property.Key}", property.Value);
		for (var number = 0; number < properties.Count; number++)
			Property(xmp, $"zaldaren:{properties[number]}", values.Fields[number].Value);
		for (var number = 0; number < tableNames.Count; number++)
			Property(xmp, $"zaldaren:{tableNames[number]}", tables[number].Value);
		// The sequence keeps each field's exact name and value, which the converted property names
		// cannot.
		xmp.Append("<zaldaren:Fields><rdf:Seq>\n");
		foreach (var field in values.Fields)
		{
			xmp.Append("<rdf:li rdf:parseType=\"Resource\">");
			Property(xmp, "zaldarenField:Name", field.Key, false);
			Property(xmp, "zaldarenField:Value", field.Value, false);
			xmp.Append("</rdf:li>\n");
		}

		xmp.Append("</rdf:Seq></zaldaren:Fields>\n</rdf:Description>\n</rdf:RDF>\n</x:xmpmeta>\n");
		// 512 spaces of padding before the writable end marker leave room to edit the packet in
		// place.
		xmp.Append(' ', 512).Append('\n');
		xmp.Append("<?xpacket end=\"w\"?>");
		// UTF8Encoding(false) writes no preamble; the U+FEFF in the header is still encoded as
		// part of the text.
		return new UTF8Encoding(false).GetBytes(xmp.ToString());
	}

	/// <summary>
	/// Declares, in order, DocumentType when present, each property, each field, each table and the
	/// structured Fields list, then the Field value type with its Name and Value members.
	/// </summary>
	private static void Extension(StringBuilder xmp, bool hasDocumentType, IReadOnlyList<string> fieldNames, IReadOnlyList<string> propertyNames, IReadOnlyList<string> tableNames)
	{
		xmp.Append("<rdf:Description rdf:about=\"\"")
			.Append(" xmlns:pdfaExtension=\"http://www.aiim.org/pdfa/ns/extension/\"")
			.Append(" xmlns:pdfaSchema=\"http://www.aiim.org/pdfa/ns/schema#\"")
			.Append(" xmlns:pdfaProperty=\"http://www.aiim.org/pdfa/ns/property#\"")
			.Append(" xmlns:pdfaType=\"http://www.aiim.org/pdfa/ns/type#\"")
			.Append(" xmlns:pdfaField=\"http://www.aiim.org/pdfa/ns/field#\">\n");
		xmp.Append("<pdfaExtension:schemas><rdf:Bag><rdf:li rdf:parseType=\"Resource\">\n");
		Property(xmp, "pdfaSchema:schema", "ZaldaRen document fields");
		Property(xmp, "pdfaSchema:namespaceURI", Namespace);
		Property(xmp, "pdfaSchema:prefix", "zaldaren");
		xmp.Append("<pdfaSchema:property><rdf:Seq>\n");
		if (hasDocumentType)
			ExtensionProperty(xmp, "DocumentType", "Text", "The document type");
		foreach (var name in propertyNames)
			ExtensionProperty(xmp, name, "Text", "A ZaldaRen property of this export");
		foreach (var name in fieldNames)
			ExtensionProperty(xmp, name, "Text", "A field value; zaldaren:Fields keeps the field's exact name");
		foreach (var name in tableNames)
			ExtensionProperty(xmp, name, "Text", "A table's rows as JSON: fieldId, name, columns and rows, as the data file writes them");
		ExtensionProperty(xmp, "Fields", "Seq Field", "Every field's exact name and value in document order");
		xmp.Append("</rdf:Seq></pdfaSchema:property>\n");
		xmp.Append("<pdfaSchema:valueType><rdf:Seq><rdf:li rdf:parseType=\"Resource\">\n");
		Property(xmp, "pdfaType:type", "Field");
		Property(xmp, "pdfaType:namespaceURI", FieldNamespace);
		Property(xmp, "pdfaType:prefix", "zaldarenField");
		Property(xmp, "pdfaType:description", "A document field's exact name and its value");
		xmp.Append("<pdfaType:field><rdf:Seq>\n");
		TypeField(xmp, "Name", "The field's name exactly as the job names it");
		TypeField(xmp, "Value", "The field's value; empty when the document has none");
		xmp.Append("</rdf:Seq></pdfaType:field>\n</rdf:li></rdf:Seq></pdfaSchema:valueType>\n");
		xmp.Append("</rdf:li></rdf:Bag></pdfaExtension:schemas>\n</rdf:Description>\n");
	}

	/// <summary>
	/// One entry of the schema's property list, its children written on one line.
	/// </summary>
	private static void ExtensionProperty(StringBuilder xmp, string name, string valueType, string description)
	{
		xmp.Append("<rdf:li rdf:parseType=\"Resource\">");
		Property(xmp, "pdfaProperty:name", name, false);
		Property(xmp, "pdfaProperty:valueType", valueType, false);
		Property(xmp, "pdfaProperty:category", "external", false);
		Property(xmp, "pdfaProperty:description", description, false);
		xmp.Append("</rdf:li>\n");
	}

	private static void TypeField(StringBuilder xmp, string name, string description)
	{
		xmp.Append("<rdf:li rdf:parseType=\"Resource\">");
		Property(xmp, "pdfaField:name", name, false);
		Property(xmp, "pdfaField:valueType", "Text", false);
		Property(xmp, "pdfaField:description", description, false);
		xmp.Append("</rdf:li>\n");
	}

	/// <summary>
	/// Opens an rdf:Description about the current document with one namespace declaration; callers
	/// close it.
	/// </summary>
	private static void Open(StringBuilder xmp, string prefix, string uri) => xmp.Append("<rdf:Description rdf:about=\"\" xmlns:").Append(prefix).Append("=\"").Append(uri).Append("\">\n");

	/// <summary>
	/// A language alternative holding only the x-default item, its value escaped.
	/// </summary>
	private static void Alt(StringBuilder xmp, string name, string value) => xmp.Append('<').Append(name).Append("><rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(Xml(value)).Append("</rdf:li></rdf:Alt></").Append(name).Append(">\n");

	/// <summary>
	/// Values are XML-escaped; names are written as given.
	/// </summary>
	private static void Property(StringBuilder xmp, string name, string value, bool newline = true)
	{
		xmp.Append('<').Append(name).Append('>').Append(Xml(value)).Append("</").Append(name).Append('>');
		if (newline)
			xmp.Append('\n');
	}

	/// <summary>The document's field names as XMP property names — ASCII, starting with a letter, unique.</summary>
	internal static IReadOnlyList<string> XmpFieldNames(IEnumerable<string> fieldNames)
	{
		// DocumentType and Fields are reserved because the schema already uses them, so a field
		// that maps to either gets a number suffix.
		var taken = new HashSet<string>(["DocumentType", "Fields"], StringComparer.Ordinal);
		var names = new List<string>();
		foreach (var field in fieldNames)
		{
			var property = new StringBuilder();
			var pending = true;
			// Decomposition splits accented letters into a base letter plus a non-spacing mark;
			// the mark is dropped without breaking the word, so "Café total" becomes "CafeTotal".
			var folded = field.Normalize(NormalizationForm.FormD);
			for (var index = 0; index < folded.Length; index++)
			{
				var character = folded[index];
				// ASCII letters and digits are kept, the first after any break uppercased; any
				// other character, non-ASCII letters included, is dropped and sets a break, so
				// "Rechnungs-Nr." gives "RechnungsNr".
				if (char.IsAsciiLetterOrDigit(character))
				{
					property.Append(pending ? char.ToUpperInvariant(character) : character);
					pending = false;
				}
				else if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
					pending = true;
			}

			// A name that is empty or starts with a digit gets the prefix: "2. Mahnung" gives
			// "Field_2Mahnung", and a name of symbols only gives "Field_".
			var name = property.Length > 0 && char.IsAsciiLetter(property[0]) ? property.ToString() : "Field_" + property;
			var localized = name;
			// Duplicates get 2, 3 and so on, so a second "CafeTotal" becomes "CafeTotal2".
			for (var number = 2; !taken.Add(localized); number++)
				localized = name + number.ToString(CultureInfo.InvariantCulture);
			names.Add(localized);
		}

		return names;
	}

	/// <summary>
	/// Keeps well-formed surrogate pairs and drops control characters (tab and line breaks
	/// included), lone surrogates, U+FFFE and U+FFFF. Example: "a\tb" becomes "ab".
	/// </summary>
	private static string CleanText(string text)
	{
		var clean = new StringBuilder(text.Length);
		for (var index = 0; index < text.Length; index++)
			if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
				clean.Append(text[index]).Append(text[++index]);
			else if (!char.IsControl(text[index]) && !char.IsSurrogate(text[index]) && text[index] is not ('\uFFFE' or '\uFFFF'))
				clean.Append(text[index]);
		return clean.ToString();
	}

	/// <summary>
	/// Printable ASCII is written as a literal string, with backslashes escaped first so the
	/// escapes added for parentheses are not doubled. Anything else becomes UTF-16BE hex after the
	/// FEFF byte order mark, so "Ä" is "&lt;FEFF00C4&gt;".
	/// </summary>
	private static string PdfString(string text) => text.All(c => c is >= ' ' and <= '~')
		? "(" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("(", "\\(", StringComparison.Ordinal).Replace(")", "\\)", StringComparison.Ordinal) + ")"
		: "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text)) + ">";

	/// <summary>
	/// The PDF date form of Created in UTC, its zero offset written as +00'00'.
	/// </summary>
	private static string PdfDate(DateTimeOffset at) => "D:" + at.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "+00'00'";

	/// <summary>
	/// The ampersand is escaped first so the entities added after it are not escaped again.
	/// </summary>
	private static string Xml(string text) => text.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal).Replace("'", "&apos;", StringComparison.Ordinal);

	/// <summary>
	/// The first run of digits at or after the search start; used for the startxref value.
	/// </summary>
	[GeneratedRegex(@"\d+")]
	private static partial Regex Number();

	/// <summary>
	/// A subsection header: the first object number and the entry count.
	/// </summary>
	[GeneratedRegex(@"(\d+)\s+(\d+)")]
	private static partial Regex SubsectionHeader();

	/// <summary>
	/// The /ID key and the '[' that opens its array, where IdOf starts reading.
	/// </summary>
	[GeneratedRegex(@"/ID\s*\[")]
	private static partial Regex IdArray();

	/// <summary>
	/// A whole /Metadata reference with its leading white space, so removing it leaves no stray
	/// gap.
	/// </summary>
	[GeneratedRegex(@"\s*/Metadata\s+\d+\s+\d+\s+R")]
	private static partial Regex MetadataEntry();
}
