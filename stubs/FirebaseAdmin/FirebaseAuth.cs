// Stand-in for FirebaseAdmin.Auth of the Firebase Admin SDK: GetUserAsync posts accounts:lookup
// to the Auth endpoint (the Auth emulator's when FIREBASE_AUTH_EMULATOR_HOST is set).
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace FirebaseAdmin.Auth
{
    public sealed class UserRecord
    {
        internal UserRecord(string uid, string? email)
        {
            Uid = uid;
            Email = email;
        }

        public string Uid { get; }
        public string? Email { get; }
    }

    public sealed class FirebaseAuthException : Exception
    {
        public FirebaseAuthException(string message) : base(message) { }
    }

    public sealed class FirebaseAuth
    {
        private static readonly HttpClient http = new();
        private readonly FirebaseApp app;

        private FirebaseAuth(FirebaseApp app)
        {
            this.app = app;
        }

        public static FirebaseAuth GetAuth(FirebaseApp app) => new(app);

        public async Task<UserRecord> GetUserAsync(string uid)
        {
            string host = Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST") ?? string.Empty;
            string baseUrl = host != string.Empty
                ? $"http://{host}/identitytoolkit.googleapis.com/v1/"
                : "https://identitytoolkit.googleapis.com/v1/";

            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{baseUrl}projects/{app.Options.ProjectId}/accounts:lookup");
            request.Headers.Authorization = new("Bearer", "owner");
            request.Content = JsonContent.Create(new { localId = new[] { uid } });

            using var response = await http.SendAsync(request);
            var body = JsonNode.Parse(await response.Content.ReadAsStringAsync());
            var user = body?["users"]?[0];
            if (!response.IsSuccessStatusCode || user == null)
            {
                throw new FirebaseAuthException(body?["error"]?["message"]?.ToString() ?? "USER_NOT_FOUND");
            }
            return new UserRecord(user["localId"]!.ToString(), user["email"]?.ToString());
        }
    }
}
