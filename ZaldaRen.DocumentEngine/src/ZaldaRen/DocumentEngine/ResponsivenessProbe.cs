using System.Diagnostics;
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The <c>--responsiveness-probe</c> switch: a small process of its own that measures how late the
/// machine wakes a sleeping thread, once a second while measuring is wanted, and writes each reading
/// as one line on standard output. A line "on" or "off" on standard input switches measuring; the
/// probe ends when its input ends. Only the wake timing is measured; the other figures stay unread.
/// </summary>
internal static class ResponsivenessProbe
{
    internal const string Switch = "--responsiveness-probe";

    /// <summary>The sleep whose overshoot is the wake timing.</summary>
    private const int SleepMilliseconds = 10;

    internal static bool IsRequested(string[] args) =>
        args.Length > 0 && args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase);

    internal static int Run() => Run(Console.In, Console.Out);

    internal static int Run(TextReader input, TextWriter output)
    {
        var wanted = 0;
        var ended = 0;
        var reader = new Thread(() =>
        {
            string? line;
            while ((line = input.ReadLine()) != null)
                Volatile.Write(ref wanted, line.Trim() == "on" ? 1 : line.Trim() == "off" ? 0 : Volatile.Read(ref wanted));
            Volatile.Write(ref ended, 1);
        }) { IsBackground = true, Name = "Responsiveness probe input" };
        reader.Start();
        while (Volatile.Read(ref ended) == 0)
        {
            if (Volatile.Read(ref wanted) == 0) { Thread.Sleep(200); continue; }
            // The worst overshoot of ten short sleeps is the reading: a busy machine wakes late.
            double worst = 0;
            for (int i = 0; i < 10; i++)
            {
                var clock = Stopwatch.StartNew();
                Thread.Sleep(SleepMilliseconds);
                worst = Math.Max(worst, clock.Elapsed.TotalMilliseconds - SleepMilliseconds);
            }
            output.WriteLine(Math.Round(worst, 2).ToString(CultureInfo.InvariantCulture));
            output.Flush();
            Thread.Sleep(1000 - 10 * SleepMilliseconds);
        }
        return 0;
    }
}
