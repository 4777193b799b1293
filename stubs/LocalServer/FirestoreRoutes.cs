// Stand-in for Cloud Firestore's REST API (as the Firestore emulator serves it when FIRESTORE_EMULATOR_HOST=127.0.0.1:PORT):
// GET and PATCH of /v1/projects/{project}/databases/{database}/documents/{path}.
// Documents come from "documents" in the data file (string fields) and are kept in memory.
// Any project id and any Authorization header are accepted.
// Unlike real Firestore, a PATCH without updateMask merges the sent fields instead of replacing the document.
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LocalServer;

public sealed partial class Server
{
    static readonly Regex DocPath = new(@"^/v1/(projects/[^/]+/databases/[^/]+/documents)/(.+)$");

    Reply Firestore(HttpListenerRequest req, string path, string body)
    {
        var m = DocPath.Match(path);
        if (!m.Success) return NotFound(path);
        string root = m.Groups[1].Value, doc = m.Groups[2].Value.Trim('/');

        switch (req.HttpMethod)
        {
            case "GET":
                return Docs[doc] is null ? FirestoreError(404, $"Document \"{root}/{doc}\" not found.", "NOT_FOUND") : Json(200, Rest(root, doc));
            case "PATCH":
                if (ParseObject(body) is not { } json) return FirestoreError(400, "Invalid JSON payload", "INVALID_ARGUMENT");
                var sent = json["fields"] as JsonObject ?? new JsonObject();
                if (Docs[doc] is not JsonObject kept) Docs[doc] = kept = new JsonObject();
                var mask = req.QueryString.GetValues("updateMask.fieldPaths") ?? sent.Select(p => p.Key).ToArray();
                foreach (var field in mask)
                {
                    if (sent[field]?["stringValue"] is { } value) kept[field] = value.DeepClone();
                    else kept.Remove(field); // in the mask but not sent: Firestore deletes it
                }
                return Json(200, Rest(root, doc));
            default:
                return FirestoreError(400, $"Method {req.HttpMethod} is not supported on {doc}", "INVALID_ARGUMENT");
        }
    }

    /// <summary>The kept document in Firestore's REST form.</summary>
    JsonObject Rest(string root, string doc)
    {
        var fields = new JsonObject();
        foreach (var (name, value) in (JsonObject)Docs[doc]!) fields[name] = new JsonObject { ["stringValue"] = value?.ToString() };
        return new JsonObject { ["name"] = $"{root}/{doc}", ["fields"] = fields };
    }

    static Reply FirestoreError(int code, string message, string status) =>
        Json(code, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } });
}
