using System.ServiceProcess;
using ObmeNo.AppTest;
using ObmeNo.Dir;
using ObmeNo.SyncApp.Api;
using ObmeNo.ViewModels;
using Xunit;
using static Security.Tests.TestEnvironment;

namespace Security.Tests;

// XDR enrollment at login and the XDR card, against the XDR manager stand-in
public class XdrTests
{
    public XdrTests() => _ = Server;

    [Fact]
    public async Task Login_EnrollsThisMachine_AndCardReadsItsStatus()
    {
        // at start the program makes two main view models, whose config pages read their agents and the XDR status
        var vm = new MainWindowViewModel();
        var config = (ConfigViewModel)vm.CurrentPage;
        var other = new ConfigViewModel();
        await WaitFor(() => config.StatusRMM != null && other.StatusRMM != null);
        await config.XDRLoad();
        Assert.Equal("Running", config.StatusXDR);
        Assert.False(await new XDRapi().IsAgentExist(Environment.MachineName[..^1])); // a machine named as the start of this one's

        E2ETest.DebugTest = false;
        try
        {
            Login(vm, "tfauser@obmeno.example", "tfauser123");
            string[] groups = { "default", "prod_1002", "user_tfaUserUid0002" };
            await WaitFor(() => groups.All(Server.AgentGroups("001").Contains));
            Assert.Subset(Server.Groups.ToHashSet(), groups.ToHashSet());
            string keys = DirectoryManager.Local86XDRAgent() + "client.keys";
            await WaitFor(() => File.Exists(keys) && File.ReadAllText(keys).StartsWith("001 obmeno-host any "));
            await WaitFor(() => new ServiceController("XDRSvc").Status == ServiceControllerStatus.Running);
            await WaitFor(() => vm.TFAdialog3);
        }
        finally
        {
            E2ETest.DebugTest = true;
        }
    }

    [Fact]
    public async Task WrongCredential_IsRefusedAndLogged_AndLoginGoesOn()
    {
        string credential = Server.XdrCredential;
        Server.XdrCredential = "not-the-product-credential";
        E2ETest.DebugTest = false;
        try
        {
            Assert.Equal(string.Empty, await new XDRapi().GetTokenAsync());
            string log = File.ReadAllText(DirectoryManager.LocalAppData() + "ObmeNo360Guard.log");
            Assert.Contains("Error: Unauthorized", log);

            var vm = Login("skipuser@obmeno.example", "skipuser123");
            await WaitFor(() => vm.TFAdialog1);
            vm.bNoDialog1.Execute(null);
            await WaitFor(() => vm.IsVisibleUserControl == true);
        }
        finally
        {
            Server.XdrCredential = credential;
            E2ETest.DebugTest = true;
        }
    }

    [Fact]
    public async Task XdrButton_RunsPendingRunningThenStopped()
    {
        string agent = DirectoryManager.Local86XDRAgent();
        Directory.CreateDirectory(agent);
        File.WriteAllText(Path.Combine(agent, "agent-auth.exe"), "");
        File.WriteAllText(Path.Combine(agent, "manage_agents.exe"), "");

        var config = new ConfigViewModel();
        config.bXDR.Execute(null);
        await WaitFor(() => config.StatusXDR == "Pending");
        await WaitFor(() => config.StatusXDR == "Running", 20);
        Assert.Equal(ServiceControllerStatus.Running, new ServiceController("XDRSvc").Status);

        config.bXDR.Execute(null);
        await WaitFor(() => config.StatusXDR == "Pending");
        await WaitFor(() => config.StatusXDR == "Stopped", 20);
        Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("XDRSvc").Status);

        // at start the page restarts the agent's service; a stopped one is given up after the service manager's 30 s
        E2ETest.DebugTest = false;
        try
        {
            Assert.True(Task.Run(new ObmeNo.SyncApp.AppXDR().RestartNetService).Wait(TimeSpan.FromSeconds(45)));
        }
        finally
        {
            E2ETest.DebugTest = true;
        }
    }
}
