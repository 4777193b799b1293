// Stand-in for Firebase Auth (Identity Toolkit REST API, as the Firebase Auth emulator serves it when
// FIREBASE_AUTH_EMULATOR_HOST=127.0.0.1:PORT): accounts:signInWithPassword and accounts:lookup.
// Accounts come from "users" in the data file. Any API key and any Authorization header are accepted.
using System.Net;
using System.Text.Json.Nodes;

namespace LocalServer;

public sealed partial class Server
{
    Reply Auth(HttpListenerRequest req, string path, string body)
    {
        string route = path["/identitytoolkit.googleapis.com/v1/".Length..];
        bool lookup = route == "accounts:lookup" || (route.StartsWith("projects/") && route.EndsWith("/accounts:lookup"));
        if (req.HttpMethod != "POST" || (!lookup && route != "accounts:signInWithPassword")) return NotFound(path);
        if (ParseObject(body) is not { } json) return AuthError("INVALID_JSON_PAYLOAD");
        return lookup ? Lookup(json) : SignIn(json);
    }

    Reply SignIn(JsonObject json)
    {
        if (json["email"] is null) return AuthError("MISSING_EMAIL");
        string email = json["email"]!.ToString();
        if (!email.Contains('@')) return AuthError("INVALID_EMAIL");
        string? password = json["password"]?.ToString();
        if (string.IsNullOrEmpty(password)) return AuthError("MISSING_PASSWORD");
        var user = User(u => string.Equals((string?)u["email"], email, StringComparison.OrdinalIgnoreCase));
        if (user is null) return AuthError("EMAIL_NOT_FOUND");
        if ((string?)user["password"] != password) return AuthError("INVALID_PASSWORD");

        string uid = (string)user["uid"]!;
        string idToken = NewToken();
        return Json(200, new JsonObject
        {
            ["kind"] = "identitytoolkit#VerifyPasswordResponse",
            ["localId"] = uid,
            ["email"] = (string)user["email"]!,
            ["displayName"] = (string?)user["displayName"] ?? "",
            ["idToken"] = idToken,
            ["registered"] = true,
            ["refreshToken"] = NewToken(),
            ["expiresIn"] = "3600",
        });
    }

    Reply Lookup(JsonObject json)
    {
        var found = Strings(json["localId"]).SelectMany(id => Users(u => (string?)u["uid"] == id))
            .Select(u => (JsonNode)new JsonObject { ["localId"] = (string?)u["uid"], ["email"] = (string?)u["email"] }).ToArray();
        var reply = new JsonObject { ["kind"] = "identitytoolkit#GetAccountInfoResponse" };
        if (found.Length > 0) // Firebase leaves "users" out when nothing matched
            reply["users"] = new JsonArray(found);
        return Json(200, reply);
    }

    IEnumerable<JsonObject> Users(Func<JsonObject, bool> match) =>
        (data["users"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(match);

    JsonObject? User(Func<JsonObject, bool> match) => Users(match).FirstOrDefault();

    static Reply AuthError(string message) => Json(400, new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["code"] = 400,
            ["message"] = message,
            ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["domain"] = "global", ["reason"] = "invalid" }),
        },
    });
}
