/*
 * Runs the service executable's verbs in process by invoking its private Main with redirected
 * console streams, then reads the JSON object that each verb writes as its last output line. The
 * checks cover exit codes: 0 for where and status, 6 when a folder check fails, 2 with the usage
 * text for a bad command line, and 5 when an administrator verb runs without elevation.
 */
using System.Reflection;
using System.Text.Json;
using ZaldaRen.Service;

namespace ZaldaRen.Service.Tests;

/// <summary>The verbs, run through the program's own Main.</summary>
public class ServiceProgramTests
{
    internal static (int Code, string Out, string Error) Run(Type program, params string[] args)
    {
        // Console streams are process-wide, so runs that take this same lock cannot capture each
        // other's text; the finally restores the real streams even when Main throws.
        lock (typeof(Console))
        {
            var (stdout, stderr) = (Console.Out, Console.Error);
            var (output, error) = (new StringWriter(), new StringWriter());
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                // Main is found by reflection because it is not public, and it must be static and
                // return Task<int>; the task is waited on synchronously, so the captured text is
                // complete when the writers are read.
                var main = program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
                return (((Task<int>)main.Invoke(null, [args])!).GetAwaiter().GetResult(), output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }
    }

    /// <summary>
    /// Trim drops the trailing newline, so the last element of the split is the final printed line
    /// and not an empty string.
    /// </summary>
    private static JsonElement Line(string output) => JsonDocument.Parse(output.Trim().Split('\n')[^1]).RootElement;

    [Fact]
    public void Where_says_the_named_roots_and_else_the_machine_records()
    {
        // With both roots on the command line, the reply names them and says they came from the
        // command line.
        var (code, output, _) = Run(typeof(ServiceProgram), "where", "--data-root", "/srv/zr-data", "--install-root", "/srv/zr-programs");
        Assert.Equal(0, code);
        Assert.Equal("/srv/zr-data", Line(output).GetProperty("dataRoot").GetString());
        Assert.Contains("(from the command line)", Line(output).GetProperty("message").GetString());

        // The temporary folder mimics a registry path ending in the service's Parameters key,
        // whose values.json holds the recorded roots and version; the environment variable makes
        // where read this record instead.
        var record = Directory.CreateTempSubdirectory().FullName;
        var key = Directory.CreateDirectory(Path.Combine(record, "SYSTEM", "CurrentControlSet", "Services", "ZaldaRen", "Parameters")).FullName;
        File.WriteAllText(Path.Combine(key, "values.json"), """{"DataRoot":"/srv/d","InstallRoot":"/srv/i","Version":"6.0.0"}""");
        Environment.SetEnvironmentVariable("ZALDAREN_MACHINE_RECORD", record);
        try
        {
            (code, output, _) = Run(typeof(ServiceProgram), "where");
        }
        finally
        {
            // Clearing the variable in finally keeps later runs in this process from seeing the
            // fake record.
            Environment.SetEnvironmentVariable("ZALDAREN_MACHINE_RECORD", null);
        }
        Assert.Equal(0, code);
        Assert.Equal("Data: /srv/d (from the machine record). Programs: /srv/i (from the machine record).", Line(output).GetProperty("message").GetString());
    }

    [Fact]
    public void Status_reports_a_service_that_is_not_installed()
    {
        var (code, output, _) = Run(typeof(ServiceProgram), "status");
        Assert.Equal(0, code);
        Assert.False(Line(output).GetProperty("installed").GetBoolean());
    }

    [Fact]
    public void Folders_check_says_why_of_each_folder_and_refuses_with_six()
    {
        // A random name under the temp folder gives a folder that does not exist.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var (code, output, _) = Run(typeof(ServiceProgram), "folders", "check", "--folder", missing);
        // Six is the exit code for an unreachable folder, and each reach entry carries a reachable
        // flag and a reason.
        Assert.Equal(6, code);
        var reach = Line(output).GetProperty("reaches")[0];
        Assert.False(reach.GetProperty("reachable").GetBoolean());
        Assert.Equal("it is not there", reach.GetProperty("why").GetString());
    }

    /// <summary>
    /// An unknown verb, an unknown option and an option missing its value all count as a wrong
    /// command.
    /// </summary>
    [Theory]
    [InlineData("frobnicate")]
    [InlineData("status", "--extra")]
    [InlineData("hand-in", "open", "--user")]
    public void A_wrong_command_gives_the_usage_and_two(params string[] args)
    {
        var (code, _, error) = Run(typeof(ServiceProgram), args);
        Assert.Equal(2, code);
        Assert.StartsWith("Usage: ZaldaRen.Service.exe install", error);
    }

    /// <summary>
    /// Each case carries its required options, as the hand-in case shows by passing parsing once
    /// --user has a value, and every one must exit with 5 and report ok as false.
    /// </summary>
    [Theory]
    [InlineData("install", "--payload", "/tmp/p", "--version", "6.1.0")]
    [InlineData("grant", "--user", "S-1-5-21-1-2-3-1001")]
    [InlineData("uninstall")]
    [InlineData("support", "on")]
    [InlineData("hand-in", "open", "--user", "S-1-5-21-1-2-3-1001")]
    [InlineData("hand-out", "close", "--user", "S-1-5-21-1-2-3-1001")]
    public void Administrator_verbs_refuse_without_elevation_with_five(params string[] args)
    {
        var (code, output, _) = Run(typeof(ServiceProgram), args);
        Assert.Equal(5, code);
        Assert.False(Line(output).GetProperty("ok").GetBoolean());
    }
}
