// Stands in for a Content Central server: starts ContentCentralServer on 127.0.0.1 and runs until
// standard input ends.
namespace ZaldaRen.Stubs.ContentCentral;

public static class Program
{
    /// <summary>
    /// <c>ContentCentral [port]</c>: prints the address to connect to and a first API key, then serves
    /// until standard input closes.
    /// </summary>
    public static int Main(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
        using var server = ContentCentralServer.Start(port);
        Console.WriteLine(server.Origin);
        Console.WriteLine(server.IssueKey(null));
        Console.Out.Flush();
        while (Console.ReadLine() is not null)
        {
        }
        return 0;
    }
}
