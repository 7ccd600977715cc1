// Stand-in for the app's server, written from the client's callers (see shared/PROTOCOL.md).
// Usage: dotnet run --project stubs/Server -- <data folder> [http port]
namespace Server;

public static class Program
{
    public static void Main(string[] args)
    {
        string lDataDir = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data");
        int lHttpPort = args.Length > 1 ? int.Parse(args[1]) : 8502;
        using StubServer lServer = StubServer.Start(lDataDir, StubServer.SocketPort, lHttpPort);
        Console.WriteLine($"server: socket localhost:{StubServer.SocketPort}, pictures http://localhost:{lServer.HttpPort}/ from {lDataDir}");
        // Runs until stopped (Ctrl+C or a signal).
        Thread.Sleep(Timeout.Infinite);
    }
}
