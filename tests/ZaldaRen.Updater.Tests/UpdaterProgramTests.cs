/*
 * Runs the updater executable's verbs in process through its private Main and checks exit codes
 * and messages. file-list writes the release's file list, verify-package checks a package against
 * that list and its catalog, and apply needs an administrator. Packages come from Release, and
 * ReleaseFileList.Verify is also called directly on a payload folder whose catalog or contents
 * were changed after packaging.
 */
using System.Reflection;

namespace ZaldaRen.Updater.Tests;

public class UpdaterProgramTests
{
    /// <summary>
    /// The same console capture as the service tests' Run, bound to UpdaterProgram.
    /// </summary>
    internal static (int Code, string Out, string Error) Run(params string[] args)
    {
        lock (typeof(Console))
        {
            var (stdout, stderr) = (Console.Out, Console.Error);
            var (output, error) = (new StringWriter(), new StringWriter());
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                var main = typeof(UpdaterProgram).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
                return (((Task<int>)main.Invoke(null, [args])!).GetAwaiter().GetResult(), output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }
    }

    [Fact]
    public void File_list_lists_the_files_the_package_puts_in_place_and_no_others()
    {
        var resources = Release.Resources();
        // The list covers the three service executables, payload.json and the manifest's extra
        // tree, five files in all; installer-only.txt is left out.
        var (code, output, _) = Run("file-list", "--resources", resources);
        Assert.Equal(0, code);
        Assert.StartsWith("5 files of version 6.1.0 listed", output);
        var list = ReleaseFileList.Parse(File.ReadAllBytes(Path.Combine(resources, "service-payload", ReleaseFileList.ListName)));
        // The sequence comparison is order-sensitive, so the list must hold its paths in exactly
        // this order.
        Assert.Equal(["ZaldaRen.Service.exe", "ZaldaRen.Updater.exe", "document-engine/ZaldaRen.DocumentEngine.exe", "extra/notes.txt", "payload.json"],
            list.Files.Select(file => file.Path));
    }

    [Fact]
    public void Verify_package_proves_the_files_by_the_catalogued_list_and_refuses_what_it_cannot_verify()
    {
        var resources = Release.Resources();
        Assert.Equal(0, Run("file-list", "--resources", resources).Code);
        var package = Release.Package(resources);

        // --hashes-only checks the files against the catalogued list without asking for
        // signatures, and that succeeds.
        var (code, output, _) = Run("verify-package", "--package", package, "--version", "6.1.0", "--hashes-only");
        Assert.Equal(0, code);
        Assert.Contains("exactly its signed file list (signatures not asked)", output);

        // Nothing here verifies a signature, so the whole check refuses.
        (code, _, var error) = Run("verify-package", "--package", package, "--version", "6.1.0");
        Assert.Equal(2, code);
        Assert.Contains("service-files.cat has no valid signature", error);

        (code, _, error) = Run("verify-package", "--package", package, "--version", "6.2.0", "--hashes-only");
        // The version named on the command line must match the manifest's; a mismatch exits with 2
        // and one message line.
        Assert.Equal((2, "The package is version 6.1.0, not 6.2.0."), (code, error.Trim()));
    }

    [Fact]
    public void A_catalog_that_names_another_list_or_a_file_the_list_does_not_name_is_refused()
    {
        var resources = Release.Resources();
        Run("file-list", "--resources", resources);
        var payload = Path.Combine(resources, "service-payload");
        // Package writes a valid catalog, and overwriting it with one made for 32 zero bytes makes
        // the catalogued digest disagree with service-files.json.
        Release.Package(resources);
        File.WriteAllBytes(Path.Combine(payload, ReleaseFileList.CatalogName), Release.Catalog(new byte[32]));
        var refused = Assert.Throws<UpdateRefusedException>(() => ReleaseFileList.Verify(payload, "6.1.0", null, PublisherPin.Dravobex));
        Assert.Equal("service-files.json is not the list service-files.cat was signed for.", refused.Message);

        // Packaging again restores the right catalog, so the only fault left is a file in the
        // payload folder that the list does not name.
        Release.Package(resources);
        File.WriteAllText(Path.Combine(payload, "added.dll"), "MZ");
        refused = Assert.Throws<UpdateRefusedException>(() => ReleaseFileList.Verify(payload, "6.1.0", null, PublisherPin.Dravobex));
        Assert.Contains("which its signed file list does not name", refused.Message);
    }

    [Fact]
    public void Apply_needs_an_administrator_and_a_wrong_command_gives_the_usage()
    {
        // Every apply option is given in well-formed shape, and the exit code is 5, the refusal
        // for a missing administrator that the service's verbs use too.
        Assert.Equal(5, Run("apply", "--package", "/tmp/x.nupkg", "--sha256", new string('0', 64), "--version", "6.1.0").Code);
        var (code, _, error) = Run("frobnicate");
        Assert.Equal(2, code);
        Assert.StartsWith("Usage: ZaldaRen.Updater.exe apply", error);
    }
}
