using ObmeNo.Conn;
using ObmeNo.SysInfo;
using ObmeNo.ViewModels;
using Xunit;
using static Security.Tests.TestEnvironment;

namespace Security.Tests;

// The config page's SASE card and protection status, and the update reminder, with what the notification
// center's stand-in shows of each toast (its console line)
public class NotificationTests
{
    public NotificationTests() => _ = Server;

    private static async Task<string> Toasts(Func<Task> action)
    {
        var original = Console.Out;
        var shown = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(shown));
        try
        {
            await action();
            return shown.ToString();
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    [Fact]
    public async Task SaseButton_TunnelFailure_StaysNotConnected()
    {
        var vm = new ConfigViewModel();
        vm.bSASE.Execute(null);
        await WaitFor(() => !vm.IsSASEEnable);
        Assert.False(GetStatus.IsSASEconnect); // the tunnel service can't be added here
    }

    [Fact]
    public async Task ProtectionChange_BetweenChecks_IsNotified()
    {
        GetStatus.IsConfig = true;
        try
        {
            var vm = new ConfigViewModel();
            await WaitFor(() => vm.StatusRMM != null);
            await Task.Delay(1000); // the page's own loads end with a check of their own
            string shown = await Toasts(async () =>
            {
                vm.IsStatusProtected = "You're Protected";
                await vm.IsProtected();
                vm.IsStatusProtected = "You're Not Protected"; // Defender or Firewall turned off by the next check
                await vm.IsProtected();
            });
            Assert.Contains("[notification stand-in] You're Not Protected", shown);
        }
        finally
        {
            GetStatus.IsConfig = false;
        }
    }

    [Fact]
    public async Task UpdateToast_EachButtonCarriesItsOwnAction()
    {
        string shown = await Toasts(() => Task.Run(PushNotification.ShowUpdate));
        Assert.Contains("[Remind me in 30 min: action=remindMe]", shown);
        Assert.Contains("[Hide: action=showApp]", shown);
    }
}
