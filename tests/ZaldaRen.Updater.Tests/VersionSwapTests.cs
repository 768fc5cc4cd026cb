/*
 * Exercises VersionSwap on a temporary install root, where each version lives in an app-<version>
 * folder, is staged in app-<version>.staging, and current points at the active one. Installed runs
 * stage, promote and activate in that order for each version. The tests check activation and
 * rollback, that the active version cannot be staged over, and what Prune keeps.
 */
namespace ZaldaRen.Updater.Tests;

public class VersionSwapTests
{
    private static VersionSwap Installed(params string[] versions)
    {
        var swap = new VersionSwap(Directory.CreateTempSubdirectory().FullName);
        foreach (var version in versions)
        {
            File.WriteAllText(Path.Combine(swap.PrepareStaging(version), "ZaldaRen.Service.exe"), version);
            swap.Promote(version);
            swap.Activate(version);
            // Pausing between installs gives each version's folders distinct times.
            Thread.Sleep(20);
        }
        return swap;
    }

    [Fact]
    public void Activating_a_version_points_current_at_it_and_rolling_back_points_it_back()
    {
        var swap = Installed("6.0.0");
        Assert.Equal(new Version(6, 0, 0), swap.InstalledVersion());
        File.WriteAllText(Path.Combine(swap.PrepareStaging("6.1.0"), "ZaldaRen.Service.exe"), "new");
        swap.Promote("6.1.0");
        var previous = swap.Activate("6.1.0");
        Assert.Equal(swap.FolderOf("6.0.0"), previous);
        Assert.Equal("new", File.ReadAllText(Path.Combine(swap.Current, "ZaldaRen.Service.exe")));

        swap.Rollback(previous);
        Assert.Equal(new Version(6, 0, 0), swap.InstalledVersion());
        // Rolling back to null leaves current pointing nowhere but keeps the version folders.
        swap.Rollback(null);
        Assert.Null(swap.CurrentTarget());
        Assert.True(Directory.Exists(swap.FolderOf("6.0.0")));
    }

    [Fact]
    public void The_version_in_use_is_never_staged_over()
    {
        var swap = Installed("6.0.0");
        Assert.Throws<UpdateRefusedException>(() => swap.PrepareStaging("6.0.0"));
        Assert.True(File.Exists(Path.Combine(swap.Current, "ZaldaRen.Service.exe")));
    }

    [Fact]
    public void Prune_keeps_the_version_in_use_the_kept_one_and_the_newest_other_and_unfinished_ones_of_those()
    {
        var swap = Installed("5.0.0", "5.1.0", "5.2.0", "6.0.0");
        Directory.CreateDirectory(swap.StagingOf("5.1.0"));
        Directory.CreateDirectory(swap.StagingOf("6.0.0"));
        // With 6.0.0 in use and 5.0.0 kept, 5.2.0 survives as the newest other version and 6.0.0's
        // staging as an unfinished one of those, while 5.1.0 and its staging are removed.
        swap.Prune(swap.FolderOf("5.0.0"));
        Assert.Equal(["app-5.0.0", "app-5.2.0", "app-6.0.0", "app-6.0.0.staging", "current"],
            Directory.EnumerateFileSystemEntries(swap.InstallRoot).Select(Path.GetFileName).Order());
    }
}
