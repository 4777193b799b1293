// Stand-in for the XDR manager (Wazuh server API, normally https://xdr-manager.example:55000/), in the shape
// ObmeNo/src/SyncApp/Api/XDRapi.cs sends and parses: POST /security/user/authenticate, GET /agents?search=,
// GET /groups?search=, POST /groups, PUT /agents/group, GET /agents/{id}/key.
// Credential, agents and groups come from "xdr" in the data file; new groups and group assignments are kept in memory.
// A token expires as the manager's do by default (auth_token_exp_timeout, 900 seconds).
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LocalServer;

public sealed partial class Server
{
    readonly Dictionary<string, DateTime> xdrTokens = new();

    Reply Xdr(HttpListenerRequest req, string path, string body)
    {
        string route = req.HttpMethod + " " + path.TrimEnd('/');
        bool known = route is "POST /security/user/authenticate" or "GET /agents" or "GET /groups" or "POST /groups"
            or "PUT /agents/group" || Regex.IsMatch(route, "^GET /agents/[^/]+/key$");
        if (!known) return NotFound(path);

        string auth = req.Headers["Authorization"] ?? "";
        if (route == "POST /security/user/authenticate")
        {
            if (auth != "Basic " + (string?)XdrData["credential"]) return Unauthorized("Invalid credentials");
            string token = NewToken();
            xdrTokens[token] = DateTime.UtcNow.AddSeconds(900);
            return req.QueryString["raw"] == "true" ? Text(200, token)
                : Json(200, new JsonObject { ["data"] = new JsonObject { ["token"] = token }, ["error"] = 0 });
        }
        if (!auth.StartsWith("Bearer ")) return Unauthorized("No authorization token provided");
        if (!xdrTokens.TryGetValue(auth["Bearer ".Length..].Trim(), out DateTime expiry) || expiry < DateTime.UtcNow)
            return Unauthorized("Invalid token");

        string search = req.QueryString["search"] ?? "";
        var groups = (JsonArray)(XdrData["groups"] ??= new JsonArray());
        switch (route)
        {
            case "GET /agents":
                var agents = Agents.OfType<JsonObject>().Where(a => Matches(a, search)).Select(AgentView).ToList();
                return Json(200, Items(agents, agents.Count > 0 ? "All selected agents information was returned" : "No agent information was returned"));
            case "GET /groups":
                var found = Strings(groups).Where(g => g.Contains(search, StringComparison.OrdinalIgnoreCase))
                    .Select(g => (JsonNode)new JsonObject { ["name"] = g, ["count"] = Agents.Count(a => Strings(a?["group"]).Contains(g)) }).ToList();
                return Json(200, Items(found, found.Count > 0 ? "All selected groups information was returned" : "No group information was returned"));
            case "POST /groups":
                string? id = (string?)ParseObject(body)?["group_id"];
                if (string.IsNullOrEmpty(id) || !Regex.IsMatch(id, @"^[\w.\-]{1,128}$"))
                    return WazuhError(400, "Bad Request", "Invalid group_id", 1722);
                if (Strings(groups).Contains(id)) return WazuhError(400, "Bad Request", $"The group {id} already exists", 1711);
                groups.Add(id);
                return Json(200, Items(new() { JsonValue.Create(id)! }, $"Group '{id}' created.")); // Wazuh words it so
            case "PUT /agents/group":
                string group = req.QueryString["group_id"] ?? "";
                if (!Strings(groups).Contains(group)) return WazuhError(404, "Resource Not Found", $"The group {group} does not exist", 1710);
                var done = new List<JsonNode>();
                var failed = new JsonArray();
                foreach (var agentId in (req.QueryString["agents_list"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Agent(agentId) is not { } agent)
                    {
                        failed.Add(new JsonObject { ["error"] = new JsonObject { ["code"] = 1701, ["message"] = "Agent does not exist" }, ["id"] = new JsonArray(agentId) });
                        continue;
                    }
                    var list = (JsonArray)(agent["group"] ??= new JsonArray());
                    if (!Strings(list).Contains(group)) list.Add(group);
                    done.Add(JsonValue.Create(agentId)!);
                }
                if (done.Count == 0) return WazuhError(404, "Resource Not Found", "Agent does not exist", 1701);
                return Json(200, Items(done, failed.Count == 0 ? $"All selected agents were assigned to {group}" : $"Some agents were not assigned to {group}", failed));
            default: // GET /agents/{id}/key
                string keyId = path.Split('/', StringSplitOptions.RemoveEmptyEntries)[1];
                if (Agent(keyId) is not { } keyed) return WazuhError(404, "Resource Not Found", "Agent does not exist", 1701);
                return Json(200, Items(new() { new JsonObject { ["id"] = keyId, ["key"] = (string?)keyed["key"] } }, "Obtained keys for all selected agents"));
        }
    }

    /// <summary>Wazuh's "search": any of the agent's string fields (except its key) contains the text.</summary>
    static bool Matches(JsonObject agent, string search) => agent.Any(p => p.Key != "key" && p.Value is JsonValue v
        && v.TryGetValue(out string? s) && s.Contains(search, StringComparison.OrdinalIgnoreCase));

    static JsonNode AgentView(JsonObject agent) =>
        new JsonObject(agent.Where(p => p.Key != "key").Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));

    static JsonObject Items(List<JsonNode> items, string message, JsonArray? failed = null) => new()
    {
        ["data"] = new JsonObject
        {
            ["affected_items"] = new JsonArray(items.ToArray()),
            ["total_affected_items"] = items.Count,
            ["total_failed_items"] = failed?.Count ?? 0,
            ["failed_items"] = failed ?? new JsonArray(),
        },
        ["message"] = message,
        ["error"] = failed is { Count: > 0 } ? 2 : 0,
    };

    static Reply Unauthorized(string detail) => Json(401, new JsonObject { ["title"] = "Unauthorized", ["detail"] = detail });

    static Reply WazuhError(int status, string title, string detail, int code) =>
        Json(status, new JsonObject { ["title"] = title, ["detail"] = detail, ["error"] = code });
}
