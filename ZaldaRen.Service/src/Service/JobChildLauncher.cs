using System.Diagnostics;
using System.Text;

namespace ZaldaRen.Service;

/// <summary>
/// Starts children inside a Job Object with kill-on-close.
/// </summary>
internal sealed class JobChildLauncher : IChildLauncher
{
    public IChild Start(ChildCommand command, Action<string> onOutputLine, Action<string> onErrorLine)
    {
        // Children write UTF-8, which the system code page would garble.
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        var startInfo = new ProcessStartInfo(command.FileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = utf8,
            StandardOutputEncoding = utf8,
            StandardErrorEncoding = utf8,
            WorkingDirectory = command.WorkingDirectory ?? ""
        };
        foreach (var argument in command.Arguments)
            startInfo.ArgumentList.Add(argument);

        // Continuations run asynchronously, so awaiting Exited never runs caller code on the
        // process event thread.
        var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.Exited += (_, _) => exited.TrySetResult(process.ExitCode);
        process.OutputDataReceived += (_, line) => { if (line.Data is { } text) onOutputLine(text); };
        process.ErrorDataReceived += (_, line) => { if (line.Data is { } text) onErrorLine(text); };

        // The job exists before the process starts, so a failure to assign can still dispose it.
        var job = JobObject.CreateKillOnClose();
        try
        {
            process.Start();
            // Between Start and Assign the child is not yet in the job; that is why a failure here
            // kills the whole tree by hand.
            job.Assign(process);
        }
        catch
        {
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // The process never started or is already gone.
            }

            job.Dispose();
            process.Dispose();
            throw;
        }

        // Reading starts only after the child is in the job, so no output is handled for a child
        // that is about to be killed.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return new JobChild(process, job, exited.Task);
    }

    /// <summary>
    /// One started child and the job that holds it.
    /// </summary>
    private sealed class JobChild : IChild, IDisposable
    {
        private readonly Process process;
        private readonly JobObject job;

        public JobChild(Process process, JobObject job, Task<int> exited)
        {
            this.process = process;
            this.job = job;
            Exited = exited;
            // The Id is kept because reading it after the process is disposed would throw.
            Id = this.process.Id;
        }

        public int Id { get; }

        public Task<int> Exited { get; }

        public void SendLine(string line)
        {
            try
            {
                process.StandardInput.WriteLine(line);
                process.StandardInput.Flush();
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
                // A child that has already gone cannot be told anything.
            }
        }

        public void Terminate() => job.Terminate();

        public void Dispose()
        {
            // Closing the job is what stops the tree, so a forgotten child cannot outlive the
            // service that started it.
            job.Terminate();
            // The process is disposed last, after the job has stopped it.
            job.Dispose();
            process.Dispose();
        }
    }
}
