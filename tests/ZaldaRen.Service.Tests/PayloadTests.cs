/*
 * Exercises how a service payload is described and unpacked. PayloadManifest parses the
 * payload.json that names a version and the resource trees to copy, and PackagePayload.Expand
 * reads a zipped package, writes the service files and the named trees into a folder and returns
 * the manifest. The Package helper builds packages in memory, and bad manifests or packages must
 * fail with InvalidDataException or UpdateRefusedException.
 */
using System.IO.Compression;
using System.Text;
using ZaldaRen.ServiceHost;
using ZaldaRen.Updater;

namespace ZaldaRen.Service.Tests;

public class PayloadTests
{
    [Fact]
    public void A_manifest_names_its_version_and_trees_inside_the_application_only()
    {
        // In JSON the from path is a\b; Normalized turns the backslash into a slash and drops the
        // trailing slash of c/d/, so both sides compare in one form.
        var manifest = PayloadManifest.Parse("""{"version":"6.1.0","include":[{"from":"a\\b","to":"c/d/","optional":true}]}""", "payload.json");
        Assert.Equal("6.1.0", manifest.Version);
        Assert.Equal("a/b", PayloadManifest.Normalized(manifest.Include[0].From));
        Assert.Equal("c/d", PayloadManifest.Normalized(manifest.Include[0].To));
        // A manifest without include parses to an empty list, while one without a version, or text
        // that is not JSON, is refused.
        Assert.Empty(PayloadManifest.Parse("""{"version":"6.1.0"}""", "p").Include);

        Assert.Throws<InvalidDataException>(() => PayloadManifest.Parse("""{"include":[]}""", "p"));
        Assert.Throws<InvalidDataException>(() => PayloadManifest.Parse("not json", "p"));
        // Each target escapes the application folder or names nothing: parent steps, a rooted
        // path, a drive path, a UNC share and the empty string.
        foreach (var outside in new[] { "../x", "a/../../x", "/etc", "C:\\x", "\\\\server\\share", "" })
            Assert.Throws<InvalidDataException>(() => PayloadManifest.Parse($$"""{"version":"1.0.0","include":[{"from":"ok","to":{{System.Text.Json.JsonSerializer.Serialize(outside)}}}]}""", "p"));
    }

    private static MemoryStream Package(params (string Name, string Text)[] entries)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, and disposal is what
        // writes the zip's central directory, so the stream is returned only after the using block
        // ends.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8))
                    writer.Write(text);
        return stream;
    }

    /// <summary>
    /// The first tree is required and maps extra onto more; the second is optional, so its absence
    /// is not a refusal.
    /// </summary>
    private const string Manifest = """{"version":"6.1.0","include":[{"from":"extra","to":"more"},{"from":"maybe","to":"maybe","optional":true}]}""";

    [Fact]
    public void Expanding_a_package_lays_down_the_service_files_and_the_manifests_trees_only()
    {
        var into = Directory.CreateTempSubdirectory().FullName;
        // Files under Payload go to the folder root and files under Resources go only where the
        // manifest names their tree; installer-only.txt lies in no named tree and is left out.
        var manifest = PackagePayload.Expand(Package(
            (PackagePayload.Payload + "payload.json", Manifest),
            (PackagePayload.Payload + "ZaldaRen.Service.exe", "MZ"),
            (PackagePayload.Resources + "extra/a.txt", "a"),
            (PackagePayload.Resources + "installer-only.txt", "x")), into);
        Assert.Equal("6.1.0", manifest.Version);
        Assert.True(File.Exists(Path.Combine(into, "ZaldaRen.Service.exe")));
        // The package names places with "\\", which is a separator on Windows only.
        Assert.Equal("a", File.ReadAllText(Directory.EnumerateFiles(into, "*a.txt", SearchOption.AllDirectories).Single()));
        Assert.False(File.Exists(Path.Combine(into, "installer-only.txt")));
    }

    [Fact]
    public void A_package_missing_a_named_tree_or_holding_a_file_twice_or_no_manifest_is_refused()
    {
        string Refusal(params (string, string)[] entries) =>
            Assert.Throws<UpdateRefusedException>(() => PackagePayload.Expand(Package(entries), Directory.CreateTempSubdirectory().FullName)).Message;

        // A manifest alone lacks the required extra tree; next, extra/a maps to more/a and
        // collides with the payload's own more/a; last, without payload.json there are no service
        // files at all.
        Assert.Contains("its manifest names extra", Refusal((PackagePayload.Payload + "payload.json", Manifest)));
        Assert.Contains("twice", Refusal((PackagePayload.Payload + "payload.json", Manifest), (PackagePayload.Resources + "extra/a", "1"),
            (PackagePayload.Payload + "more/a", "2")));
        Assert.Contains("holds no service files", Refusal((PackagePayload.Resources + "extra/a", "1")));
    }
}
