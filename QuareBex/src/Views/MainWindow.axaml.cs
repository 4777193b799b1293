using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ObmeNo.AppInfo;
using ObmeNo.Conn;
using ObmeNo.Models;
using QuareBex.Models;
using QuareBex.ViewModels;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;

namespace QuareBex.Views;

public partial class MainWindow : Window
{
    private bool _mouseDownForWindowMoving = false;
    private PointerPoint _originalPoint;

    public MainWindow()
    {
        InitializeComponent();
        AppRun.IsStart = true;

        CheckUpdate();
    }

    private static System.Timers.Timer _runApp;
    private string pidFound = string.Empty;

    private void CheckUpdate()
    {
        _runApp = new System.Timers.Timer(1000);
        _runApp.Elapsed += Run;
        _runApp.Start();
    }

    private void Run(Object? s, ElapsedEventArgs e)
    {
        if (AppRun.IsStart == false)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                this.Close();
            });
            _runApp.Stop();
        }
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        Find360Guard();
        await LogoutData();
        base.OnLoaded(e);
        FrameBorder.Opacity = 1;
    }
    private async Task LogoutData()
    {
        LoginData data = new ()
        {
            ID = 1,
            IsLoggedIn = false,
            Uid = string.Empty,
        };
        DbLite.SaveLoginData(DbLite.GetDatabaseInstance(), data);
    }
    protected override void OnUnloaded(RoutedEventArgs e)
    {
        var x = this.Position.X;
        var y = this.Position.Y;

        AppUpdate appUpdate = new AppUpdate()
        {
            ID = AppVersion.AppID,
            IsAppUpdate = true,
            RemindUpdate = 0,
            PosX = x,
            PosY = y,
            Url = string.Empty,
        };
        DbLite.SaveAppUpdate(DbLite.GetDatabaseInstance(), appUpdate);
        base.OnUnloaded(e);
    }


    public async Task Find360Guard()
    {
        await Task.Run(async () =>
        {
            int idFound = 0;
            string ExeName = @"tasklist";
            ProcessStartInfo procStartInfo = new ProcessStartInfo()
            {
                FileName = "cmd.exe",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/c " + ExeName,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Process? proc = Process.Start(procStartInfo);
            string result = proc!.StandardOutput.ReadToEnd();

            string Pattern = @"ObmeNo360Guard.+";
            MatchCollection matches = Regex.Matches(result, Pattern);

            foreach (Match match in matches)
            {
                if (idFound == 0)
                {
                    string pid = Regex.Replace(Regex.Match(match.Value, @"Guard.+\s+\d+\s+Console").ToString(),
                           @"\s+|Console|Guard\.|\s|\.|exe", "");
                    await Kill360Guard(Convert.ToInt32(pid));
                    Trace.WriteLine($"---First PID 360 Guard: {pidFound} id:{idFound}");
                }

                if (idFound > 0)
                {
                    string pid = Regex.Replace(Regex.Match(match.Value, @"Guard.+\s+\d+\s+Console").ToString(),
                            @"\s+|Console|Guard\.|\s|\.|exe", "");
                    pidFound = pid;
                    Trace.WriteLine($"---KILL {pidFound} id:{idFound}");
                }
                idFound++;
            }
            string stdErr = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
        });
    }

    private async Task Kill360Guard(int PID)
    {
        await Task.Run(() =>
        {
            string ExeName = $"taskkill /F /PID {PID}";
            Process? proc = Process.Start(new ProcessStartInfo()
            {
                FileName = "cmd.exe",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/c " + ExeName
            });
            string result = proc!.StandardOutput.ReadToEnd();
            string stdErr = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
        });
    }

    private void InputElement_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_mouseDownForWindowMoving)
        {
            return;
        }
        var currentPoint = e.GetCurrentPoint(this);
        Position = new PixelPoint(Position.X + (int)(currentPoint.Position.X - _originalPoint.Position.X),
                                  Position.Y + (int)(currentPoint.Position.Y - _originalPoint.Position.Y));
    }

    private void InputElement_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (this.WindowState == WindowState.Maximized || this.WindowState == WindowState.FullScreen)
            return;

        _mouseDownForWindowMoving = true;
        _originalPoint = e.GetCurrentPoint(this);
    }

    private void InputElement_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        PointerPoint pp = e.GetCurrentPoint(this);
        Trace.WriteLine($"{pp.Position.X} {pp.Position.Y}");
        _mouseDownForWindowMoving = false;
    }
}
