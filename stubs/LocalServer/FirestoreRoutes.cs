// Stand-in for Cloud Firestore's REST API (as the Firestore emulator serves it when FIRESTORE_EMULATOR_HOST=127.0.0.1:PORT):
// GET, PATCH and DELETE of /v1/projects/{project}/databases/{database}/documents/{path}, and GET of a collection.
// Documents come from "documents" in the data file (plain JSON fields) and are kept in memory.
// Any project id and any Authorization header are accepted.
// Unlike real Firestore, a PATCH without updateMask merges the sent fields instead of replacing the document.
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LocalServer;

public sealed partial class Server
{
    static readonly Regex DocPath = new(@"^/v1/(projects/[^/]+/databases/[^/]+/documents)/(.+)$");
    readonly Dictionary<string, (string Create, string Update)> times = new();
    readonly string started = Timestamp();

    Reply Firestore(HttpListenerRequest req, string path, string body)
    {
        var m = DocPath.Match(path);
        if (!m.Success) return NotFound(path);
        string root = m.Groups[1].Value, doc = m.Groups[2].Value.Trim('/');
        bool isCollection = doc.Split('/').Length % 2 == 1;

        switch (req.HttpMethod)
        {
            case "GET" when isCollection:
                var docs = Docs.Where(p => p.Key.StartsWith(doc + "/") && !p.Key[(doc.Length + 1)..].Contains('/'))
                    .Select(p => (JsonNode)Rest(root, p.Key)).ToArray();
                return Json(200, docs.Length == 0 ? new JsonObject() : new JsonObject { ["documents"] = new JsonArray(docs) });
            case "GET":
                return Docs[doc] is null ? FirestoreNotFound(root, doc) : Json(200, Rest(root, doc));
            case "PATCH" when !isCollection:
                if (ParseObject(body) is not { } json) return FirestoreError(400, "Invalid JSON payload", "INVALID_ARGUMENT");
                var sent = json["fields"] as JsonObject ?? new JsonObject();
                var kept = Docs[doc] as JsonObject;
                string now = Timestamp(), created = times.TryGetValue(doc, out var t) ? t.Create : kept is null ? now : started;
                if (kept is null) Docs[doc] = kept = new JsonObject();
                var mask = req.QueryString.GetValues("updateMask.fieldPaths") ?? sent.Select(p => p.Key).ToArray();
                foreach (var field in mask)
                {
                    if (sent[field] is { } value) kept[field] = FromValue(value);
                    else kept.Remove(field); // in the mask but not sent: Firestore deletes it
                }
                times[doc] = (created, now);
                return Json(200, Rest(root, doc));
            case "DELETE" when !isCollection:
                Docs.Remove(doc);
                times.Remove(doc);
                return Json(200, new JsonObject());
            default:
                return FirestoreError(400, $"Method {req.HttpMethod} is not supported on {doc}", "INVALID_ARGUMENT");
        }
    }

    /// <summary>The kept document in Firestore's REST form.</summary>
    JsonObject Rest(string root, string doc)
    {
        var fields = new JsonObject();
        foreach (var (name, value) in (JsonObject)Docs[doc]!) fields[name] = ToValue(value);
        var (create, update) = times.TryGetValue(doc, out var t) ? t : (started, started);
        return new JsonObject { ["name"] = $"{root}/{doc}", ["fields"] = fields, ["createTime"] = create, ["updateTime"] = update };
    }

    static JsonObject ToValue(JsonNode? v) => v switch
    {
        null => new JsonObject { ["nullValue"] = null },
        JsonObject o => new JsonObject { ["mapValue"] = new JsonObject { ["fields"] = new JsonObject(o.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)ToValue(p.Value)))) } },
        JsonArray a => new JsonObject { ["arrayValue"] = new JsonObject { ["values"] = new JsonArray(a.Select(x => (JsonNode)ToValue(x)).ToArray()) } },
        JsonValue x when x.TryGetValue(out bool b) => new JsonObject { ["booleanValue"] = b },
        JsonValue x when x.TryGetValue(out long l) => new JsonObject { ["integerValue"] = l.ToString() },
        JsonValue x when x.TryGetValue(out double d) => new JsonObject { ["doubleValue"] = d },
        _ => new JsonObject { ["stringValue"] = v.ToString() },
    };

    static JsonNode? FromValue(JsonNode? value)
    {
        var (kind, v) = value is JsonObject o && o.Count > 0 ? (o.First().Key, o.First().Value) : ("nullValue", null);
        return kind switch
        {
            "nullValue" => null,
            "integerValue" => JsonValue.Create(long.Parse(v!.ToString())),
            "mapValue" => new JsonObject(((v as JsonObject)?["fields"] as JsonObject ?? new JsonObject())
                .Select(p => KeyValuePair.Create(p.Key, FromValue(p.Value)))),
            "arrayValue" => new JsonArray(((v as JsonObject)?["values"] as JsonArray ?? new JsonArray()).Select(FromValue).ToArray()),
            _ => v?.DeepClone(), // stringValue, booleanValue, doubleValue, timestampValue, ...
        };
    }

    static string Timestamp() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'");

    static Reply FirestoreNotFound(string root, string doc) => FirestoreError(404, $"Document \"{root}/{doc}\" not found.", "NOT_FOUND");

    static Reply FirestoreError(int code, string message, string status) =>
        Json(code, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } });
}
