namespace ZaldaRen.Service
{
    using System.Reflection;
    using System.ServiceProcess;

    /// <summary>
    /// Keeps every produced part reporting its version: once after the service
    /// starts and once every six hours, so a part left behind by a version
    /// update, a half-finished install, or a stray program file is found and
    /// recorded in the data folder.
    /// <para>
    /// The support agent is the one program here the updater is asked about on
    /// every check: an agent that is missing while Support access is on is
    /// installed again by the updater, and an agent that is not this version's
    /// copy is replaced by it. The report says what it did, or why it has not.
    /// </para>
    /// <para>
    /// It never installs, replaces or deletes a file: it looks, records what it
    /// sees, and steers the updater, the one program that does.
    /// </para>
    /// </summary>
    internal static class PartsCheck
    {
        /// <summary>
        /// The pause between parts checks while the service runs, so a part left behind
        /// by a half-finished install is found within a few hours. Checking whenever the
        /// service reads its own settings (every few seconds) would rescan a whole machine's
        /// worth of files each time for what can only change with installs and updates.
        /// </summary>
        internal static readonly TimeSpan Interval = TimeSpan.FromHours(6);

        /// <summary>
        /// How long the updater is given to replace or reinstall the support agent: its
        /// install run's own wait, and a minute more.
        /// </summary>
        internal static readonly TimeSpan ReplaceWait =
            SupportServiceInstall.InstallWait + TimeSpan.FromMinutes(1);

        /// <summary>
        /// How often the installed support agent's file is looked at between checks, so a
        /// change to it brings the next check forward.
        /// </summary>
        internal static readonly TimeSpan AgentLook = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The pause before the first check again while the support agent is missing or
        /// not this version's copy.
        /// </summary>
        internal static readonly TimeSpan RetryFirst = TimeSpan.FromMinutes(2);

        /// <summary>The longest the pause before another look at a support agent grows to.</summary>
        internal static readonly TimeSpan RetryMax = TimeSpan.FromMinutes(10);

        /// <summary>The asynchronous loop, with its waits swapped in by the tests.</summary>
        /// <param name="DataRoot">Where the report is recorded: the data folder.</param>
        /// <param name="VersionFolder">The product's version folder - the programs it reports.</param>
        /// <param name="InstallRoot">The machine's install root - its support folder.</param>
        /// <param name="InstalledSupportProgram">Where the machine's installed support agent is.</param>
        /// <param name="UpdaterState">The state of the ZaldaRen Updater service, for the repairs.</param>
        /// <param name="StartUpdater">Starts the ZaldaRen Updater service.</param>
        /// <param name="EndIdleUpdater">
        /// Ends the updater's idle wait; used only on the first check after the start.
        /// </param>
        /// <param name="Information">Writes a line the service records.</param>
        /// <param name="Warning">Writes a line a fleet alert here watches for.</param>
        /// <param name="UpdaterWait">
        /// How long the updater is given to bring a mismatched support agent back into step.
        /// </param>
        /// <param name="Poll">How often the updater's answer is looked for.</param>
        /// <param name="ReplaceWait">
        /// How long the updater is given to replace or reinstall the support agent.
        /// </param>
        /// <param name="Clock">When answers are stamped for the record; the real clock if null.</param>
        /// <param name="SupportMissing">The reason the support agent is missing, if it is, taken fresh
        /// whenever it is needed; a reason that cannot be read counts as none. Null means the agent is
        /// never taken as missing.</param>
        /// <param name="RetryFirst">
        /// The pause before the first check again while the support agent is not in step;
        /// <see cref="PartsCheck.RetryFirst"/> if null.
        /// </param>
        /// <param name="RetryMax">The longest that pause grows to; <see cref="PartsCheck.RetryMax"/> if null.</param>
        internal sealed record Inputs(
            string DataRoot,
            string VersionFolder,
            string InstallRoot,
            string InstalledSupportProgram,
            Func<ServiceControllerStatus?> UpdaterState,
            Action StartUpdater,
            Func<Task<bool>> EndIdleUpdater,
            Action<string> Information,
            Action<string> Warning,
            TimeSpan UpdaterWait,
            TimeSpan Poll,
            TimeSpan ReplaceWait,
            Func<DateTimeOffset>? Clock = null,
            Func<string?>? SupportMissing = null,
            TimeSpan? RetryFirst = null,
            TimeSpan? RetryMax = null);

        /// <summary>
        /// The running version: this assembly's informational version, or, for a build
        /// that left none, its assembly version, and "0.0.0" when neither is there.
        /// </summary>
        internal static string OwnVersion =>
            typeof(PartsCheck).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? typeof(PartsCheck).Assembly.GetName().Version?.ToString()
                ?? "0.0.0";

        /// <summary>
        /// The two places the loop needs, from the base directory the service runs in: the
        /// version folder is this service's own folder, and the data folder is the version
        /// folder's parent.
        /// </summary>
        internal static (string Version, string Data) Folders(string baseDirectory)
        {
            // The trailing separator is cut first, or GetDirectoryName would return the same
            // folder instead of its parent. For example, "C:\P\1.2\" gives the version folder
            // "C:\P\1.2" and the data folder "C:\P". A root directory has no parent, so both
            // places are then that root.
            var version = Path.TrimEndingDirectorySeparator(baseDirectory);
            return (version, Path.GetDirectoryName(version) ?? version);
        }

        /// <summary>
        /// The pause before the next check: the normal six-hour interval while the
        /// support agent is in step, and otherwise a pause that starts at
        /// <paramref name="first"/> and doubles for every check in a row that ended
        /// with the agent still missing or mismatched, up to <paramref name="most"/>.
        /// </summary>
        /// <param name="failures">
        /// How many checks in a row ended with the support agent not in step.
        /// </param>
        /// <param name="first">The pause before the first retry.</param>
        /// <param name="most">The longest pause the doubling can reach.</param>
        internal static TimeSpan NextWait(PartsReport report, int failures, TimeSpan first, TimeSpan most)
        {
            // A count of zero, or a report whose agent is in step, always gets the full six-hour
            // interval.
            if (failures <= 0 || !SupportAgentNotInStep(report))
            {
                return Interval;
            }

            var wait = first;
            // Doubling stops once the pause reaches the cap, so any count of failures, however
            // large, loops at most a few times and cannot overflow. With a 2-minute first pause
            // and a 10-minute cap, one failure waits 2 minutes, two wait 4, three wait 8, and four
            // or more wait 10.
            for (var taken = 1; taken < failures && wait < most; taken++)
            {
                wait += wait;
            }

            return wait < most ? wait : most;
        }

        /// <summary>True when the support agent is missing or mismatched.</summary>
        internal static bool SupportAgentNotInStep(PartsReport report) =>
            report.Parts.Any(part => part.Part == "support agent"
                && part.State is "missing" or "out-of-step");

        internal static async Task RunAsync(Inputs inputs, CancellationToken stop)
        {
            var notKnownFailures = 0;
            var atStart = true;
            while (!stop.IsCancellationRequested)
            {
                PartsReport report;
                try
                {
                    // A stop during a check, including during the updater waits, ends the loop
                    // without recording anything further.
                    report = await CheckOnceAsync(inputs, atStart, stop);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // The count goes up only for checks that end with the agent still not in step, and
                // any check that finds it in step sets it back to zero.
                notKnownFailures = SupportAgentNotInStep(report) ? notKnownFailures + 1 : 0;
                var wait = NextWait(
                    report, notKnownFailures, inputs.RetryFirst ?? RetryFirst, inputs.RetryMax ?? RetryMax);
                try
                {
                    // The installed agent is looked at between the checks, at most once a
                    // minute, so a change to it brings the next check forward instead of
                    // waiting out the whole pause.
                    await WaitForNextAsync(inputs.InstalledSupportProgram, wait, wait < AgentLook ? wait : AgentLook, stop);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // Only the first check after the start ends the updater's idle wait; every later
                // check passes none.
                atStart = false;
            }
        }

        /// <summary>
        /// Waits for the next check, but no longer than until the installed support agent is seen
        /// changed: seen once, then again every <paramref name="look"/> until at most
        /// <paramref name="interval"/> has passed. True when a change ended the wait early.
        /// </summary>
        internal static async Task<bool> WaitForNextAsync(
            string installedAgent, TimeSpan interval, TimeSpan look, CancellationToken stop)
        {
            // The stamp is taken once, before the wait, so any change later in the wait counts,
            // even one that is later undone.
            var stamp = StampOf(installedAgent);
            var deadline = DateTimeOffset.UtcNow + interval;
            TimeSpan remaining;
            while ((remaining = deadline - DateTimeOffset.UtcNow) > TimeSpan.Zero)
            {
                // Each sleep is cut to what is left before the deadline, so the wait never runs
                // past the interval by more than one look.
                await Task.Delay(remaining < look ? remaining : look, stop);
                if (StampOf(installedAgent) != stamp)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A file's (Exists, Length, LastWriteTimeUtc); a file that cannot be read gets a stamp of its own.</summary>
        private static (bool Exists, long Length, DateTime Written) StampOf(string path)
        {
            try
            {
                var file = new FileInfo(path);
                return file.Exists ? (true, file.Length, file.LastWriteTimeUtc) : (false, 0, default);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A length of -1 keeps an unreadable file apart from an absent one (length 0). A
                // read failure therefore counts as a change and ends the wait early.
                return (false, -1, default);
            }
        }

        /// <summary>
        /// Reads the parts, asks the updater to bring the support agent into step and
        /// waits for it, records the report once more, and returns it. At start the
        /// updater's idle wait is ended first.
        /// </summary>
        internal static async Task<PartsReport> CheckOnceAsync(
            Inputs inputs, bool atStart, CancellationToken stop = default)
        {
            var clock = inputs.Clock ?? (() => DateTimeOffset.UtcNow);

            string? MissingReason()
            {
                try
                {
                    return inputs.SupportMissing?.Invoke();
                }
                catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
                {
                    // A reason that cannot be read is taken as none, so a read failure never sends
                    // the updater to reinstall the agent.
                    return null;
                }
            }

            // The reason is read once here and decides which repair is asked for and which
            // sentences are written. Later reads are taken fresh.
            var missing = MissingReason();
            var report = ProductParts.Read(
                inputs.VersionFolder, inputs.InstalledSupportProgram, inputs.InstallRoot,
                OwnVersion, clock(), null, missing is null
                    ? null
                    : missing + "; the updater is installing it again as support on does");
            // The first finding is recorded before the updater is asked, so it stays in the data
            // folder even if the updater waits run long or the service stops.
            var foundOutOfStep = report.OutOfStep;
            if (foundOutOfStep is not null)
            {
                Record(inputs, report with { Found = new PartsFound(foundOutOfStep, report.CheckedAt, null) });
            }

            var repairs = new List<string>();
            var installedAgent = SupportServiceInstall.Program(inputs.VersionFolder);
            var outcome = await SupportServiceCatchUp.AskUpdaterAsync(
                installedAgent, inputs.InstalledSupportProgram, ServiceHost.ServiceState.LogFolder(inputs.DataRoot),
                inputs.UpdaterState, inputs.StartUpdater, inputs.Information,
                inputs.UpdaterWait, inputs.Poll, stop,
                atStart ? inputs.EndIdleUpdater : null,
                atStart ? SupportServiceCatchUp.EndIdleFor : TimeSpan.Zero,
                missing is null ? null : () => MissingReason() is not null);
            switch (outcome)
            {
                case SupportServiceCatchUp.Outcome.Asked:
                    if (missing is null)
                    {
                        // Success here means the installed copy no longer differs from this
                        // version's copy, as the poll sees it.
                        var replaced = await ReplacedAsync(
                            installedAgent, inputs.InstalledSupportProgram,
                            inputs.ReplaceWait, inputs.Poll, stop);
                        repairs.Add(replaced
                            ? "The support agent was replaced with this version's copy by the updater, keeping its enrollment."
                            : $"The updater was asked to replace the support agent and had not after {inputs.ReplaceWait.TotalMinutes:0} minutes; the Application log (source ZaldaRen) says why, and the next check asks again.");
                    }
                    else
                    {
                        // A reinstall is taken as done once no missing reason is read any more.
                        var repaired = await UntilAsync(
                            () => MissingReason() is null,
                            inputs.ReplaceWait, inputs.Poll, stop);
                        repairs.Add(repaired
                            ? "The support agent was missing while Support access is on; the updater installed it again as support on does."
                            : $"The support agent is missing while Support access is on; the updater was asked to install it again and had not after {inputs.ReplaceWait.TotalMinutes:0} minutes; the Application log (source ZaldaRen) says why, and the next check asks again.");
                    }
                    break;
                case SupportServiceCatchUp.Outcome.AskedBefore:
                    repairs.Add(
                        $"The updater was asked 3 times to {(missing is null ? "replace the support agent and it is still not this version's copy" : "install the missing support agent again and it is still missing")}; run \"ZaldaRen.Service.exe support on\" as an administrator to install it.");
                    break;
                case SupportServiceCatchUp.Outcome.UpdaterBusy:
                case SupportServiceCatchUp.Outcome.Failed:
                    repairs.Add(
                        $"The support agent could not be {(missing is null ? "replaced" : "installed again")} yet (the Application log says why); the next check tries again.");
                    break;
            }

            // The parts are read again after the updater has had its turn, so the recorded report
            // shows the state as it stands now.
            var result = ProductParts.Read(
                inputs.VersionFolder, inputs.InstalledSupportProgram, inputs.InstallRoot,
                OwnVersion, clock(), repairs, MissingReason());
            // Parts other than the support agent are never repaired by this check; the report only
            // says how they are put back.
            if (result.Parts.Any(part => part.Part != "support agent"
                && part.State is "out-of-step" or "missing"))
            {
                result = result with { Repairs = [.. result.Repairs,
                    "The version folder's own programs are laid out by the updater: the next update, or the install run again, replaces them."] };
            }
            if (foundOutOfStep is not null)
            {
                result = result with
                {
                    Found = new PartsFound(
                        foundOutOfStep, report.CheckedAt,
                        result.OutOfStep is null ? (DateTimeOffset?)result.CheckedAt : null)
                };
            }

            Record(inputs, result);
            var sentence = result.Found is { } found ? $" {found.Sentence()}" : "";
            if (result.OutOfStep is { } outOfStep)
            {
                // Anything still out of step goes to the warning line, together with every repair
                // sentence, including the one added for the version folder.
                inputs.Warning($"ZaldaRen {result.ProductVersion}: {outOfStep}.{(result.Repairs.Count == 0 ? "" : $" {string.Join(" ", result.Repairs)}")}");
            }
            else if (result.Found is not null || repairs.Count > 0)
            {
                // A check with nothing found and no repairs writes no line at all.
                inputs.Information($"ZaldaRen {result.ProductVersion}: every part is on it.{sentence}{(repairs.Count == 0 ? "" : $" {string.Join(" ", repairs)}")}");
            }

            return result;
        }

        /// <summary>
        /// Records a report in the data folder; a file that cannot be written is warned
        /// about and left to the next check.
        /// </summary>
        private static void Record(Inputs inputs, PartsReport report)
        {
            try
            {
                report.Write(inputs.DataRoot);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                // A report that cannot be written only warns; the next check writes it again.
                inputs.Warning($"ZaldaRen's parts could not be recorded in {PartsReport.PathIn(inputs.DataRoot)} ({failure.Message}).");
            }
        }

        private static async Task<bool> UntilAsync(
            Func<bool> done, TimeSpan wait, TimeSpan poll, CancellationToken stop)
        {
            var deadline = DateTimeOffset.UtcNow + wait;
            while (true)
            {
                // The condition is tested before the deadline, so even a zero wait looks once. A
                // stop during the delay throws out to the caller.
                if (done())
                {
                    return true;
                }
                if (DateTimeOffset.UtcNow >= deadline)
                {
                    return false;
                }

                await Task.Delay(poll, stop);
            }
        }

        /// <summary>Waits until the installed support agent no longer differs from this version's copy, or the wait is over.</summary>
        private static async Task<bool> ReplacedAsync(
            string program, string installed, TimeSpan wait, TimeSpan poll, CancellationToken stop)
        {
            var deadline = DateTimeOffset.UtcNow + wait;
            while (true)
            {
                // This is tested before the deadline as well, so an agent already replaced returns
                // true at once.
                if (!SupportServiceInstall.InstalledDiffers(program, installed))
                {
                    return true;
                }
                if (DateTimeOffset.UtcNow >= deadline)
                {
                    return false;
                }

                await Task.Delay(poll, stop);
            }
        }
    }
}
