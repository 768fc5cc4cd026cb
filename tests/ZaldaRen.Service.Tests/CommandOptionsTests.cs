/*
 * Parses arguments against a list of switches and a list of value-taking options, then reads them
 * back with Has, Required and Optional. "--VERSION" is read back as "--version". An unknown name,
 * a missing value, a value that is itself an option, and a name given twice each throw
 * ArgumentException.
 */
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Service.Tests;

public class CommandOptionsTests
{
    [Fact]
    public void Switches_and_values_are_read_and_what_is_not_asked_for_is_refused()
    {
        var options = CommandOptions.Parse(["--no-start", "--data-root", "C:\\D", "--VERSION", "6.1.0"], ["--no-start", "--downgrade"], ["--data-root", "--version"]);
        Assert.True(options.Has("--no-start"));
        Assert.False(options.Has("--downgrade"));
        Assert.Equal("6.1.0", options.Required("--version"));
        Assert.Null(options.Optional("--install-root"));
        Assert.Throws<ArgumentException>(() => options.Required("--payload"));

        Assert.Throws<ArgumentException>(() => CommandOptions.Parse(["--bogus"], ["--no-start"], ["--data-root"]));
        Assert.Throws<ArgumentException>(() => CommandOptions.Parse(["--data-root"], [], ["--data-root"]));
        Assert.Throws<ArgumentException>(() => CommandOptions.Parse(["--data-root", "--no-start"], ["--no-start"], ["--data-root"]));
        Assert.Throws<ArgumentException>(() => CommandOptions.Parse(["--user", "a", "--user", "b"], [], ["--user"]));
        Assert.Throws<ArgumentException>(() => CommandOptions.Parse(["--no-start", "--no-start"], ["--no-start"]));
    }
}
