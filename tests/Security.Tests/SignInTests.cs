using Avalonia.Headless.XUnit;
using ObmeNo.Conn;
using ObmeNo.Dir;
using ObmeNo.Models;
using ObmeNo.ViewModels;
using ObmeNo.Views;
using OtpNet;
using Xunit;
using static Security.Tests.TestEnvironment;

namespace Security.Tests;

// The login form's jobs through MainWindowViewModel, against the Firebase stand-in
public class SignInTests
{
    public SignInTests() => _ = Server;

    private static string CurrentCode(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    private static async Task WaitForConfigPage(MainWindowViewModel vm, string firstName)
    {
        await WaitFor(() => vm.IsVisibleUserControl == true && vm.CurrentPage is ConfigViewModel);
        await WaitFor(() => ((ConfigViewModel)vm.CurrentPage).Firstname == firstName);
    }

    [Theory]
    [InlineData("newuser@obmeno.example", "wrong-password")]
    [InlineData("", "newuser123")]
    [InlineData("nobody@obmeno.example", "newuser123")]
    public async Task RefusedSignIn_ShowsError(string email, string password)
    {
        var vm = Login(email, password);
        await WaitFor(() => vm.ErrorMessage == "* Incorrect username or password");
        Assert.True(vm.IsVisibleFormLogin);
        Assert.False(vm.PromptUpdateIsVisible);
    }

    [Fact]
    public async Task SignIn_WithoutUserRecord_ReturnsToFormWithMessage()
    {
        var vm = Login("nodata@obmeno.example", "nodata123");
        await WaitFor(() => vm.ErrorMessage == "* User data not found");
        vm.UpdateNo.Execute(null);
        Assert.True(vm.IsVisibleFormLogin);
        Assert.False(vm.IsLoading);
    }

    [Fact]
    public async Task NewUser_SetsUpTwoFactor_ThenEntersWithCode()
    {
        var vm = Login("newuser@obmeno.example", "newuser123");
        await WaitFor(() => vm.IsPopupTFA && vm.TFAdialog1);

        vm.bYesDialog1.Execute(null);
        await WaitFor(() => vm.TFAdialog2);
        vm.bProceedDialog2.Execute(null);
        await WaitFor(() => vm.TFAdialog3);
        await WaitFor(() => (string)Server.Document("users/newUserUid0001")["TFAid"] == UserModel.tfaID);

        vm.TFAsecretCode = "000000" == CurrentCode(UserModel.tfaID) ? "111111" : "000000";
        vm.bEnterDialog3.Execute(null);
        await WaitFor(() => vm.ErrorMessage?.Contains("Incorrect 2FA Code, try again!") == true);

        vm = Login("newuser@obmeno.example", "newuser123");
        await WaitFor(() => vm.TFAdialog3 && !vm.TFAdialog1);
        vm.TFAsecretCode = CurrentCode((string)Server.Document("users/newUserUid0001")["TFAid"]);
        vm.bEnterDialog3.Execute(null);
        await WaitForConfigPage(vm, "New");
    }

    [Fact]
    public async Task UserWithTwoFactor_GoesStraightToCode()
    {
        var vm = Login("tfauser@obmeno.example", "tfauser123");
        await WaitFor(() => vm.IsPopupTFA && vm.TFAdialog3);
        Assert.False(vm.TFAdialog1);
        Assert.Equal("J5RG2ZKON4ZTMMCHOVQXEZCUMZQSCMRQ", UserModel.tfaID);
    }

    [Fact]
    public async Task DecliningTwoFactor_OpensConfigPage_AndLogoutReturnsToForm()
    {
        var vm = Login("skipuser@obmeno.example", "skipuser123");
        await WaitFor(() => vm.TFAdialog1);
        vm.bNoDialog1.Execute(null);
        await WaitForConfigPage(vm, "Skip");
        Assert.True(DbLite.GetLoginData(DbLite.GetDatabaseInstance()).IsLoggedIn);

        vm.BLogout.Execute(null);
        await WaitFor(() => vm.IsVisibleFormLogin == true && vm.IsVisibleUserControl == false);
        Assert.False(DbLite.GetLoginData(DbLite.GetDatabaseInstance()).IsLoggedIn);
    }

    [AvaloniaFact]
    public async Task SaseConfig_IsKept_AfterLogoutAndSecondSignIn()
    {
        DbLite.SaveAppActivity(DbLite.GetDatabaseInstance(), new AppActivity { ID = ObmeNo.AppInfo.AppVersion.AppID, IsOpenedApp = true });
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        for (int i = 0; i < 2; i++)
        {
            Login(vm, "tfauser@obmeno.example", "tfauser123");
            await WaitFor(() => vm.TFAdialog3);
            vm.UpdateNo.Execute(null);
            await Task.Delay(1500); // the user types the code; meanwhile the view's timer ticks each second
            vm.TFAsecretCode = CurrentCode(UserModel.tfaID);
            vm.bEnterDialog3.Execute(null);
            await WaitForConfigPage(vm, "Tfa");
            window.UpdateLayout(); // shows the ConfigView, which removes the file every second while nobody is signed in
            Assert.Contains("Address = 10.8.0.3/32", File.ReadAllText(DirectoryManager.Local86SASEConf()));
            vm.BLogout.Execute(null);
            await WaitFor(() => vm.IsVisibleFormLogin == true && vm.IsVisibleUserControl == false);
        }
        window.Close();
    }

    [Fact]
    public async Task RememberMe_KeepsEncryptedPassword_UntilUnticked()
    {
        var vm = Login("tfauser@obmeno.example", "tfauser123", remember: true);
        await WaitFor(() => DbLite.GetRememberLogin(DbLite.GetDatabaseInstance())?.IsRemember == true);
        string stored = DbLite.GetRememberLogin(DbLite.GetDatabaseInstance()).Password;
        Assert.NotEqual("tfauser123", stored);

        var next = new MainWindowViewModel();
        Assert.Equal("tfauser@obmeno.example", next.Username);
        Assert.Equal("tfauser123", next.Password);
        Assert.True(next.IsRememberMe);

        next.IsRememberMe = false;
        var stored2 = DbLite.GetRememberLogin(DbLite.GetDatabaseInstance());
        Assert.False(stored2.IsRemember);
        Assert.Equal(string.Empty, stored2.Password);
    }
}
