namespace ZaldaRen.CloudExport.GoogleDrive;

/// <summary>
/// A folder to list, and the drive it lives on.
///
/// The drive is part of the identity because root means something different on
/// each one. Two folders are the same place only when both parts agree, which
/// keeps that node scoped to its own drive when both appear.
/// </summary>
public sealed record DrivePlace(string Folder, string? Drive)
{
	/// <summary>My Drive, relative to the requesting profile.</summary>
	public const string UserCorpora =
		"corpora=user&includeItemsFromAllDrives=true&supportsAllDrives=true";

	/// <summary>The id under which this place is addressed.</summary>
	public string Id
	{
		// Each shape here round-trips through DrivePlaces.Parse: "my-drive", "shared:D",
		// "folder:F" and "folder:F|D" all come back as the same place.
		get
		{
			// Root is tested before the drive, so a place whose folder is "root" always maps to
			// "my-drive", even when a drive is set.
			if (Folder == DrivePlaces.MyDriveFolder)
			{
				return DrivePlaces.MyDrive;
			}

			// A folder equal to its drive is that drive's top, so it gets the shorter shared form
			// rather than "folder:D|D".
			return Drive is not null && Folder == Drive
				? DrivePlaces.SharedPrefix + Drive
				: Drive is null
				? DrivePlaces.FolderPrefix + Folder
				: DrivePlaces.FolderPrefix + Folder + DrivePlaces.Separator + Drive;
		}
	}

	/// <summary>Which drive to search on the wire.</summary>
	public string Corpora =>
		Drive is null
			? UserCorpora
			: "corpora=drive&driveId=" + Uri.EscapeDataString(Drive) +
			  "&includeItemsFromAllDrives=true&supportsAllDrives=true";
}
