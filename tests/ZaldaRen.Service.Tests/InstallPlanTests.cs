/*
 * Checks the step plans that InstallPlan builds for install, uninstall and grant by comparing them
 * as values, without running any step. The Request helper fills an install request that passes
 * with all its defaults, so each refusal case changes one argument and expects an
 * ArgumentException.
 */
using ZaldaRen.Service;

namespace ZaldaRen.Service.Tests;

public class InstallPlanTests
{
    /// <summary>
    /// The data and jobs roots default to sibling absolute folders, the valid case that the nesting
    /// checks then vary one side of.
    /// </summary>
    private static InstallRequest Request(string version = "6.1.0", string startType = "delayed-auto", string? channel = null, string? jobs = "/srv/jobs", string data = "/srv/data") =>
        new(data, "/srv/programs", version, "/srv/payload", null, [], null, false, false, StartType: startType, Channel: channel, JobsRoot: jobs);

    /// <summary>
    /// A two-part version and one with a leading letter are both refused, so only three plain
    /// dot-separated parts pass.
    /// </summary>
    [Theory]
    [InlineData("6.1")]
    [InlineData("v6.1.0")]
    public void An_install_refuses_a_version_that_is_not_x_y_z(string version) =>
        Assert.Throws<ArgumentException>(() => InstallPlan.Install(Request(version)));

    [Fact]
    public void An_install_refuses_unknown_start_types_and_channels_and_nested_jobs_folders()
    {
        Assert.Throws<ArgumentException>(() => InstallPlan.Install(Request(startType: "Auto")));
        Assert.Throws<ArgumentException>(() => InstallPlan.Install(Request(channel: "beta")));
        // Nesting is refused in both directions, jobs inside data here and data inside jobs next;
        // a relative data root is refused as well.
        Assert.Throws<ArgumentException>(() => InstallPlan.Install(Request(jobs: "/srv/data/jobs")));
        Assert.Throws<ArgumentException>(() => InstallPlan.Install(Request(data: "/srv/jobs/data")));
        Assert.Throws<ArgumentException>(() => InstallPlan.Install(Request(data: "relative/data")));
    }

    [Fact]
    public void An_uninstall_stops_and_deletes_each_service_before_removing_programs_and_data_and_group()
    {
        var steps = InstallPlan.Uninstall(true, true, "/srv/programs", "/srv/data");
        // RunCommand steps become their joined arguments, so a deletion compares as a string such
        // as "delete ZaldaRen", while every other step compares by record equality in this exact
        // order: each service is stopped, with 90 and 30 second limits, and deleted before the
        // record, event source, programs, data and group are removed.
        Assert.Equal<object>(
        [
            new StopService("ZaldaRen", TimeSpan.FromSeconds(90)), "delete ZaldaRen",
            new StopService("ZaldaRenUpdater", TimeSpan.FromSeconds(30)), "delete ZaldaRenUpdater",
            new RemoveMachineRecord(), new RemoveEventSource("ZaldaRen"), new RemoveInstallRoot("/srv/programs"),
            new RemoveDirectory("/srv/data"), new RemoveLocalGroup("ZaldaRen Users"),
        ], steps.Select(step => step is RunCommand run ? string.Join(' ', run.Arguments) : (object)step));
        // With both flags false and no data root, the plan touches neither the data folder nor the
        // local group.
        Assert.DoesNotContain(InstallPlan.Uninstall(false, false, "/srv/programs", null), step => step is RemoveLocalGroup or RemoveDirectory);
    }

    [Fact]
    public void A_grant_adds_the_account_to_the_group_and_gives_it_the_jobs_folder()
    {
        // For one account SID the plan puts group membership second and the jobs folder's access
        // last, and every access entry in it names that same SID.
        var steps = InstallPlan.Grant("/srv/data", "S-1-5-21-1-2-3-1001", "/srv/jobs");
        Assert.Equal(new AddGroupMember("ZaldaRen Users", "S-1-5-21-1-2-3-1001"), steps[1]);
        var jobs = Assert.IsType<AddDirectoryAccess>(steps[^1]);
        Assert.Equal("/srv/jobs", jobs.Path);
        Assert.All(steps.OfType<AddDirectoryAccess>().SelectMany(step => step.Entries), entry => Assert.Equal("S-1-5-21-1-2-3-1001", entry.Identity));
    }
}
