/*
 * Copies a small temporary data folder out with HandOut and in with HandIn; the folder holds a
 * store file, its -wal file and one work file. HandOut leaves out the -wal file and writes a
 * report of SHA-256 hashes. HandIn writes a manifest into the target and an unfinished note into
 * the source, which Abandon removes. Both refuse a second copy, and IsId checks the form of ids.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.Service;

namespace ZaldaRen.Service.Tests;

public class HandTests
{
    /// <summary>
    /// The files hold "store" (5 bytes), "journal" and "job" (3 bytes), so a copy without the -wal
    /// file counts 2 files and 8 bytes.
    /// </summary>
    private static string DataRoot()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(root, "zaldaren.db"), "store");
        File.WriteAllText(Path.Combine(root, "zaldaren.db-wal"), "journal");
        Directory.CreateDirectory(Path.Combine(root, "work"));
        File.WriteAllText(Path.Combine(root, "work", "job.txt"), "job");
        return root;
    }

    [Fact]
    public void Hand_out_copy_copies_the_data_but_its_runtime_files_and_reports_each_hash()
    {
        var from = DataRoot();
        var into = Path.Combine(Directory.CreateTempSubdirectory().FullName, "mine");
        var report = Directory.CreateTempSubdirectory().FullName;
        var filled = HandOut.Copy(from, into, report);
        Assert.Equal((2, 8L), (filled.Files, filled.Bytes));
        Assert.False(File.Exists(Path.Combine(into, "zaldaren.db-wal")));
        // The report is read with web defaults into a map from relative path to entry, and the
        // store's hash must be the lower-case hex SHA-256 of "store".
        var copied = JsonSerializer.Deserialize<Dictionary<string, HandInFile>>(File.ReadAllText(Path.Combine(report, HandOut.ReportName)), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("store"))), copied["zaldaren.db"].Sha256);
        Assert.False(File.Exists(Path.Combine(into, HandOut.UnfinishedName)));

        // Into a folder that holds the person's own data nothing is merged.
        Assert.Throws<HandInRefusedException>(() => HandOut.Copy(from, into, report));
    }

    [Fact]
    public void Hand_in_fill_copies_the_persons_data_and_names_it_in_the_manifest_last_abandon_clears_its_note()
    {
        var from = DataRoot();
        var into = Directory.CreateTempSubdirectory().FullName;
        var filled = HandIn.Fill(from, into);
        Assert.Equal(2, filled.Files);
        var manifest = JsonSerializer.Deserialize<HandInManifest>(File.ReadAllText(Path.Combine(into, HandIn.ManifestName)), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        // Manifest keys are paths relative to the source; sorting puts work/job.txt before
        // zaldaren.db.
        Assert.Equal([Path.Combine("work", "job.txt"), "zaldaren.db"], manifest.Files.Keys.Order());
        // The unfinished note lands in the source folder, and a second Fill from that folder is
        // refused.
        Assert.True(File.Exists(Path.Combine(from, HandIn.UnfinishedName)));
        Assert.Throws<HandInRefusedException>(() => HandIn.Fill(from, into));

        HandIn.Abandon(from);
        Assert.False(File.Exists(Path.Combine(from, HandIn.UnfinishedName)));
        Assert.True(File.Exists(Path.Combine(from, "zaldaren.db")));
    }

    [Fact]
    public void Ids_are_32_lower_case_hexadecimal_characters()
    {
        Assert.True(HandIn.IsId(HandIn.NewId()));
        // Upper-case hex of the right length is refused, as is a 32-character string with dots and
        // slashes.
        Assert.False(HandIn.IsId("ABCDEF0123456789abcdef0123456789"));
        Assert.False(HandIn.IsId("../../etc/passwd0123456789abcdef"));
    }
}
