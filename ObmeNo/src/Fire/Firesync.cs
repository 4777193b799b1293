using FirebaseAdmin;
using FirebaseAdmin.Auth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObmeNo.AppInfo;
using ObmeNo.Conn;
using ObmeNo.Log;
using ObmeNo.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ObmeNo.Fire;

// Firebase Auth (email/password over REST) and Firestore (REST) for the login.
// FIREBASE_AUTH_EMULATOR_HOST and FIRESTORE_EMULATOR_HOST point them at this machine.
public class Firesync
{
    private static readonly HttpClient client = new HttpClient();
    private FirebaseApp firebaseApp;
    private string projectId;
    private string apiKey;
    private string idToken;

    private static string AuthUrl()
    {
        string host = Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST");
        return string.IsNullOrEmpty(host)
            ? "https://identitytoolkit.googleapis.com/v1/"
            : $"http://{host}/identitytoolkit.googleapis.com/v1/";
    }

    private string DocumentUrl(string path)
    {
        string host = Environment.GetEnvironmentVariable("FIRESTORE_EMULATOR_HOST");
        string baseUrl = string.IsNullOrEmpty(host) ? "https://firestore.googleapis.com/v1/" : $"http://{host}/v1/";
        return $"{baseUrl}projects/{projectId}/databases/(default)/documents/{path}";
    }

    public async Task<FirebaseApp> InitWithCredentialJson(bool useDefaultApp)
    {
        string credentialFile = Path.Combine(AppContext.BaseDirectory, "firebase.json");
        JObject credential = JObject.Parse(await File.ReadAllTextAsync(credentialFile));
        projectId = (string)credential["project_id"];
        apiKey = (string)credential["api_key"];

        firebaseApp = useDefaultApp && FirebaseApp.DefaultInstance != null
            ? FirebaseApp.DefaultInstance
            : FirebaseApp.Create(new AppOptions { ProjectId = projectId });
        return firebaseApp;
    }

    public async Task<(string token, UserRecord userRecord, Exception? err)> SignInWithPassword(string email, string password)
    {
        try
        {
            var payload = JsonConvert.SerializeObject(new { email, password, returnSecureToken = true });
            var response = await client.PostAsync(AuthUrl() + "accounts:signInWithPassword?key=" + apiKey,
                new StringContent(payload, Encoding.UTF8, "application/json"));
            JObject body = JObject.Parse(await response.Content.ReadAsStringAsync());

            if (!response.IsSuccessStatusCode)
            {
                return (null, null, new FirebaseAuthException((string)body["error"]?["message"] ?? response.ReasonPhrase));
            }

            idToken = (string)body["idToken"];
            UserRecord userRecord = await FirebaseAuth.GetAuth(firebaseApp).GetUserAsync((string)body["localId"]);
            return (idToken, userRecord, null);
        }
        catch (Exception ex)
        {
            return (null, null, ex);
        }
    }

    private async Task<JObject> GetDocument(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, DocumentUrl(path));
        if (idToken != null)
        {
            request.Headers.Authorization = new("Bearer", idToken);
        }
        try
        {
            var response = await client.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                HelpReport.LogInfo($"Firestore {path}: {response.StatusCode}");
                return null;
            }
            return (JObject)JObject.Parse(await response.Content.ReadAsStringAsync())["fields"] ?? new JObject();
        }
        catch (HttpRequestException ex)
        {
            HelpReport.LogInfo($"Firestore {path}: {ex.Message}");
            return null;
        }
    }

    private static string Field(JObject fields, string name) => (string)fields[name]?["stringValue"];

    public async Task<UserData> GetUserData(string uid)
    {
        JObject fields = await GetDocument("users/" + uid);
        if (fields == null)
        {
            return null;
        }

        var userData = new UserData
        {
            OrganizationId = Field(fields, "OrganizationId"),
            TFAid = Field(fields, "TFAid"),
            FirstName = Field(fields, "FirstName"),
            LastName = Field(fields, "LastName"),
            Description = Field(fields, "Description"),
            SASEconfig = Field(fields, "SASEconfig")
        };

        UserModel.FirstName = userData.FirstName;
        UserModel.LastName = userData.LastName;
        UserModel.Description = userData.Description;

        if (userData.SASEconfig != null)
        {
            UserModel.Address = Regex.Match(userData.SASEconfig, @"^\s*Address\s*=.*$", RegexOptions.Multiline).Value.Trim();
            UserModel.DNS = Regex.Match(userData.SASEconfig, @"^\s*DNS\s*=.*$", RegexOptions.Multiline).Value.Trim();
        }
        return userData;
    }

    public async Task SaveUserData(UserData userData, string uid)
    {
        userData.TFAid = UserModel.tfaID;
        var payload = JsonConvert.SerializeObject(new { fields = new { TFAid = new { stringValue = userData.TFAid } } });

        using var request = new HttpRequestMessage(HttpMethod.Patch, DocumentUrl("users/" + uid) + "?updateMask.fieldPaths=TFAid");
        request.Headers.Authorization = new("Bearer", idToken);
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        var response = await client.SendAsync(request);
        HelpReport.LogInfo($"Save 2FA of user: {response.StatusCode}");
    }

    public async Task GetInfoApp()
    {
        JObject fields = await GetDocument("app/info");
        if (fields == null)
        {
            return;
        }
        AppVersion.LatestTaltedex360 = Field(fields, "Version");
        AppVersion.Latest360WinUrl = Field(fields, "WinUrl");
        AppVersion.IsAppUpdate = Version.TryParse(AppVersion.LatestTaltedex360, out var latest)
            && latest > Version.Parse(AppVersion.Taltedex360);
        Trace.WriteLine($"Latest version: {AppVersion.LatestTaltedex360} update: {AppVersion.IsAppUpdate}");
    }

    public async Task GetRMMParameter()
    {
        JObject fields = await GetDocument("app/rmm");
        if (fields == null)
        {
            return;
        }
        GetRMM.clientID = Field(fields, "clientID");
        GetRMM.siteID = Field(fields, "siteID");
        GetRMM.rdp = Field(fields, "rdp");
        GetRMM.agentType = Field(fields, "agentType");
    }
}
