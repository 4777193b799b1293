using System.Diagnostics;
using Avalonia.Headless.XUnit;
using ObmeNo.AppInfo;
using ObmeNo.Conn;
using ObmeNo.Dir;
using ObmeNo.Models;
using ObmeNo.ViewModels;
using Xunit;
using static Security.Tests.TestEnvironment;

namespace Security.Tests;

// Jobs that run through the cmd.exe stand-in: the RMM card's detection and the single-instance check's tasklist
public class ShellTests
{
    public ShellTests() => _ = Server;

    [Fact]
    public async Task RmmCard_ReadsInstallStateFromFolderListing()
    {
        string rmm = DirectoryManager.Local86AppPath() + "RMM\\";
        if (Directory.Exists(rmm)) Directory.Delete(rmm, true);
        var vm = new ConfigViewModel();
        await WaitFor(() => vm.StatusRMM == "Not Installed");

        Directory.CreateDirectory(rmm);
        File.WriteAllText(Path.Combine(rmm, "obmenormmagent.exe"), "");
        File.WriteAllText(Path.Combine(rmm, "unins000.exe"), "");
        vm = new ConfigViewModel();
        await WaitFor(() => vm.StatusRMM == "Not Active");
        Assert.True(vm.IsRMMactivationIcon);
        Directory.Delete(rmm, true);
    }

    [Fact]
    public void RmmToken_EmptyOrShort_IsRefused()
    {
        var vm = new ConfigViewModel();
        vm.popupButton();
        Assert.Equal("Token can't be empty", vm.PopupErrorMessage);
        vm.RMM_Token = "";
        vm.popupButton();
        Assert.Equal("Token can't be empty", vm.PopupErrorMessage);
        vm.RMM_Token = "abc";
        vm.popupButton();
        Assert.Equal("Token is not valid", vm.PopupErrorMessage);
        Assert.Equal("Token Error", vm.StatusRMM);
    }

    [AvaloniaFact]
    public async Task CheckAppRunning_GoesOnOverStaleRecord_ButExitsBesideSecondGuard()
    {
        using var gone = Process.Start("true");
        gone.WaitForExit();
        DbLite.appActivity(DbLite.GetDatabaseInstance(), new AppActivity { ID = AppVersion.AppID, IsOpenedApp = true, CurrentPID = gone.Id });
        await new ObmeNo.App().CheckAppRunning();
        Assert.False(GetStatus.IsAppExitOnTray);
        Assert.Equal(0, DbLite.GetAppActivity(DbLite.GetDatabaseInstance()).OtherPID);

        File.Copy("/bin/sleep", "ObmeNo360Guard.exe", true);
        using var first = Process.Start("./ObmeNo360Guard.exe", "30");
        using var second = Process.Start("./ObmeNo360Guard.exe", "30");
        try
        {
            DbLite.appActivity(DbLite.GetDatabaseInstance(), new AppActivity { ID = AppVersion.AppID, IsOpenedApp = true, CurrentPID = first.Id });
            await new ObmeNo.App().CheckAppRunning();
            Assert.True(GetStatus.IsAppExitOnTray);
            var activity = DbLite.GetAppActivity(DbLite.GetDatabaseInstance());
            Assert.Equal(0, activity.CurrentPID);
            Assert.Equal(Environment.ProcessId, activity.OtherPID);
        }
        finally
        {
            GetStatus.IsAppExitOnTray = false;
            first.Kill();
            second.Kill();
        }
    }
}
