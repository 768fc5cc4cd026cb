using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The <c>--peer-process</c> switch: an engine process that does nothing but stand as a peer for
/// another identity to query (the process <see cref="PeerQueryGrant"/> grants access to). It writes
/// its process id as one line on standard output and stays up until its standard input ends.
/// </summary>
internal static class PeerProcess
{
    internal const string Switch = "--peer-process";

    internal static bool IsRequested(string[] args) =>
        args.Length > 0 && args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase);

    internal static int Run(string[] args) => Run(args, Console.In, Console.Out, Console.Error);

    internal static int Run(string[] args, TextReader input, TextWriter output, TextWriter error)
    {
        if (args.Length != 1)
        {
            error.WriteLine("Usage: ZaldaRen.DocumentEngine.exe --peer-process");
            return 2;
        }
        output.WriteLine(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        output.Flush();
        while (input.ReadLine() != null) { }
        return 0;
    }
}
