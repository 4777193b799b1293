// Stand-in for the Firebase Admin SDK (the FirebaseAdmin package is not served by the registry here):
// only the members that ObmeNo calls. The app holds the project id; FirebaseAuth looks users up
// against the same Auth endpoint as ObmeNo's Firesync (FIREBASE_AUTH_EMULATOR_HOST, else Google's).
namespace FirebaseAdmin
{
    public sealed class AppOptions
    {
        public string? ProjectId { get; set; }
    }

    public sealed class FirebaseApp
    {
        private FirebaseApp(AppOptions options)
        {
            Options = options;
        }

        public static FirebaseApp? DefaultInstance { get; private set; }

        public AppOptions Options { get; }

        public static FirebaseApp Create(AppOptions options)
        {
            if (DefaultInstance != null)
            {
                throw new ArgumentException("The default FirebaseApp already exists.");
            }
            DefaultInstance = new FirebaseApp(options);
            return DefaultInstance;
        }
    }
}
