/*
 * Sets up the Avalonia main window, positions it, and coordinates with another running copy of the
 * program through an activity record and an update record in a local database. Initialize makes
 * sure the local data folder exists. When a stored update record is flagged, it keeps that
 * record's window position and starts two removal routines in the background before loading the
 * XAML. OnFrameworkInitializationCompleted builds the window, places it, resets the update record,
 * checks for an earlier instance, records this process ID, wires toast actions and then starts a
 * 1.5-second polling timer. The two instances hand off through the record's CurrentPID and
 * OtherPID fields, and GetStatus flags carry hide and exit requests.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ObmeNo.ViewModels;
using ObmeNo.Views;
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.ComponentModel;
using ObmeNo.Conn;
using ObmeNo.SysInfo;
using System.IO;
using ObmeNo.AppInfo;
using ObmeNo.Dir;
using System.Threading;
using System.Timers;
using Avalonia.Controls;
using ObmeNo.Models;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ObmeNo.Log;
using Microsoft.Toolkit.Uwp.Notifications;
using UninstallApp = ObmeNo.SyncApp.UninstallApp;
using RemoveApp = ObmeNo.SyncApp.RemoveApp;

namespace ObmeNo;

public partial class App : Application, INotifyPropertyChanged
{
    /// <summary>
    /// Mirrors whether the main window is minimized. Only MainApp_PropertyChanged sets it;
    /// ShowOrHideCommand and ShowOrHide read it.
    /// </summary>
    private bool _isHidden = false;
     private MainWindow? mainApp;
     /// <summary>
     /// Held in a static field, so the polling timer stays referenced after
     /// OnFrameworkInitializationCompleted returns.
     /// </summary>
     private static System.Timers.Timer? _OtherApp;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Computed label, so change notification has to be raised by hand from MainApp_PropertyChanged
    /// whenever _isHidden changes.
    /// </summary>
    public string ShowOrHide => _isHidden ? "Open" : "Minimize";
    
    /// <summary>
    /// Receives every Avalonia property change on the window but acts only when the new value is a
    /// WindowState. Any state other than Minimized, such as Normal or Maximized, counts as shown.
    /// It copies _isHidden into GetStatus.IsWindowHide so other code can read the current
    /// visibility.
    /// </summary>
    private void MainApp_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e) {
        if (sender is MainWindow && e.NewValue is WindowState state) {
            if (state == WindowState.Minimized) {
                _isHidden = true;
                GetStatus.IsWindowHide = _isHidden;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowOrHide)));
                HelpReport.LogInfo("Window hide");
            }
            else {
                _isHidden = false;
                GetStatus.IsWindowHide = _isHidden;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowOrHide)));
                // Hide() also calls mainApp.Hide() after minimizing, so restoring the state alone
                // would leave the window out of view.
                mainApp?.Show();
                HelpReport.LogInfo("Window show");
                
            }
        }
    }

    /// <summary>
    /// Read once per process. This value is what gets written as CurrentPID or OtherPID, so another
    /// instance can tell the two processes apart.
    /// </summary>
    static int nProcessID = Process.GetCurrentProcess ().Id;
    /// <summary>
    /// Carries the saved window coordinates from Initialize to OnFrameworkInitializationCompleted.
    /// Both stay 0 unless the stored update record is flagged.
    /// </summary>
    static int _posX { get; set; }
    static int _posY { get; set; }

    public override void Initialize()
    {
        HelpReport.LogInfo("Application initialize");
        
        string pathData = DbLite.AppLocalDataDB;

        // The data folder must exist before the database is read or written later in startup.
        if (!Directory.Exists(DirectoryManager.LocalAppData()))
        {
            HelpReport.LogInfo("Local data not exist, we will creating local data for app");
            Directory.CreateDirectory(DirectoryManager.LocalAppData());
            HelpReport.LogInfo("Creating local data for app success!");
        }
        
        Thread.Sleep(10);

        // On a first run there is no database file, so nothing is read here and the window gets
        // the default placement later.
        if (File.Exists(pathData))
        {
            AppUpdate? appUpdate = DbLite.GetAppUpdate(DbLite.GetDatabaseInstance());
            
            if (appUpdate != null)
            {
                // A flagged record supplies the window position for this start. The two removal
                // routines run on a thread-pool thread, so startup does not wait for them.
                if (appUpdate.IsAppUpdate)
                {
                    _posX = appUpdate.PosX;
                    _posY = appUpdate.PosY;
                
                    Task.Run(() =>
                    {
                        UninstallApp uninstallApp = new UninstallApp();
                        uninstallApp.UninstallSASE();
                    
                        RemoveApp removeApp = new RemoveApp();
                        removeApp.RemoveRMMOldVersion();
                    });
                }
            }
        }

        // Runs after the data checks, so they finish before any XAML-declared objects are created.
        AvaloniaXamlLoader.Load(this);
    }
    
    private Window? window = null;

    /// <summary>
    /// Because this is async void, the framework does not wait for it. When the database file
    /// exists, the base call, the toast handler and the timer run only after the awaited
    /// CheckAppRunning finishes.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            mainApp = new MainWindow
            {
                DataContext = new MainWindowViewModel()
            };
            
            desktop.MainWindow = mainApp;
            mainApp.PropertyChanged += MainApp_PropertyChanged;
            
            // Makes the application its own binding source, so bindings such as ShowOrHide resolve
            // against this instance.
            DataContext = this;
            string pathData = DbLite.AppLocalDataDB;
            
            if (File.Exists(pathData))
            {
                AppUpdate? appUpdate = DbLite.GetAppUpdate(DbLite.GetDatabaseInstance());
            
                if (appUpdate != null)
                {
                    // Flagged record: restores the position captured in Initialize instead of
                    // computing a default.
                    if (appUpdate.IsAppUpdate)
                    {
                        window = desktop.MainWindow;
                        var Screen = window.Screens.Primary;
                        var screenSize = Screen.WorkingArea.Size;
                        var windowSize = PixelSize.FromSize(window.ClientSize, Screen.Scaling);
                        window.Position = new PixelPoint(_posX, _posY);
                    }

                    if (appUpdate.IsAppUpdate == false)
                    {
                        window = desktop.MainWindow;
                        var Screen = window.Screens.Primary;
                        var screenSize = Screen.WorkingArea.Size;
                        var windowSize = PixelSize.FromSize(window.ClientSize, Screen.Scaling);
                        // Puts the window near the bottom-right of the primary working area,
                        // shifted 56 px right and 35 px up. Example: a 1920x1040 working area and
                        // a 400x600 window give (1920-400)+56=1576 and (1040-600)-35=405.
                        window.Position = new PixelPoint((screenSize.Width - windowSize.Width) + 56, (screenSize.Height - windowSize.Height) - 35);
                        Trace.WriteLine($"{window.Position.X} {window.Position.Y}");
                    }
                }
                else
                {
                    // With no update record stored, the window gets the same default bottom-right
                    // placement.
                    window = desktop.MainWindow;
                    var Screen = window.Screens.Primary;
                    var screenSize = Screen.WorkingArea.Size;
                    var windowSize = PixelSize.FromSize(window.ClientSize, Screen.Scaling);
                    window.Position = new PixelPoint((screenSize.Width - windowSize.Width) + 56, (screenSize.Height - windowSize.Height) - 35);
                    Trace.WriteLine($"{window.Position.X} {window.Position.Y}");
                }
                    
                // Overwrites the update record with an unflagged one, so a saved position is
                // applied on one startup only.
                AppUpdate aUpdate = new AppUpdate()
                {
                    ID = AppVersion.AppID,
                    IsAppUpdate = false,
                    RemindUpdate = 0,
                    PosX = 0,
                    PosY = 0,
                    Url = String.Empty
                };
        
                DbLite.SaveAppUpdate(DbLite.GetDatabaseInstance(), aUpdate);
                /* Store database */
                await CheckAppRunning();
                if (!GetStatus.IsAppExitOnTray)
                {
                // Claims the activity record for this process: CurrentPID becomes this PID and
                // OtherPID is cleared.
                AppActivity runStatus = new AppActivity()
                {
                    ID = AppVersion.AppID,
                    IsOpenedApp = true,
                    CurrentPID = nProcessID,
                    OtherPID = 0
                };
                    
                DbLite.SaveAppActivity(DbLite.GetDatabaseInstance(), runStatus);
                }
            }
            else
            {
                // No database file, as on a first run: the window gets the default placement and
                // no records are written.
                window = desktop.MainWindow;
                var Screen = window.Screens.Primary;
                var screenSize = Screen.WorkingArea.Size;
                var windowSize = PixelSize.FromSize(window.ClientSize, Screen.Scaling);
                window.Position = new PixelPoint((screenSize.Width - windowSize.Width) + 56, (screenSize.Height - windowSize.Height) - 35);
                Trace.WriteLine($"{window.Position.X} {window.Position.Y}");
            }
        }
        
        base.OnFrameworkInitializationCompleted();
        
        // Toast activations can arrive on a background thread, so window work for "showApp" goes
        // through the UI dispatcher. The argument string is parsed into key/value pairs, and
        // "action" selects the behaviour.
        Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.OnActivated += toastArgs =>
        {
            ToastArguments args = ToastArguments.Parse(toastArgs.Argument);
            
            if (args["action"] == "remindMe") {
                // "remindMe" stores a flagged update record with reminder value 1800, a zeroed
                // position and the latest download URL. It then raises the info notification.
                GetStatus.currentRemindUpdate = 1800;
                
                AppUpdate appUpdate = new AppUpdate()
                {
                    ID = AppVersion.AppID,
                    IsAppUpdate = true,
                    RemindUpdate = GetStatus.currentRemindUpdate,
                    PosX = 0,
                    PosY = 0,
                    Url = AppVersion.Latest360WinUrl
                };
        
                DbLite.SaveAppUpdate(DbLite.GetDatabaseInstance(), appUpdate);
                PushNotification.InfoUpdate();
            }
            
            if (args["action"] == "showApp") {
                Dispatcher.UIThread.Invoke(() =>
                {
                    ShowOrHideCommand();
                });
            }
            
            HelpReport.LogInfo("Tray function fired: [" + toastArgs.Argument + "]");
        };

        // Cleared before polling starts, so the first timer tick does not trigger the delayed
        // Exit.
        GetStatus.IsAppExit = false;
        OtherApp();
    }

    /// <summary>
    /// System.Timers raises Elapsed on thread-pool threads every 1500 ms. New ticks keep firing
    /// while an earlier handler is still in its 3-second delay.
    /// </summary>
    private void OtherApp()
    {
        _OtherApp = new System.Timers.Timer(1500);
        _OtherApp.Elapsed += CheckOtherApp;
        _OtherApp.Start();
    }
    
    /// <summary>
    /// Watches for the handoff written by a second instance: the record shows opened with
    /// CurrentPID 0 and a non-zero OtherPID. This process then writes itself back as CurrentPID,
    /// clears OtherPID and shows its window. Read errors are logged and swallowed, so polling
    /// continues.
    /// </summary>
    private async void CheckOtherApp(object? sender, ElapsedEventArgs e)
    {
        if (File.Exists(DbLite.AppLocalDataDB))
        {
            try
            {
                AppActivity? appActivity = DbLite.GetAppActivity(DbLite.GetDatabaseInstanceOther());
            
                if (appActivity != null)
                {
                    if (appActivity.IsOpenedApp && appActivity.CurrentPID == 0)
                    {
                        if (appActivity.OtherPID != 0)
                        {
                            AppActivity runStatus = new AppActivity()
                            {
                                ID = AppVersion.AppID,
                                IsOpenedApp = true,
                                CurrentPID = nProcessID,
                                OtherPID = 0
                            };

                            DbLite.SaveAppActivity(DbLite.GetDatabaseInstanceOther(), runStatus);
                            Dispatcher.UIThread.Invoke(() =>
                            {
                                Show();
                            });
                        }
                    }
                }
            }
            catch 
            {
                HelpReport.LogInfo("AppActivity data not found!");
            }
        }
        
        // When something sets GetStatus.IsAppExit, this waits 3 seconds, then runs Exit on the UI
        // thread.
        if (GetStatus.IsAppExit)
        {
            await Task.Delay(3000);
            Dispatcher.UIThread.Invoke(() =>
            {
                Exit();
                HelpReport.LogInfo("Exit trigger from another");
            });
        }
    }

    /// <summary>
    /// Written by Find360Guard and read by CheckAppRunning, which resets it to empty after each
    /// check.
    /// </summary>
    private string pidFound = string.Empty;

    /// <summary>
    /// Acts only when the record shows an opened app with a non-zero CurrentPID belonging to
    /// another process and no OtherPID yet. If the process scan finds a second matching process, it
    /// saves this PID as OtherPID and calls Exit. CurrentPID is left at AppActivity's default. If
    /// that default is 0, the saved record matches the condition CheckOtherApp polls for.
    /// </summary>
    public async Task CheckAppRunning()
    {
        string pathData = DbLite.AppLocalDataDB;

        if (File.Exists(pathData))
        {
            try
            {
                AppActivity? appActivity = DbLite.GetAppActivity(DbLite.GetDatabaseInstance());
        
                if (appActivity != null)
                {
                    if (appActivity.IsOpenedApp && appActivity.CurrentPID != 0)
                    {
                        if (appActivity.OtherPID == 0)
                        {
                            // The same PID means the record already belongs to this process, so
                            // there is nothing to resolve.
                            if (!(appActivity.CurrentPID == nProcessID))
                            {
                                await Find360Guard();

                                Trace.WriteLine("=========================================================");
                                Trace.WriteLine($"360 Guard ID           : {appActivity.ID}");
                                Trace.WriteLine($"360 Guard Opened       : {appActivity.IsOpenedApp}");
                                Trace.WriteLine($"Current Opened PID     : {appActivity.CurrentPID}");
                                Trace.WriteLine("PID found              : " + pidFound);
                                Trace.WriteLine("=========================================================");
                                
                                if (pidFound != String.Empty)
                                {
                                AppActivity runStatus = new AppActivity()
                                {
                                    ID = AppVersion.AppID,
                                    IsOpenedApp = true,
                                    OtherPID = nProcessID
                                };
                        
                                DbLite.SaveAppActivity(DbLite.GetDatabaseInstance(), runStatus);
                                Dispatcher.UIThread.Invoke(() =>
                                {
                                    Exit();
                                });
                                }

                                pidFound = String.Empty;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                HelpReport.LogInfo("AppActivity check failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Runs tasklist through cmd on a thread-pool thread and scans each output line starting with
    /// "ObmeNo360Guard". The first match does not set pidFound. Every later match stores its PID in
    /// pidFound and saves it as OtherPID, keeping the existing CurrentPID. So pidFound ends up
    /// non-empty only when at least two matching processes are listed.
    /// </summary>
    public async Task Find360Guard()
    {
        await Task.Run(async () =>
        {
            int idFound = 0;
                
            string command = "tasklist";
                
            ProcessStartInfo processStartInfo = new ProcessStartInfo()
            {
                FileName = "cmd.exe",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/c " + command,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
                
            using Process process = Process.Start(processStartInfo);
            // Reads stderr asynchronously while stdout is read synchronously, so neither pipe
            // buffer can fill and stall the child process.
            var errorOutput = process.StandardError.ReadToEndAsync();

            string output = process.StandardOutput.ReadToEnd();
                    
            string pattern = "ObmeNo360Guard.+";
            System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(output, pattern);
            
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                if (idFound == 0) {
                    var _pidSearch = System.Text.RegularExpressions.Regex.Match(match.Value, $"Guard.+\\s+\\d+\\s+Console");
                    var PID = System.Text.RegularExpressions.Regex.Replace(_pidSearch.ToString(), "\\s+|Console|Guard\\.|\\s|\\.|exe", "");
                    Trace.WriteLine($"---First PID 360 Guard: {pidFound} id:{idFound}");
                }

                if (idFound > 0) {
                    // Example: the row "ObmeNo360Guard.exe   4321 Console   1   85,000 K" yields
                    // "Guard.exe   4321 Console". The replace then strips whitespace, "Console",
                    // "Guard.", dots and "exe", leaving "4321".
                    var _pidSearch = System.Text.RegularExpressions.Regex.Match(match.Value, $"Guard.+\\s+\\d+\\s+Console");
                    var PID = System.Text.RegularExpressions.Regex.Replace(_pidSearch.ToString(), "\\s+|Console|Guard\\.|\\s|\\.|exe", "");
                    pidFound = PID;
                    
                    Trace.WriteLine($"---KILL {pidFound} id:{idFound}");
                    
                    // If stripping leaves non-digits, Convert.ToInt32 throws a FormatException.
                    // The exception comes back through the awaited task to CheckAppRunning's
                    // catch, which logs it.
                    AppActivity? appActivity = DbLite.GetAppActivity(DbLite.GetDatabaseInstance());
                    
                    AppActivity runStatus = new AppActivity()
                    {
                        ID = AppVersion.AppID,
                        IsOpenedApp = true,
                        CurrentPID = appActivity.CurrentPID,
                        OtherPID = Convert.ToInt32(pidFound)
                    };
                        
                    DbLite.SaveAppActivity(DbLite.GetDatabaseInstance(), runStatus);
                }
                
                idFound += 1;
            }

            // Lets the stderr reader finish before waiting for the process to exit.
            output = await errorOutput;
            process.WaitForExit();
        });
    }

    /// <summary>
    /// Force-terminates the given PID with taskkill /F through cmd on a thread-pool thread. The log
    /// entry is written whatever taskkill reports.
    /// </summary>
    public async Task Kill360Guard(int PID)
    {
        await Task.Run(() =>
        {
            string command = $"taskkill /F /PID {PID}";
            ProcessStartInfo processStartInfo = new ProcessStartInfo()
            {
                FileName = "cmd.exe",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/c " + command,
            };

            using Process process = Process.Start(processStartInfo);
            var errorOutput = process.StandardError.ReadToEndAsync();

            string output = process.StandardOutput.ReadToEnd();
            // Blocking on Result here happens inside Task.Run, so the caller's thread is not held.
            output = errorOutput.Result;
            Debug.WriteLine(output);
            
            HelpReport.LogInfo($"Killed other 360 Guard: {PID}");
            
            process.WaitForExit();
        });
    }
    
    /// <summary>
    /// Chooses from _isHidden, which follows window-state events, not past calls to Show or Hide.
    /// </summary>
    public void ShowOrHideCommand()
    {
        if (_isHidden) {
            Show();
        }
        else {
            Hide();
        }
    }

    /// <summary>
    /// Setting Normal raises the WindowState change that clears _isHidden. Show() then brings the
    /// window back into view.
    /// </summary>
    public void Show()
    {
        if (mainApp != null)
        {
            mainApp.WindowState = WindowState.Normal;
            mainApp.Show();
        }
    }
    
    /// <summary>
    /// Minimizing raises the change that sets _isHidden. Hide() then takes the window out of view,
    /// so restoring it later needs Show.
    /// </summary>
    public void Hide()
    {
        if (mainApp != null)
        {
            mainApp.WindowState = WindowState.Minimized;
            mainApp.Hide();
        }
    }
    
    /// <summary>
    /// Makes no shutdown call: it restores the window and sets GetStatus.IsAppExitOnTray, which
    /// OnFrameworkInitializationCompleted checks before writing the activity record.
    /// </summary>
    public void Exit()
    {
        Show();
        GetStatus.IsAppExitOnTray = true;
    }
}
