using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using ObmeNo.Conn;
using ObmeNo.ViewModels;
using ObmeNo.Views;
using Xunit;

namespace Security.Tests;

public class WindowTests
{
    private static Point CenterOf(Window window, Control control)
        => control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window).Value;

    [AvaloniaFact]
    public void MainWindow_ShowsLoginForm_VersionPopupOnHover_AndHidesOnClose()
    {
        // written at start by App.OnFrameworkInitializationCompleted
        DbLite.SaveAppActivity(DbLite.GetDatabaseInstance(), new ObmeNo.Models.AppActivity { ID = ObmeNo.AppInfo.AppVersion.AppID, IsOpenedApp = true });
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();

        Assert.True(vm.IsVisibleFormLogin);
        var popup = window.FindControl<Control>("AppVersionPopup");
        Assert.False(popup.IsVisible);

        var version = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Inlines?.Text == "v" + ObmeNo.AppInfo.AppVersion.Taltedex360);
        window.UpdateLayout();
        window.MouseMove(new Point(1, 1));
        window.MouseMove(CenterOf(window, version));
        Assert.True(popup.IsVisible);

        var close = window.FindControl<TextBlock>("closeicn").FindAncestorOfType<Button>();
        window.MouseMove(CenterOf(window, close));
        Assert.True(window.FindControl<TextBlock>("closeredicn").IsVisible);
        window.MouseDown(CenterOf(window, close), MouseButton.Left);
        window.MouseUp(CenterOf(window, close), MouseButton.Left);
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task TrayExit_ShowsExitPromptOnce_AndNoHidesIt()
    {
        DbLite.SaveAppActivity(DbLite.GetDatabaseInstance(), new ObmeNo.Models.AppActivity { ID = ObmeNo.AppInfo.AppVersion.AppID, IsOpenedApp = true });
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        string log = ObmeNo.Dir.DirectoryManager.LocalAppData() + "ObmeNo360Guard.log";
        int Prompts() => File.ReadAllText(log).Split("User clicked button on tray exit").Length - 1;
        int before = Prompts();
        try
        {
            new ObmeNo.App().Exit(); // the tray's Exit
            await Task.Delay(3500);
            var question = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Do you want to exit ObmeNo 360 Guard?");
            Assert.True(question.IsEffectivelyVisible);
            Assert.Equal(before + 1, Prompts());

            vm.ExitNo.Execute(null);
            Assert.False(question.IsEffectivelyVisible);
            Assert.False(GetStatus.IsAppExitOnTray);
        }
        finally
        {
            GetStatus.IsAppExitOnTray = false;
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task ConfigView_OpensWithItsThreads_AndSecurityButtonTogglesPanel()
    {
        var view = new ConfigView { DataContext = new ConfigViewModel() };
        var window = new Window { Content = view };
        window.Show();

        var panel = view.FindControl<Control>("SecuritySetting");
        Assert.False(panel.IsVisible);
        var security = view.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Security"));
        security.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.True(panel.IsVisible);

        // the tray's exit stops the view's threads, as the program does
        GetStatus.IsAppExitOnTray = true;
        await Task.Delay(1500);
        GetStatus.IsAppExitOnTray = false;
    }
}
