/*
 * Checks how Drive query literals are quoted and how a folder lookup by name is built.
 */
using ZaldaRen.CloudExport.GoogleDrive;

namespace ZaldaRen.CloudExport.Tests;

public class DriveQueryTests
{
    [Fact]
    public void A_name_is_quoted_with_backslash_escaped_before_the_quote()
    {
        // Input a\'b: the backslash is doubled first, then the quote gets its own backslash.
        Assert.Equal(@"'a\\\'b'", DriveQuery.Literal(@"a\'b"));
        Assert.Equal("name = 'Q1' and 'root' in parents and mimeType = 'application/vnd.google-apps.folder' and trashed = false",
            DriveQuery.FoldersNamed("root", "Q1"));
    }
}
