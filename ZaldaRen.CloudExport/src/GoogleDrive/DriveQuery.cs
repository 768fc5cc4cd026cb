namespace ZaldaRen.CloudExport.GoogleDrive;

/// <summary>
/// Builds Drive v3 <c>q=</c> expressions.
///
/// Every interpolated value goes through <see cref="Literal"/>. Folder ids
/// travel into these queries, and a quote or a backslash in one would
/// otherwise be read as the end of the literal.
/// </summary>
public static class DriveQuery
{
	/// <summary>A folder, live or trashed, as Drive stores the type.</summary>
	public const string FolderType = "application/vnd.google-apps.folder";

	/// <summary>Quote a value for use as a query string literal.</summary>
	public static string Literal(string value)
	{
		// Null is rejected here, and an empty value gives two quotes, so every query below always
		// has a literal wherever a value was given.
		ArgumentNullException.ThrowIfNull(value);

		// Backslash first, or the escape we add for the quote doubles.
		string escaped = value
			.Replace("\\", "\\\\", StringComparison.Ordinal)
			.Replace("'", "\\'", StringComparison.Ordinal);
		// For example, a\'b becomes 'a\\\'b': the backslash doubles, then the quote gets its own
		// escape.
		return $"'{escaped}'";
	}

	/// <summary>The live folders a parent contains, with an exact name.</summary>
	public static string FoldersNamed(string parent, string name) =>
		$"name = {Literal(name)} and {Literal(parent)} in parents and " +
		$"mimeType = {Literal(FolderType)} and trashed = false";

	/// <summary>The live non-folder files a parent contains, with an exact name.</summary>
	public static string FilesNamed(string parent, string name) =>
		$"name = {Literal(name)} and {Literal(parent)} in parents and " +
		$"mimeType != {Literal(FolderType)} and trashed = false";

	/// <summary>The live folders a parent contains.</summary>
	public static string FoldersIn(string parent) =>
		Literal(parent) + " in parents and mimeType = " + Literal(FolderType) +
		" and trashed = false";

	/// <summary>Live folders whose name contains the text.</summary>
	public static string FoldersMatching(string text) =>
		$"name contains {Literal(text)} and mimeType = {Literal(FolderType)} and trashed = false";

	/// <summary>Top-level folders somebody shared with the requesting profile.</summary>
	public static string SharedFolders =>
		"sharedWithMe = true and mimeType = " + Literal(FolderType) + " and trashed = false";
}
