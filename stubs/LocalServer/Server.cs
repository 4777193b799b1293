// Stand-in, on 127.0.0.1, for the outside servers ObmeNo 360 Guard talks to: Firebase Auth (AuthRoutes.cs),
// Cloud Firestore REST (FirestoreRoutes.cs), the XDR / Wazuh manager API (XdrRoutes.cs) and the file server for the
// update zip (FileRoutes.cs). This file holds the listener, the routing and the state loaded from the data file.
// All answers come from the data file; writes are kept in memory only and never written back to it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LocalServer;

public sealed partial class Server : IDisposable
{
    record Reply(int Status, byte[] Body, string ContentType);

    static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    readonly object gate = new();
    readonly JsonObject data;
    readonly string dataDir;
    readonly HttpListener listener = new();

    /// <summary>Loads <paramref name="dataFile"/>; port 0 picks a free port.</summary>
    public Server(string dataFile, int port = 0)
    {
        dataFile = Path.GetFullPath(dataFile);
        dataDir = Path.GetDirectoryName(dataFile)!;
        data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        Port = port != 0 ? port : FreePort();
        BaseUrl = $"http://127.0.0.1:{Port}/";
        Substitute(data["documents"], "$BASEURL", BaseUrl.TrimEnd('/'));
        Substitute(data["xdr"]?["agents"], "$MACHINE", Environment.MachineName);
        listener.Prefixes.Add(BaseUrl);
    }

    public int Port { get; }
    public string BaseUrl { get; }
    /// <summary>When set, one line per request is written here.</summary>
    public TextWriter? Log { get; set; }

    public void Start()
    {
        listener.Start();
        _ = Task.Run(Serve);
    }

    public void Stop()
    {
        if (listener.IsListening) listener.Stop();
        listener.Close();
    }

    public void Dispose() => Stop();

    // ---- kept state, for tests (copies) ----

    /// <summary>The Firestore document at <paramref name="path"/> (e.g. "users/uid") as plain JSON, or null.</summary>
    public JsonObject? Document(string path)
    {
        lock (gate) return Docs[path]?.DeepClone().AsObject();
    }

    /// <summary>The Basic credential the XDR manager accepts.</summary>
    public string XdrCredential
    {
        get { lock (gate) return (string)XdrData["credential"]!; }
        set { lock (gate) XdrData["credential"] = value; }
    }

    public IReadOnlyList<string> Groups
    {
        get { lock (gate) return Strings(XdrData["groups"]); }
    }

    public IReadOnlyList<string> AgentGroups(string agentId)
    {
        lock (gate) return Strings(Agent(agentId)?["group"]);
    }

    // ---- serving ----

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) { return; } // stopped
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = Uri.UnescapeDataString(req.Url!.AbsolutePath);
        Reply reply;
        try
        {
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            lock (gate)
            {
                reply = path.StartsWith("/identitytoolkit.googleapis.com/v1/") ? Auth(req, path, body)
                    : path.StartsWith("/v1/projects/") ? Firestore(req, path, body)
                    : path.StartsWith("/files/") ? Files(req, path)
                    : Xdr(req, path, body);
            }
        }
        catch (Exception e)
        {
            reply = Json(500, new JsonObject { ["error"] = new JsonObject { ["code"] = 500, ["message"] = e.Message } });
        }
        Log?.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery} -> {reply.Status}");
        try
        {
            var res = ctx.Response;
            res.StatusCode = reply.Status;
            res.ContentType = reply.ContentType;
            res.ContentLength64 = reply.Body.Length;
            if (req.HttpMethod != "HEAD") res.OutputStream.Write(reply.Body);
            res.Close();
        }
        catch (Exception) { /* client went away */ }
    }

    static Reply NotFound(string path) =>
        Json(404, new JsonObject { ["error"] = new JsonObject { ["code"] = 404, ["message"] = $"No route for {path}", ["status"] = "NOT_FOUND" } });

    // ---- helpers ----

    static Reply Json(int status, JsonNode body) =>
        new(status, Encoding.UTF8.GetBytes(body.ToJsonString(Out)), "application/json; charset=utf-8");

    static Reply Text(int status, string body) => new(status, Encoding.UTF8.GetBytes(body), "text/plain; charset=utf-8");

    static JsonObject? ParseObject(string body)
    {
        try { return string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    JsonObject Docs => (JsonObject)(data["documents"] ??= new JsonObject());
    JsonObject XdrData => (JsonObject)(data["xdr"] ??= new JsonObject());
    JsonArray Agents => (JsonArray)(XdrData["agents"] ??= new JsonArray());
    JsonObject? Agent(string id) => Agents.OfType<JsonObject>().FirstOrDefault(a => (string?)a["id"] == id);

    static List<string> Strings(JsonNode? array) =>
        array is JsonArray a ? a.Select(n => n?.ToString() ?? "").ToList() : new List<string>();

    static string NewToken() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))
        .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>Replaces <paramref name="marker"/> in every string value under <paramref name="node"/>.</summary>
    static void Substitute(JsonNode? node, string marker, string value)
    {
        if (node is JsonObject o)
            foreach (var key in o.Select(p => p.Key).ToList())
            {
                if (o[key] is JsonValue v && v.TryGetValue(out string? s)) o[key] = s.Replace(marker, value);
                else Substitute(o[key], marker, value);
            }
        else if (node is JsonArray a)
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] is JsonValue v && v.TryGetValue(out string? s)) a[i] = s.Replace(marker, value);
                else Substitute(a[i], marker, value);
            }
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
