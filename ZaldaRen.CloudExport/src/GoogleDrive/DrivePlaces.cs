using System.Diagnostics.CodeAnalysis;

namespace ZaldaRen.CloudExport.GoogleDrive;

/// <summary>The synthetic nodes at the top of the tree.</summary>
public static class DrivePlaces
{
	/// <summary>
	/// These strings are written into ids that were handed out earlier, so changing one makes those
	/// ids fail to parse.
	/// </summary>
	public const string MyDrive = "my-drive";
	public const string MyDriveFolder = "root";
	public const string SharedWithMe = "shared-with-me";
	/// <summary>
	/// Valid parts cannot contain ':' or '|', so none of the prefixes can occur inside a part, and
	/// the separator splits the rest into at most the parts it was joined from.
	/// </summary>
	public const string SharedPrefix = "shared:";
	public const string FolderPrefix = "folder:";
	public const string FilePrefix = "file:";
	public const char Separator = '|';

	/// <summary>Longest id part.</summary>
	private const int MaxId = 200;

	/// <summary>
	/// Resolve an id to the folder to list and the drive it lives on, or null
	/// for an id this library did not make.
	///
	/// Ids arrive straight off the wire, so they are checked rather than
	/// trusted: the folder is re-embedded in the next id this hands out and in
	/// export URLs, and must not carry the frame's own delimiters.
	/// </summary>
	[SuppressMessage("csharpsquid", "S3358",
		Justification = "A parenthesised expression here reads as though it creates a tuple, which is the harder misreading to catch.")]
	public static DrivePlace? Parse(string? id) =>
		id == MyDrive
			? new DrivePlace(MyDriveFolder, null)
			: id?.StartsWith(SharedPrefix, StringComparison.Ordinal) == true &&
			  Valid(id[SharedPrefix.Length..]) is { } drive
			? new DrivePlace(drive, drive)
			: id?.StartsWith(FolderPrefix, StringComparison.Ordinal) != true
			? null
			: id[FolderPrefix.Length..].Split(Separator) switch
			{
				[var folder] when Valid(folder) is { } f
					=> (DrivePlace?)new DrivePlace(f, null),
				[var folder, var driveId] when Valid(folder) is { } f &&
					Valid(driveId) is { } d
					=> new DrivePlace(f, d),
				_ => null
			};

	/// <summary>The file an id names, or null when it names a folder.</summary>
	public static string? FileOf(string? id) =>
		id?.StartsWith(FilePrefix, StringComparison.Ordinal) != true
			? null
			: Valid(id[FilePrefix.Length..]);

	/// <summary>The part when it is safe to carry in an id and a URL path.</summary>
	public static string? Valid(string? part) =>
		part?.Length is > 0 and var n && n <= MaxId &&
		part.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
			? part
			: null;
}
