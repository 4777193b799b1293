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

// Jobs that run through the cmd.exe stand-in: the RMM card with its installer and agent, and the single-instance check's tasklist
public class ShellTests
{
    public ShellTests() => _ = Server;

    [Fact]
    public async Task RmmCard_InstallsAndActivates_ThenRunsMeshAgent()
    {
        // the RMM installer ships in the 360Guard folder; its stand-in sits beside cmd.exe's on PATH
        string stubs = Environment.GetEnvironmentVariable("PATH").Split(':').First(d => File.Exists(Path.Combine(d, "cmd.exe")));
        string installer = "obmeno-rmm-agent-v2.6.2-windows-amd64.exe";
        string shipped = Path.Combine(Directory.CreateDirectory(DirectoryManager.Main360Guardx86()).FullName, installer);
        File.Delete(shipped);
        File.CreateSymbolicLink(shipped, Path.Combine(stubs, "RMM", installer));
        var vm = new ConfigViewModel();
        await WaitFor(() => vm.StatusRMM == "Not Installed");

        vm.bRMM.Execute(null);
        await WaitFor(() => vm.StatusRMM == "Not Active" && vm.PopupNHitTestVisible, 30);

        vm.RMM_Token = new string('t', 64);
        vm.popupButton();
        await WaitFor(() => vm.StatusRMM == "Stopped" && vm.IsRMMEnable, 150);
        var rmm = new ObmeNo.SyncApp.AppRMM();
        Assert.False(await rmm.IsRMMagentrunning());

        vm.bRMM.Execute(null);
        await WaitFor(() => vm.StatusRMM == "Running" && vm.IsRMMEnable);
        var next = new ConfigViewModel(); // as at the next start, through "meshagent.exe state"
        await WaitFor(() => next.StatusRMM == "Running");
    }

    [Fact]
    public async Task RmmActivation_Ends_WhenAgentWritesMuchToItsErrorStream()
    {
        string agent = DirectoryManager.Local86AppPath() + "RMM\\obmenormmagent.exe";
        string kept = agent + ".kept";
        if (File.Exists(agent)) File.Move(agent, kept, true);
        try
        {
            // an agent that logs 200 kB to stderr (more than a pipe holds) before it ends
            File.WriteAllText(agent, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' . >&2\necho Installation was successful\n");
            File.SetUnixFileMode(agent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var activation = Task.Run(() => new ObmeNo.SyncApp.AppRMM().Win_x86_RMMinstalling_activation(new string('t', 64)));
            Assert.Same(activation, await Task.WhenAny(activation, Task.Delay(TimeSpan.FromSeconds(20))));
            Assert.Equal("Success", await activation);
        }
        finally
        {
            File.Delete(agent);
            if (File.Exists(kept)) File.Move(kept, agent);
        }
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
        DbLite.SaveAppActivity(DbLite.GetDatabaseInstance(), new AppActivity { ID = AppVersion.AppID, IsOpenedApp = true, CurrentPID = gone.Id });
        await new ObmeNo.App().CheckAppRunning();
        Assert.False(GetStatus.IsAppExitOnTray);
        Assert.Equal(0, DbLite.GetAppActivity(DbLite.GetDatabaseInstance()).OtherPID);

        File.Copy("/bin/sleep", "ObmeNo360Guard.exe", true);
        using var first = Process.Start("./ObmeNo360Guard.exe", "30");
        using var second = Process.Start("./ObmeNo360Guard.exe", "30");
        try
        {
            DbLite.SaveAppActivity(DbLite.GetDatabaseInstance(), new AppActivity { ID = AppVersion.AppID, IsOpenedApp = true, CurrentPID = first.Id });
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
