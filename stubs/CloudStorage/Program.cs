// Stands in for the cloud storage services' servers and their sign-in: starts CloudStorageServer on
// 127.0.0.1 and runs until standard input ends.
namespace ZaldaRen.Stubs.CloudStorage;

public static class Program
{
    /// <summary><c>CloudStorage [port]</c>: prints the origin to point ZALDAREN_CLOUD_EXPORT_TEST_ORIGIN at, then serves until standard input closes.</summary>
    public static int Main(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
        using var server = CloudStorageServer.Start(port);
        Console.WriteLine(server.Origin);
        Console.Out.Flush();
        while (Console.ReadLine() is not null)
        {
        }
        return 0;
    }
}
