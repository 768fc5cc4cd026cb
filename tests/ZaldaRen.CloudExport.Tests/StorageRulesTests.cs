/*
 * Checks the storage naming rules, the field map and the value parsers through worked inputs and
 * their expected outputs. The naming rules both clean single names and build a filed name from
 * folders and a base name, which then yields numbered file names. The field map renames, drops and
 * checks fields. The value parsers read numbers and dates.
 */
using ZaldaRen.CloudExport.Microsoft365;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Tests;

public class StorageRulesTests
{
    [Fact]
    public void A_name_is_cleaned_to_what_the_service_takes()
    {
        var rules = MicrosoftStorage.NameRules;
        // The colon becomes an underscore and the double space shrinks to one.
        Assert.Equal("Invoice_ 17", rules.Clean("Invoice:  17"));
        // A reserved device name is kept but gets an underscore appended.
        Assert.Equal("CON_", rules.Clean("CON"));
        Assert.Equal("report", rules.Clean(" report. "));
        // The leading "~$" is dropped.
        Assert.Equal("temp", rules.Clean("~$temp"));
        // "_vti_" collapses to a single underscore.
        Assert.Equal("a_b", rules.Clean("a_vti_b"));
        // Once spaces and dots are stripped nothing is left, so the result is empty rather than a
        // placeholder.
        Assert.Equal(string.Empty, rules.Clean(" . "));
    }

    [Fact]
    public void A_filed_name_drops_empty_folders_says_what_changed_and_numbers_copies_within_the_limit()
    {
        // The middle folder cleans to empty and is dropped, "Q1?" is changed, and the
        // 300-character base is over the limit.
        var name = MicrosoftStorage.NameRules.Name(["2024", " . ", "Q1?"], new string('x', 300));

        Assert.Equal(["2024", "Q1_"], name.Folders);
        Assert.Equal(3, name.Problems.Count);
        Assert.Equal("2024/Q1_", name.FolderPath);
        var second = name.FileName("pdf", 2);
        Assert.EndsWith("x (2).pdf", second);
        // The base is cut short so that " (2).pdf" still fits inside 255 characters.
        Assert.True(second.Length <= 255);
        // Copy 1 carries no number suffix.
        Assert.Equal("Invoice.pdf", MicrosoftStorage.NameRules.Name([], "Invoice").FileName("pdf", 1));
    }

    [Fact]
    public void A_field_map_renames_leaves_out_and_is_checked()
    {
        // The source name is trimmed before matching, and an empty target leaves the field out.
        FieldMapping[] map = [new(" Invoice No ", "Number"), new("Notes", "")];
        Assert.Equal(
            [new("Number", "A-17"), new("Amount", "12")],
            FieldMap.Apply([new("Invoice No", "A-17"), new("Notes", "n"), new("Amount", "12")], map).ToList());
        // Answers the first target that is not among the available names.
        Assert.Equal("Number", FieldMap.MissingTarget(map, ["Amount"]));
        // The match is case-insensitive, so "number" satisfies "Number".
        Assert.Null(FieldMap.MissingTarget(map, ["number"]));
        // Sources that differ only in case count as a duplicate.
        Assert.NotNull(FieldMap.Check([new("A", "x"), new("a", "y")]));
        Assert.Null(FieldMap.Check(map));

        Assert.True(ExportValues.TryNumber("$1,234.50", out var amount));
        Assert.Equal(1234.50m, amount);
        // With a single comma and two digits after it, the comma is read as the decimal mark.
        Assert.True(ExportValues.TryNumber("12,50", out amount));
        Assert.Equal(12.50m, amount);
        Assert.False(ExportValues.TryNumber("twelve", out _));
        Assert.True(ExportValues.TryIsoDate("March 5, 2024", out var day));
        Assert.Equal("2024-03-05", day);
    }
}
