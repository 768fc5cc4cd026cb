/*
 * Checks that UpdateApplier refuses updates without touching the running service. The fake
 * controller records each stop, start and version record, and the swap begins with 6.0.0 installed
 * and active. A correctly hashed package still fails because the test catalog is unsigned, and a
 * wrong SHA-256 or an older version is refused with its own message.
 */
using System.Security.Cryptography;
using ZaldaRen.Service;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Updater.Tests;

public class UpdateApplierTests
{
    private sealed class Service : IServiceController
    {
        public List<string> Done { get; } = [];
        public bool IsInstalled => true;
        public bool IsRunning => true;
        public void Stop(TimeSpan timeout) => Done.Add("stop");
        public void Start() => Done.Add("start");
        public CoordinatorAnswer? Answering(string dataRoot) => null;
        public void RecordVersion(string version) => Done.Add("record " + version);
    }

    private sealed class Events : IEventReporter
    {
        public List<string> Said { get; } = [];
        public void Information(string message) => Said.Add(message);
        public void Error(string message) => Said.Add(message);
    }

    [Fact]
    public void Apply_refuses_a_package_whose_signature_it_cannot_verify_and_leaves_the_service_alone()
    {
        var swap = new VersionSwap(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory(swap.PrepareStaging("6.0.0"));
        // The staged 6.0.0 gets a service.json before promotion, so the active version carries
        // settings.
        new ServiceSettings("/srv/data", new ChildCommand("node", [])).Save(Path.Combine(swap.StagingOf("6.0.0"), "service.json"));
        swap.Promote("6.0.0");
        swap.Activate("6.0.0");

        var resources = Release.Resources();
        // The file list must be in service-payload before Package runs, because Package catalogs
        // it.
        File.WriteAllBytes(Path.Combine(resources, "service-payload", ReleaseFileList.ListName), ReleaseFileList.FromResources(resources).ToBytes());
        var package = Release.Package(resources);
        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(package)));
        var service = new Service();
        var events = new Events();
        // ForThisBuild is the real verification, so the unsigned catalog cannot pass it.
        var applier = new UpdateApplier(swap, PackageVerification.ForThisBuild(), service, events);

        var result = applier.Apply(new UpdateRequest(Path.GetFullPath(package), sha, "6.1.0"));
        Assert.Equal(UpdateOutcome.Refused, result.Outcome);
        Assert.Contains("service-files.cat has no valid signature", result.Message);
        // Nothing was stopped, started or recorded, 6.0.0 is still installed and no 6.1.0 staging
        // folder is left.
        Assert.Empty(service.Done);
        Assert.Equal(new Version(6, 0, 0), swap.InstalledVersion());
        Assert.False(Directory.Exists(swap.StagingOf("6.1.0")));

        // These two messages take the place of the signature refusal, so the hash and the version
        // are checked before the signature.
        Assert.Contains("its SHA-256 is", applier.Apply(new UpdateRequest(Path.GetFullPath(package), new string('0', 64), "6.1.0")).Message);
        Assert.Contains("older than the installed 6.0.0", applier.Apply(new UpdateRequest(Path.GetFullPath(package), sha, "5.0.0")).Message);
    }
}
