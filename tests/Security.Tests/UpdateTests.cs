using ObmeNo.AppInfo;
using ObmeNo.Conn;
using ObmeNo.Models;
using QuareBex.Models;
using Xunit;
using static Security.Tests.TestEnvironment;
using Installed = QuareBex.Dir.DirectoryManager;

namespace Security.Tests;

// The update prompt after login, and QuareBex applying the pending update from data.db
public class UpdateTests
{
    public UpdateTests() => _ = Server;

    private static QuareBex.ViewModels.MainViewModel StartQuareBex(string url)
    {
        DbLite.SaveAppUpdate(DbLite.GetDatabaseInstance(), new AppUpdate { ID = AppVersion.AppID, IsAppUpdate = url != null, Url = url ?? "" });
        AppRun.IsStart = true;
        return new QuareBex.ViewModels.MainViewModel();
    }

    [Fact]
    public async Task Login_ShowsUpdatePrompt_AndNoHidesIt()
    {
        var vm = Login("tfauser@obmeno.example", "tfauser123");
        await WaitFor(() => vm.PromptUpdateIsVisible && !vm.MainFrameIsVisible);
        Assert.Equal("5.29", AppVersion.LatestTaltedex360);

        vm.UpdateNo.Execute(null);
        Assert.False(vm.PromptUpdateIsVisible);
        Assert.True(vm.MainFrameIsVisible);
    }

    [Fact]
    public async Task QuareBex_ClosesAtOnce_WithNothingPending()
    {
        StartQuareBex(null);
        await WaitFor(() => !AppRun.IsStart, 5);
    }

    [Fact]
    public async Task QuareBex_DownloadsAndUnzipsOverInstallFolder()
    {
        var vm = StartQuareBex(Server.BaseUrl + "files/ObmeNo360Guard-5.29.zip");
        await WaitFor(() => !AppRun.IsStart, 60);

        Assert.Equal("Update completed! Please wait..", vm.Message);
        Assert.True(File.Exists(Path.Combine(Installed.Main360Guardx86(), "README-5.29.txt")));
        Assert.True(File.Exists(Path.Combine(Installed.Main360Guardx86(), "Config", "update.txt")));
        Assert.False(File.Exists(Installed.Main360Guardx86() + "ObmeNo360Guard-5.29.zip"));
    }

    [Fact]
    public async Task QuareBex_TruncatedDownload_ShowsFailure()
    {
        using (var http = new HttpClient())
        {
            byte[] zip = await http.GetByteArrayAsync(Server.BaseUrl + "files/ObmeNo360Guard-5.29.zip");
            File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "files", "broken-5.29.zip"), zip[..(zip.Length / 2)]);
        }

        var vm = StartQuareBex(Server.BaseUrl + "files/broken-5.29.zip");
        await WaitFor(() => !AppRun.IsStart, 30);
        Assert.StartsWith("Download Failed: The file appears to be corrupted.", vm.StatusProgress);
    }
}
