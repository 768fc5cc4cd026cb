using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Asks a named pipe which process is serving it, for the audit of who asked the Document Engine to work.
/// </summary>
/// <remarks>
/// <c>GetNamedPipeServerProcessId</c> (<c>kernel32</c>) answers with the pid of the process serving the
/// pipe the client end is connected to.
/// </remarks>
internal static class PipeServerProcess
{
    /// <summary>The switch it answers to.</summary>
    internal const string Switch = "--pipe-server";

    private const string Usage = "Usage: ZaldaRen.DocumentEngine.exe --pipe-server <pipe name>";

    // CreateFileW's GENERIC_READ and OPEN_EXISTING.
    private const uint GenericRead = 0x80000000;
    private const uint OpenExisting = 3;

    // Win32's ERROR_FILE_NOT_FOUND: no pipe of that name exists.
    private const int ErrorFileNotFound = 2;

    // ERROR_PIPE_BUSY: every instance of it is connected to other clients just now.
    private const int ErrorPipeBusy = 231;

    /// <summary>
    /// Checks whether the arguments ask for this: the switch first.
    /// </summary>
    /// <param name="args">The command line.</param>
    internal static bool IsRequested(string[] args) =>
        args.Length > 0 && args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes the serving process's pid to the console output, or the error to the console error, and
    /// returns the exit code: 0 the process was named, 2 the arguments did not name a pipe, 3 it was not
    /// possible to say which process serves it.
    /// </summary>
    /// <param name="args">The arguments, <see cref="Switch"/> first.</param>
    internal static int Run(string[] args) => Run(args, Console.Out, Console.Error);

    /// <summary>
    /// Writes the pid to <paramref name="output"/>, and the error to <paramref name="error"/>, and
    /// returns the exit code. See <see cref="Run(string[])"/> for the exit codes.
    /// </summary>
    /// <param name="args">The arguments, <see cref="Switch"/> first.</param>
    /// <param name="output">Standard output of this process.</param>
    /// <param name="error">Standard error of this process.</param>
    internal static int Run(string[] args, TextWriter output, TextWriter error)
    {
        // The length check comes first so args[1] exists. Restricting the name keeps it from
        // leaving the \\.\pipe\ namespace, for example through a backslash.
        if (args.Length != 2 || !IsPipeName(args[1]) || !IsRequested(args))
        {
            error.WriteLine(Usage);
            return 2;
        }

        // The whole wait for a busy pipe is bounded at five seconds.
        int? pid = ServerProcessId(args[1], TimeSpan.FromSeconds(5), out string? problem);
        if (pid is null)
        {
            error.WriteLine(problem);
            return 3;
        }

        // One line of JSON: {"pid":<number>}.
        output.WriteLine(JsonSerializer.Serialize(new { pid }));
        // Flushed so the line reaches a redirected output before the process exits.
        output.Flush();
        return 0;
    }

    /// <summary>
    /// Checks whether the text is an acceptable pipe name: 1 to 200 characters, each an ASCII letter
    /// or digit, <c>-</c>, <c>.</c> or <c>_</c> (without the <c>\\.\pipe\</c> prefix).
    /// </summary>
    /// <param name="name">The text as it arrived.</param>
    internal static bool IsPipeName(string name) =>
        name.Length is > 0 and <= 200
        && name.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

    /// <summary>
    /// The pid of whatever is serving the named pipe. While every instance of the pipe is busy it is
    /// waited for, up to <paramref name="wait"/>.
    /// </summary>
    /// <param name="name">A pipe name (no <c>\\.\pipe\</c>).</param>
    /// <param name="wait">How long to wait for the pipe to come free.</param>
    /// <param name="problem">The reason none was named, for an operator.</param>
    /// <returns>The pid, or none (with <paramref name="problem"/> said).</returns>
    internal static int? ServerProcessId(string name, TimeSpan wait, out string? problem)
    {
        string pipe = @"\\.\pipe\" + name;
        // UTC, so time-zone or daylight-saving changes do not move the deadline.
        DateTime deadline = DateTime.UtcNow + wait;
        while (true)
        {
            using SafeFileHandle handle = CreateFileW(pipe, GenericRead, 0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                // Only a busy pipe is retried. Once the deadline has passed, busy is reported like
                // any other open error, with 231 as the number.
                if (error == ErrorPipeBusy && DateTime.UtcNow < deadline)
                {
                    // The result is ignored; the next CreateFileW decides. Each pass can run up to
                    // 250 ms past the deadline.
                    WaitNamedPipeW(pipe, 250);
                    continue;
                }

                // Any error other than "not found" is reported with its Win32 number.
                problem = error == ErrorFileNotFound
                    ? $"No pipe named {name} exists."
                    : $"The pipe {name} could not be opened (error {error}).";
                return null;
            }

            // The pid comes from the instance this handle is connected to.
            if (!GetNamedPipeServerProcessId(handle, out uint processId))
            {
                problem = $"The pipe {name} did not say which process serves it (error {Marshal.GetLastWin32Error()}).";
                return null;
            }

            problem = "";
            return (int)processId;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WaitNamedPipeW(string name, uint timeout);

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CreateFileW", CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafeFileHandle pipe, out uint processId);
}
