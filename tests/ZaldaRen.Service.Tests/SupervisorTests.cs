/*
 * Runs Supervisor against in-memory fakes: the launcher hands out Child objects that announce
 * readiness at once, and each child's Exited task settles when it is sent the stop line,
 * terminated or crashed. The test crashes the first child, waits for a second start, stops the
 * supervisor and checks what the process-id callback saw.
 */
using ZaldaRen.Service;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service.Tests;

public class SupervisorTests
{
    /// <summary>
    /// Exited is a one-shot task: TrySetResult keeps only the first outcome, which is 0 for the
    /// stop line, 1 for Terminate and 3 for Crash, and every child reports id 42.
    /// </summary>
    private sealed class Child(Action<string> output) : IChild
    {
        private readonly TaskCompletionSource<int> exited = new();
        public int Id => 42;
        public Task<int> Exited => exited.Task;
        public void SendLine(string line) { if (line == Supervisor.StopLine) exited.TrySetResult(0); }
        public void Terminate() => exited.TrySetResult(1);
        public void Dispose() { }
        public void Say(string line) => output(line);
        public void Crash() => exited.TrySetResult(3);
    }

    private sealed class Launcher : IChildLauncher
    {
        public List<Child> Started { get; } = [];
        public IChild Start(ChildCommand command, Action<string> onOutputLine, Action<string> onErrorLine)
        {
            var child = new Child(onOutputLine);
            Started.Add(child);
            // Writing ReadyLine through the output callback before returning is what lets
            // StartAsync see the child as ready.
            child.Say(Supervisor.ReadyLine);
            return child;
        }
    }

    private sealed class Events : IEventReporter
    {
        public void Information(string message) { }
        public void Error(string message) { }
    }

    [Fact]
    public async Task The_run_verbs_supervisor_starts_the_child_starts_it_again_when_it_ends_and_stops_it_with_STOP()
    {
        var launcher = new Launcher();
        var pids = new List<int?>();
        // A restart delay that completes at once makes the restart immediate; the pid list is
        // locked on both write and read because the callback may run off the test's thread.
        var supervisor = new Supervisor(new ChildCommand("node", []), launcher, _ => { }, new Events(),
            new SupervisorOptions { RestartDelay = (_, _) => Task.CompletedTask }, pid => { lock (pids) pids.Add(pid); });
        Assert.True(await supervisor.StartAsync());
        launcher.Started[0].Crash();
        // Polls up to 100 times at 20 ms, about two seconds, for the restart to happen.
        for (var wait = 0; supervisor.Starts < 2 && wait < 100; wait++) await Task.Delay(20);
        Assert.Equal(2, supervisor.Starts);
        await supervisor.StopAsync();
        Assert.Equal(2, launcher.Started.Count);
        // 42 on each start and null on each exit give two start-end pairs, and STOP ends the
        // second child without a third launch.
        lock (pids) Assert.Equal([42, null, 42, null], pids);
    }
}
