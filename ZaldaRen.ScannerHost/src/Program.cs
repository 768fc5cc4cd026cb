/*
 * Command-line entry point for the scan host, with two modes: list TWAIN sources, or acquire pages
 * from a named source into a directory. Protocol output goes to standard output as one JSON line
 * per write, and diagnostics go to standard error. During an acquire, a background thread watches
 * standard input, but only when it is a pipe, and cancels the scan when it reads a "cancel" line
 * or reaches end of input. The exit code is 0 for a completed run, 1 when the acquire call throws,
 * and 2 for unrecognised arguments.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ZaldaRen.ScannerHost.Twain.Native;
using ZaldaRen.ScannerHost.Twain.Session;

namespace ZaldaRen.ScannerHost;

internal static class Program
{
    private const int StdInputHandle = -10;
    private const uint FileTypePipe = 3;

    private static readonly object Gate = new object();

    /// <summary>
    /// UTF-8 without a byte-order mark, with "\n" endings and AutoFlush, so each JSON line reaches
    /// the reading process as soon as it is written.
    /// </summary>
    private static readonly TextWriter Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
    {
        AutoFlush = true,
        NewLine = "\n",
    };

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GetStdHandle(int handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetFileType(nint file);

    [STAThread]
    private static int Main(string[] args)
    {
        // The host builds its manager through Open, sends protocol events through Write and sends
        // notes to standard error.
        var host = new ScanHost(Open, Write, line => Console.Error.WriteLine(line));

        if (args.Length == 1 && args[0].Equals("--list", StringComparison.OrdinalIgnoreCase))
        {
            Write(ScanHost.Serialize(host.List()));
            return 0;
        }

        if (args.Length == 3 && args[0].Equals("--acquire", StringComparison.OrdinalIgnoreCase))
        {
            using (var cancel = new CancellationTokenSource())
            {
                ListenForCancel(cancel);
                ScannerAcquireResult result;
                try
                {
                    result = host.Acquire(args[1], args[2], cancel.Token);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("acquire failed outside the scan: " + e.GetType().Name);
                    // Even when Acquire throws, a Failed result object is still written, so the
                    // reader gets a final JSON line before exit code 1.
                    Write(ScanHost.Serialize(new ScannerAcquireResult(false, Array.Empty<string>(), ScanOutcomes.Message(ScanOutcome.Failed, args[1]), ScanOutcomes.Wire(ScanOutcome.Failed), 0, "host failure (" + e.GetType().Name + ")")));
                    return 1;
                }

                Write(ScanHost.Serialize(result));
                return 0;
            }
        }

        Console.Error.WriteLine("Usage: ZaldaRen.ScannerHost --list | --acquire <source> <directory>");
        return 2;
    }

    private static IDsm Open()
    {
        IDsm dsm = NativeManager.Open(line => Console.Error.WriteLine(line), out string manager);
        Console.Error.WriteLine($"host {IntPtr.Size * 8}-bit, manager {manager ?? "none"}");
        return dsm;
    }

    private static void ListenForCancel(CancellationTokenSource cancel)
    {
        // When standard input is a console or a file rather than a pipe, no listener starts and
        // the scan cannot be cancelled from outside.
        if (GetFileType(GetStdHandle(StdInputHandle)) != FileTypePipe)
        {
            return;
        }

        new Thread(() =>
        {
            try
            {
                string line;
                // Lines other than "cancel" are ignored. A null read at end of the pipe also ends
                // the loop, so closing the pipe cancels the scan too.
                while ((line = Console.In.ReadLine()) != null && line.Trim() != "cancel")
                {
                }
            }
            catch (IOException)
            {
            }

            try
            {
                // Main disposes the token source once Acquire returns, so a late line can arrive
                // after disposal; that exception is swallowed.
                cancel.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        })
        {
            // A background thread, so a listener still blocked in ReadLine does not keep the
            // process alive after Main returns.
            IsBackground = true,
            Name = "cancel listener",
        }.Start();
    }

    private static void Write(string line)
    {
        // Serialises writers so that concurrent callers cannot interleave partial lines.
        lock (Gate)
        {
            Out.WriteLine(line);
        }
    }
}
