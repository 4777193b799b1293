/*
 * Talks to an XDR manager's REST API over HTTPS. It gets a bearer token with Basic credentials,
 * looks up agents and groups, and creates a group when a search does not report it. It can also
 * assign an agent to a group, fetch an agent's key and write the decoded key to a client.keys
 * file. The token and its expiry are static fields shared by every instance, and each request
 * method reads the token at call time, so GetLatestAuth or GetTokenAsync must have stored a token
 * before the other calls. Each request builds and disposes its own HttpClient, and non-success
 * HTTP responses are logged through HelpReport and turned into false or empty results rather than
 * thrown.
 */
using ObmeNo.Log;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;
using System.Net.Security;


namespace ObmeNo.SyncApp.Api
{
    public class XDRapi
    {
        /// <summary>
        /// Endpoint paths are appended directly to this value, so it must end with a slash. The
        /// environment variable, when set, replaces the default.
        /// </summary>
        private static string baseUrl = Environment.GetEnvironmentVariable("XDR_MANAGER_URL") ?? "https://xdr-manager.example:55000/";
        private static string loginEndpoint = "security/user/authenticate?raw=true";
        /// <summary>
        /// Sent unchanged as the parameter of the Basic Authorization header, so under the Basic
        /// scheme it must already be the Base64 form of user:password.
        /// </summary>
        private static string basicAuthEncodedCredential = "<BASIC_AUTH_CREDENTIAL>";
        /// <summary>
        /// Shared by all instances and set only by a successful GetTokenAsync. Empty means no token
        /// has been obtained yet.
        /// </summary>
        private static string token = "";
        /// <summary>
        /// Unix time in seconds at which the token counts as stale. The initial 0 forces a fetch on
        /// first use.
        /// </summary>
        private static long expiry = 0;

        public async Task GetLatestAuth ()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // With expiry 1600, a call at 1599 keeps the cached token and a call at 1600 fetches a
            // new one.
            if (string.IsNullOrEmpty(token) || now >= expiry)
            {
                // If the fetch fails, token and expiry keep their old values, so the next call
                // tries again.
                GetTokenAsync().Wait();
                HelpReport.LogInfo($"Get XDR auth token");
            }
        }

        public async Task<string> GetTokenAsync()
        {
            string apiUrl = baseUrl + loginEndpoint;
            string _token = string.Empty;

            // Accepts the server certificate only when the platform's chain and name checks report
            // no errors. Every request method below builds its handler the same way.
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
            };

            string credentials = basicAuthEncodedCredential;

            using (var client = new HttpClient(handler))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);

                // The POST has no body; the Basic header alone authenticates it.
                HttpResponseMessage response = await client.PostAsync(apiUrl, null);

                if (response.IsSuccessStatusCode)
                {
                    // With raw=true the whole response body is kept as the token, with no JSON
                    // parsing.
                    token = await response.Content.ReadAsStringAsync();
                    _token = token;
                    // A token fetched at Unix time 1000 gets expiry 1600, ten minutes later.
                    expiry = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds();
                }
                else
                {
                    // On failure the method returns an empty string and leaves the shared token
                    // and expiry unchanged.
                    HelpReport.LogInfo($"Error: {response.StatusCode} - {response.ReasonPhrase}");
                }
            }

            return _token;
        }

        /// <summary>
        /// Wraps SearchAgent and adds a log line when the agent is found. It keeps SearchAgent's
        /// side effect of filling AgentData.
        /// </summary>
        public async Task<bool> IsAgentExist(string agentName)
        {
            bool result = false;
            bool check = await SearchAgent(agentName);

            if (check)
            {
                HelpReport.LogInfo($"XDR agent is exist!");
                result = true;
            }

            return result;
        }

        public async Task GetAgentStatus(string agentName)
        {
            bool check = await SearchAgent(agentName);
        }

        /// <summary>
        /// Returns true only when the first agent in the search results has exactly the given name.
        /// On a match it also stores that agent's id and status in AgentData.
        /// </summary>
        public async Task<bool> SearchAgent(string agentName)
        {
            string apiUrl = $"{baseUrl}agents?search=";
            string bearerToken = token;
            bool result = false;

            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
            };

            using (var client = new HttpClient(handler))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                HttpResponseMessage response = await client.GetAsync(apiUrl + agentName);

                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    dynamic json = JsonConvert.DeserializeObject(responseBody);
                    try
                    {
                        // Only the first result is examined. An empty affected_items list makes
                        // the index throw, and the catch below logs this and leaves the result
                        // false.
                        string agent = Convert.ToString(json.data.affected_items[0].name);
                        // Anchoring the escaped name with ^ and $ makes this an exact whole-string
                        // comparison. Searching for pc1 when the first result is pc10 gives no
                        // match, so the method returns false.
                        Match agentExist = Regex.Match(agent, "^" + Regex.Escape(agentName) + "$");

                        // A failed Match renders as an empty string, which is how a non-match is
                        // detected here.
                        if (agentExist.ToString() != string.Empty)
                        {
                            string agentID = Convert.ToString(json.data.affected_items[0].id);
                            string agentStatus = Convert.ToString(json.data.affected_items[0].status);

                            AgentData.ID = agentID;
                            AgentData.Status = agentStatus;

                            System.Diagnostics.Trace.WriteLine($@"Agent ID     : {json.data.affected_items[0].id}");
                            System.Diagnostics.Trace.WriteLine($@"Agent Status : {json.data.affected_items[0].status}");

                            result = true;
                        }
                    }
                    catch (Exception ex) 
                    {
                        HelpReport.LogInfo($"Error: " + ex.Message);
                    }
                }
                else
                {
                    HelpReport.LogInfo($"Error: {response.StatusCode} - {response.ReasonPhrase}");
                }
            }

            return result;
        }

        /// <summary>
        /// Treats the group as existing when the response's message text contains the phrase
        /// selected groups. A non-success response also yields false, so CreateGroupIfNotExist will
        /// then try to create the group.
        /// </summary>
        private async Task<bool> SearchGroup(string groupStr)
        {
            string apiUrl = $"{baseUrl}groups?search=";
            string bearerToken = token;
            bool result = false;

            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
            };

            using (var client = new HttpClient(handler))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                HttpResponseMessage response = await client.GetAsync(apiUrl + groupStr);

                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    dynamic json = JsonConvert.DeserializeObject(responseBody);
                    string group = Convert.ToString(json.message);
                    Match groupExist = Regex.Match(group, "selected groups");

                    if (groupExist.ToString() != string.Empty)
                    {
                        HelpReport.LogInfo($"Group already exist!");
                        result = true;
                    }
                    else
                    {
                        HelpReport.LogInfo($"Group not exist!");
                        result = false;
                    }
                }
                else
                {
                    HelpReport.LogInfo($"Error: {response.StatusCode} - {response.ReasonPhrase}");
                }
            }

            return result;
        }

        /// <summary>
        /// Requests one agent's key by id and returns the key field of the first item. It returns
        /// an empty string when the request fails, the list is empty or the key is empty.
        /// </summary>
        public async Task<string> GetAgentDataById(string agentId)
        {
            string apiUrl = $"{baseUrl}agents/" + agentId + "/key";
            string bearerToken = token;
            string result = string.Empty;

            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
            };

            using (var client = new HttpClient(handler))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                HttpResponseMessage response = await client.GetAsync(apiUrl);

                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    dynamic json = JsonConvert.DeserializeObject(responseBody);
                    try
                    {
                        string _key = Convert.ToString(json.data.affected_items[0].key);
                        if(_key != string.Empty)
                        {
                            result = _key;
                        }
                    }
                    catch (Exception ex)
                    {
                        HelpReport.LogInfo($"Error: " + ex.Message);
                    }
                }
                else
                {
                    HelpReport.LogInfo($"Error: {response.StatusCode} - {response.ReasonPhrase}");
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the group only when SearchGroup returns false. CreateGroup logs its own outcome
        /// and catches its exceptions, so this method does not report whether creation worked.
        /// </summary>
        public async Task CreateGroupIfNotExist(string groupStr)
        {
            bool check = await SearchGroup(groupStr);

            if (!check)
            {
                await CreateGroup(groupStr);
            }
        }

        private async Task CreateGroup(string groupStr)
        {
            try
            {
                // The group name is placed into the JSON text without escaping, so it must not
                // contain quotes or backslashes.
                string jsonPayload = "{\"group_id\":\"" + groupStr + "\"}";
                string apiUrl = $"{baseUrl}groups";

                var handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
                };

                using (var client = new HttpClient(handler))
                {
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                    HttpContent content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync(apiUrl, content);

                    System.Diagnostics.Trace.WriteLine(response);

                    if (response.IsSuccessStatusCode)
                    {
                        HelpReport.LogInfo($"Group create success!");
                    }
                    else
                    {
                        HelpReport.LogInfo($"Failed create group: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                HelpReport.LogInfo($"Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a PUT with both ids as query parameters and no body, and only logs the outcome.
        /// Unlike CreateGroup, this method does not catch exceptions from the request, so they
        /// reach the caller.
        /// </summary>
        public async Task AssignAgentToGroup(string agentId, string groupId)
        {
            string apiUrl = $"{baseUrl}agents/group?agents_list=" + agentId + "&group_id=" + groupId;

            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
            };

            using (var client = new HttpClient(handler))
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

                HttpResponseMessage response = await client.PutAsync(apiUrl, null);

                if (response.IsSuccessStatusCode)
                {
                    HelpReport.LogInfo($"Assign XDR agent success!");
                }
                else
                {
                    HelpReport.LogInfo($"Failed XDR assign agent: {response.StatusCode}");
                }
            }
        }

        /// <summary>
        /// Decodes a Base64 key and overwrites client.keys in the directory from
        /// DirectoryManager.Local86XDRAgent. That path must end with a separator, because the file
        /// name is appended directly.
        /// </summary>
        public async Task ImportAgentKeyWithWazuh(string key)
        {
            string filePath = ObmeNo.Dir.DirectoryManager.Local86XDRAgent() + "client.keys";

            string plainText = Base64ToString(key);
            // If decoding failed, plainText is null and File.WriteAllText writes an empty file in
            // place of any existing content.
            File.WriteAllText(filePath, plainText);
        }
        /// <summary>
        /// Returns the UTF-8 text of the decoded bytes. When the input is null or not valid Base64,
        /// it logs the error and returns null.
        /// </summary>
        private string Base64ToString(string base64String)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(base64String);
                string originalString = Encoding.UTF8.GetString(bytes);
                return originalString;
            }
            catch (Exception ex)
            {
                HelpReport.LogInfo($"Error: " + ex.Message);
                return null;
            }
        }
    }
}
