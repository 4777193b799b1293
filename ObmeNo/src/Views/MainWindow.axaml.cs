/*
 * Code-behind for the borderless main window. It records in the local database whether the app is
 * open and which process opened it, and it resets the stored login state on load, unload and exit.
 * It also handles dragging the window by hand, the minimize and close buttons with icon swaps, a
 * version popup shown on hover, a two-factor QR code and an update choice. On load, AppRunning
 * runs before the login reset, and on unload AppStopped runs before LogoutData. The pointer
 * pressed, moved and released handlers share _mouseDownForWindowMoving and _originalPoint to drag
 * the window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using static ObmeNo.Log.HelpReport;
using static ObmeNo.AppInfo.AppVersion;
using static ObmeNo.Conn.DbLite;
using ObmeNo.AppInfo;
using ObmeNo.Log;
using ObmeNo.Models;
using QRCoder;
using Avalonia.Media.Imaging;
using static ObmeNo.Models.UserModel;
using DynamicData;
using Avalonia;
using ObmeNo.Conn;
using ObmeNo.ViewModels;
using Newtonsoft.Json;
using static ObmeNo.SysInfo.GetHardware;
using Microsoft.Win32;
using Avalonia.Platform;

namespace ObmeNo.Views;

#nullable disable

public partial class MainWindow : Window
{
    private PointerPoint _originalPoint;
    /// <summary>
    /// Read once for the type and stored as CurrentPID when this window writes an open record.
    /// </summary>
    private static int nProcessID = Process.GetCurrentProcess().Id;

    /// <summary>
    /// True only from a press, taken while the window is not maximized or fullscreen, until the
    /// next release; this gates window moving.
    /// </summary>
    private bool _mouseDownForWindowMoving = false;

    public MainWindow()
    {
        InitializeComponent();

        Processor();

        // The popup starts hidden, and the hover handlers always toggle visibility and opacity
        // together.
        AppVersionPopup.IsVisible = false;
        AppVersionPopup.Opacity = 0;
        
        // Normal icons are shown and their alternate variants hidden; the icon-swap handlers flip
        // each pair.
        closeicn.IsVisible = true;
        closeredicn.IsVisible = false;
        minimizeicn.IsVisible = true;
        minimizegrayicn.IsVisible = false;
    }

    /// <summary>
    /// Writes an open record only when there is no database file or the stored record says the app
    /// is not open; an existing open record, with its CurrentPID, is left as it is.
    /// </summary>
    public void AppRunning()
    {
        if (File.Exists(DbLite.AppLocalDataDB) == false) 
        {
            AppActivity runStatus = new AppActivity
            {
                ID = AppVersion.AppID,
                IsOpenedApp = true,
                CurrentPID = nProcessID,
                OtherPID = 0
            };
            DbLite.SaveAppActivity(DbLite.GetDatabaseInstance(), runStatus);
        }
        else
        {
            AppActivity activity = DbLite.GetAppActivity(DbLite.GetDatabaseInstance());
            if (activity.IsOpenedApp == false)
            {
                AppActivity runStatus = new AppActivity
                {
                    ID = AppVersion.AppID,
                    IsOpenedApp = true,
                    CurrentPID = nProcessID,
                    OtherPID = 0
                };
                DbLite.SaveAppActivity(DbLite.GetDatabaseInstance(), runStatus);
            }
        }
    }

    /// <summary>
    /// Marks the app closed with both process ids zero, then hides the frame, reversing the opacity
    /// set in OnLoaded.
    /// </summary>
    public async void AppStopped()
    {
        AppActivity runStatus = new AppActivity
        {
            ID = AppVersion.AppID,
            IsOpenedApp = false,
            CurrentPID = 0,
            OtherPID = 0
        };
        DbLite.SaveAppActivity(DbLite.GetDatabaseInstance(), runStatus);

        FrameBorder.Opacity = 0;
    }

    private void AppVersionOver(object? sender, PointerEventArgs e)
    {
        Trace.WriteLine($"App version pointer over...");
        AppVersionPopup.IsVisible = true;
        AppVersionPopup.Opacity = 1;
    }
    private void AppVersionExited(object? sender, PointerEventArgs e)
    {
        Trace.WriteLine($"App version pointer exited...");
        AppVersionPopup.IsVisible = false;
        AppVersionPopup.Opacity = 0;
    }

    /// <summary>
    /// AppRunning runs first, so the file check below happens after any activity record it saved.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        AppRunning();

        if (File.Exists(DbLite.AppLocalDataDB) == true) 
        {
            // Clear cache data
            LoginData loginData = new LoginData {
                ID = 1,
                IsLoggedIn = false,
                Uid = string.Empty
            };
            // Uses the same fixed ID 1 as LogoutData, so both write to the same login record.
            DbLite.SaveLoginData(DbLite.GetDatabaseInstance(), loginData);
         }

        base.OnLoaded(e);

        FrameBorder.Opacity = 1;

        HelpReport.LogInfo($"Loaded app");
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        // The activity is marked closed before the login record is cleared, and both happen before
        // base unloading.
        AppStopped();
        LogoutData();
        
        base.OnUnloaded(e);

        HelpReport.LogInfo($"Unloaded app");
    }

    /// <summary>
    /// Contains no await, so all of its work is done before the returned task is handed back.
    /// </summary>
    private async Task LogoutData()
    {
        LoginData loginData = new LoginData {
            ID = 1,
            IsLoggedIn = false,
            Uid = string.Empty
        };
        DbLite.SaveLoginData(DbLite.GetDatabaseInstance(), loginData);
        
        HelpReport.LogInfo($"Logout user");
    }

    private void InputElement_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_mouseDownForWindowMoving)
        {
            PointerPoint currentPoint = e.GetCurrentPoint(this);

            // Moves the window by the pointer's offset from the press point; for example, a press
            // at (10,5) and a pointer now at (25,3) shift the window by (+15,-2).
            Position = new PixelPoint(Position.X + (int)(currentPoint.Position.X-_originalPoint.Position.X), 
                Position.Y + (int)(currentPoint.Position.Y-_originalPoint.Position.Y));
        }
    }

    private void InputElement_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Dragging is refused when maximized or fullscreen, so the flag stays false and pointer
        // moves do nothing.
        if (WindowState == WindowState.Maximized || WindowState == WindowState.FullScreen) return;
        _mouseDownForWindowMoving = true;
        _originalPoint = e.GetCurrentPoint(this);
    }

    private void InputElement_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _mouseDownForWindowMoving = false;
    }

    private void _bYesDialog1(object sender, RoutedEventArgs e)
    {
        // The otpauth TOTP URI carries Email as the label, tfaID as the secret, and a fixed
        // issuer.
        string authenticatorUri = "otpauth://totp/" 
            + Email 
            + "?secret=" + tfaID 
            + "&issuer=ObmeNo360Guard";

        QRCodeGenerator qrGenerator = new QRCodeGenerator();
        // Low error correction keeps the code small, and GetGraphic(20) draws each module 20
        // pixels wide in the PNG.
        QRCodeData qrCodeData = qrGenerator.CreateQrCode(authenticatorUri, QRCodeGenerator.ECCLevel.L);
        PngByteQRCode pngByteQR = new PngByteQRCode(qrCodeData);
        byte[] qrCodeAsPngByteArr = pngByteQR.GetGraphic(20);

        using (var ms = new MemoryStream(qrCodeAsPngByteArr))
        {
            // The bitmap is decoded while the stream is still open, before the using block
            // disposes it.
            TFA_QRcode.Source = new Bitmap(ms);
        }

    }
    private void _bEnterDialog3(object sender, RoutedEventArgs e)
    {
    }

    private void _BLogout(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine($"Logout button pressed..");
    }
    private async void updateYes(object sender, RoutedEventArgs e)
    {
        // Saves an update request with the current window position, the latest download URL and
        // RemindUpdate copied from GetStatus.
        AppUpdate appUpdate = new()
        {
            ID = AppVersion.AppID,
            IsAppUpdate = true,
            RemindUpdate = Conn.GetStatus.currentRemindUpdate,
            PosX = Position.X,
            PosY = Position.Y,
            Url = AppInfo.AppVersion.Latest360WinUrl
        };
        DbLite.SaveAppUpdate(DbLite.GetDatabaseInstance(), appUpdate);

        Trace.WriteLine($"{Position.X} {Position.Y}");

        HelpReport.LogInfo($"App update YES fired");
    }
    private async void updateNo(object sender, RoutedEventArgs e)
    {
        HelpReport.LogInfo($"App update NO fired");
    }

    private async void Test(object? sender, RoutedEventArgs e)
    {
        Trace.WriteLine($"Test button pressed..");
    }

    private async void ExitApp(object? sender, RoutedEventArgs e)
    {
        // The login record is cleared before the window closes, and the log line runs after Close
        // returns.
        await LogoutData();
        Close();

        HelpReport.LogInfo($"Exit application");
    }

    private async void b_Minimize(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;

        HelpReport.LogInfo($"App minimize");
    }
    private async void MinimizeApp(object? sender, PointerEventArgs? e)
    {
        // Shows the gray minimize icon while the button is pressed; MinimizeRelease restores it.
        minimizeicn.IsVisible = false;
        minimizegrayicn.IsVisible = true;
    }
    private async void MinimizeRelease(object? sender, PointerEventArgs? e)
    {
        minimizeicn.IsVisible = true;
        minimizegrayicn.IsVisible = false;
    }

    private async void b_Close(object? sender, RoutedEventArgs e)
    {
        // Minimizes and hides the window instead of calling Close as ExitApp does.
        WindowState = WindowState.Minimized;
        Hide();

        HelpReport.LogInfo($"App close");
    }

    private async void CloseApp(object? sender, PointerEventArgs e)
    {
        // Shows the red close icon while the button is pressed; CloseAppRelease restores the
        // normal one.
        closeicn.IsVisible = false;
        closeredicn.IsVisible = true;
    }
    private async void CloseAppRelease(object? sender, PointerEventArgs e)
    {
        closeicn.IsVisible = true;
        closeredicn.IsVisible = false;
    }
}
