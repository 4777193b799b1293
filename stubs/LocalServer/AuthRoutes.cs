// Stand-in for Firebase Auth (Identity Toolkit REST API, as the Firebase Auth emulator serves it when
// FIREBASE_AUTH_EMULATOR_HOST=127.0.0.1:PORT): accounts:signInWithPassword and accounts:lookup.
// Accounts come from "users" in the data file. Any API key and any Authorization header are accepted.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace LocalServer;

public sealed partial class Server
{
    readonly Dictionary<string, string> idTokens = new(); // idToken -> uid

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
        string idToken = IdToken(uid, (string)user["email"]!);
        idTokens[idToken] = uid;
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
        var found = new List<JsonObject>();
        if (json["idToken"] is { } token)
        {
            if (!idTokens.TryGetValue(token.ToString(), out var uid)) return AuthError("INVALID_ID_TOKEN");
            found.AddRange(Users(u => (string?)u["uid"] == uid));
        }
        foreach (var id in Strings(json["localId"]))
            found.AddRange(Users(u => (string?)u["uid"] == id));
        foreach (var mail in Strings(json["email"]))
            found.AddRange(Users(u => string.Equals((string?)u["email"], mail, StringComparison.OrdinalIgnoreCase)));

        var reply = new JsonObject { ["kind"] = "identitytoolkit#GetAccountInfoResponse" };
        if (found.Count > 0) // Firebase leaves "users" out when nothing matched; the Admin SDK then reports USER_NOT_FOUND
            reply["users"] = new JsonArray(found.Distinct().Select(UserView).ToArray());
        return Json(200, reply);
    }

    static JsonNode UserView(JsonObject u)
    {
        var view = new JsonObject
        {
            ["localId"] = (string?)u["uid"],
            ["email"] = (string?)u["email"],
            ["emailVerified"] = (bool?)u["emailVerified"] ?? false,
            ["providerUserInfo"] = new JsonArray(new JsonObject
            {
                ["providerId"] = "password", ["email"] = (string?)u["email"],
                ["federatedId"] = (string?)u["email"], ["rawId"] = (string?)u["email"],
            }),
            ["disabled"] = false,
        };
        if (u["displayName"] is { } name) view["displayName"] = name.DeepClone();
        return view;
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

    /// <summary>An unsigned JWT ("alg": "none") as the Auth emulator issues; the server also keeps it mapped to the uid.</summary>
    static string IdToken(string uid, string email)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        static string B64(JsonObject o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(o.ToJsonString()))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        var header = new JsonObject { ["alg"] = "none", ["typ"] = "JWT" };
        var payload = new JsonObject
        {
            ["user_id"] = uid, ["sub"] = uid, ["email"] = email, ["iat"] = now, ["auth_time"] = now, ["exp"] = now + 3600,
            ["firebase"] = new JsonObject { ["sign_in_provider"] = "password" }, ["nonce"] = NewToken(),
        };
        return B64(header) + "." + B64(payload) + ".";
    }
}
