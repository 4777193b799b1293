using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using ObmeNo.Conn;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Security.Tests.TestEnvironment))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

// One stand-in server, one data.db and one working folder for all tests, set up before the program's code runs
public static class TestEnvironment
{
    private static readonly Lazy<LocalServer.Server> server = new(Start);

    public static LocalServer.Server Server => server.Value;

    public static AppBuilder BuildAvaloniaApp()
    {
        _ = Server;
        return AppBuilder.Configure<ObmeNo.App>().UseReactiveUI().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    private static LocalServer.Server Start()
    {
        string work = Directory.CreateTempSubdirectory("obmeno-tests").FullName;
        var local = new LocalServer.Server(Path.Combine(AppContext.BaseDirectory, "data.json"));
        local.Start();
        string host = "127.0.0.1:" + local.Port;
        Environment.SetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST", host);
        Environment.SetEnvironmentVariable("FIRESTORE_EMULATOR_HOST", host);
        Environment.SetEnvironmentVariable("XDR_MANAGER_URL", local.BaseUrl);

        // DirectoryManager's Windows paths become names in this folder: its local data, XDR and install folders
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(work, "local"));
        Directory.SetCurrentDirectory(work);
        DbLite.AppLocalDataDB = Path.Combine(work, "data.db");
        ObmeNo.AppTest.E2ETest.DebugTest = true;
        return local;
    }

    public static ObmeNo.ViewModels.MainWindowViewModel Login(string email, string password, bool remember = false)
        => Login(new ObmeNo.ViewModels.MainWindowViewModel(), email, password, remember);

    public static ObmeNo.ViewModels.MainWindowViewModel Login(ObmeNo.ViewModels.MainWindowViewModel vm, string email, string password, bool remember = false)
    {
        vm.IsRememberMe = remember;
        vm.Username = email;
        vm.Password = password;
        vm.LoginCommand.Execute(null);
        return vm;
    }

    public static async Task WaitFor(Func<bool> condition, int seconds = 20)
    {
        for (int i = 0; i < seconds * 10 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(condition());
    }
}
