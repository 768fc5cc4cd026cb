using System.Diagnostics;
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Starts this program's <see cref="ResponsivenessProbe"/> as a child and hands the processor
/// ceiling its readings: <see cref="Want"/> switches the probe, <see cref="Take"/> gives the newest
/// reading since the last take, or a silent one when the probe has written nothing for a while
/// it was wanted.
/// </summary>
internal sealed class ResponsivenessProbeClient : IDisposable
{
    /// <summary>A wanted probe quiet this long is reported silent: the machine is stuck.</summary>
    private static readonly TimeSpan SilentAfter = TimeSpan.FromSeconds(3);

    private readonly Process _process;
    private readonly Stopwatch _sinceLine = Stopwatch.StartNew();
    private readonly object _sync = new();
    private ResponsivenessReading? _latest;
    private bool _wanted;

    private ResponsivenessProbeClient(Process process)
    {
        _process = process;
        _process.OutputDataReceived += (_, line) =>
        {
            if (line.Data is null || !double.TryParse(line.Data, NumberStyles.Float, CultureInfo.InvariantCulture, out var wake))
                return;
            lock (_sync) { _latest = new ResponsivenessReading(wake, null, null); _sinceLine.Restart(); }
        };
        _process.BeginOutputReadLine();
    }

    /// <summary>Starts the probe; null when it cannot be started.</summary>
    internal static ResponsivenessProbeClient? Start()
    {
        var executable = EngineHostDefaults.WorkerExecutable?.Invoke() ?? Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable) || !File.Exists(executable))
            return null;
        try
        {
            var startInfo = new ProcessStartInfo(executable, ResponsivenessProbe.Switch)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            return Process.Start(startInfo) is { } process ? new ResponsivenessProbeClient(process) : null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException
            or InvalidOperationException)
        {
            EngineLog.Write($"The responsiveness probe could not start ({EngineLogTerm.Kind(exception)}).");
            return null;
        }
    }

    internal void Want(bool wanted)
    {
        lock (_sync)
        {
            if (wanted == _wanted) return;
            _wanted = wanted;
            _sinceLine.Restart();
        }
        try { _process.StandardInput.WriteLine(wanted ? "on" : "off"); _process.StandardInput.Flush(); }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
    }

    internal ResponsivenessReading? Take()
    {
        lock (_sync)
        {
            var reading = _latest;
            _latest = null;
            if (reading is null && _wanted && _sinceLine.Elapsed >= SilentAfter)
                return new ResponsivenessReading(null, null, null, Silent: true);
            return reading;
        }
    }

    public void Dispose()
    {
        try { _process.StandardInput.Close(); } catch (IOException) { }
        try { if (!_process.WaitForExit(2000)) _process.Kill(); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
