// Stand-in, on 127.0.0.1, for Firebase Auth, Cloud Firestore, the XDR (Wazuh) manager and the update file server.
// Usage: LocalServer [--port N] [--data path]   (defaults: 9099 and data.json beside the program). Ctrl+C stops it.
namespace LocalServer;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 9099;
        string dataFile = Path.Combine(AppContext.BaseDirectory, "data.json");
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--data") dataFile = args[i + 1];
            else return Usage();
        }
        if (args.Length % 2 == 1) return Usage();

        using var server = new Server(dataFile, port) { Log = Console.Out };
        try { server.Start(); }
        catch (System.Net.HttpListenerException e)
        {
            Console.Error.WriteLine($"LocalServer: cannot listen on {server.BaseUrl}: {e.Message}");
            return 1;
        }
        Console.WriteLine($"LocalServer serving {Path.GetFullPath(dataFile)} on {server.BaseUrl}");
        Console.WriteLine($"  FIREBASE_AUTH_EMULATOR_HOST / FIRESTORE_EMULATOR_HOST = 127.0.0.1:{server.Port}");

        var stopped = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.Set();
        stopped.Wait();
        return 0;
    }

    static int Usage()
    {
        Console.Error.WriteLine("Usage: LocalServer [--port N] [--data path]");
        return 2;
    }
}
