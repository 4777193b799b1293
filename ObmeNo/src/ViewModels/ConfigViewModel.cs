/*
 * Drives a settings page that shows and toggles three protection services (XDR, RMM and SASE) and
 * the Windows protection and firewall registry checks. Every value the view binds to is a
 * ReactiveUI property. The constructor wires the commands, starts one status probe per service,
 * and starts a shared two-second timer whose handler re-reads the registry checks, the SASE
 * connection flag and the user details on each tick. Button handlers start, stop, install and
 * activate services on worker tasks, and Progress<int> callbacks rewrite the status text as they
 * go. State shared between pages lives in static members of GetStatus, GetRMM and this class, and
 * IsProtected compares the latest protection text with the previous one to raise a notification
 * when it changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Media;
using ObmeNo.Conn;
using ObmeNo.Dir;
using ObmeNo.Models;
using ObmeNo.SyncApp;
using ObmeNo.SyncApp.Api;
using ObmeNo.SysInfo;
using ObmeNo.TunnelDll;
using Microsoft.Toolkit.Uwp.Notifications;
using ReactiveUI;

namespace ObmeNo.ViewModels;
public class ConfigViewModel : PageViewModelBase
{
    /// <summary>
    /// An instance field starting at 0, so after the single increment in the constructor it is
    /// always 1 and startRun runs for every new instance.
    /// </summary>
    int loadScan=0;
    public ConfigViewModel()
    {
        // Resets the shared SASE flag so a freshly built page starts disconnected; the timer
        // handler reads this flag on every tick to choose the SASE labels and colors.
        ObmeNo.Conn.GetStatus.IsSASEconnect = false;
        // The async lambda is passed to the Action overload of Create, so it becomes async void
        // and executing the command does not wait for XDR to finish.
        bXDR = ReactiveUI.ReactiveCommand.Create(async () => await XDR());
        // Start button shown and Stop hidden until AsyncXDR or a click decides otherwise.
        IsXDR_Run = true;
        IsXDR_Stop = false;

        bRMM = ReactiveUI.ReactiveCommand.Create(RMM);
        IsRMM_Run = true;
        IsRMM_Stop = false;
        bSASE =ReactiveUI.ReactiveCommand.Create(SASE);
        IsSASE_Run = true;
        IsSASE_Stop = false;
        IsSASEdisabled = false;

        popupActivation = ReactiveUI.ReactiveCommand.Create(popupButton);
        // The activation popup starts closed and ignores clicks until RMMActivation opens it.
        PopupFrameHitTestVisible = false;

        bWindef = ReactiveUI.ReactiveCommand.Create(b_Windef);
        bFirewall = ReactiveUI.ReactiveCommand.Create(b_Firewall);

        // None of the probes is awaited; AsyncXDR and AsyncRMM run only up to their first await,
        // so the constructor returns while their install checks are still pending. AsyncSASE has
        // no await and finishes before the next line.
        AsyncXDR();
        AsyncRMM();
        AsyncSASE();

        Trace.WriteLine("ConfigViewModel load....");
        loadScan++;
        if(loadScan==1)
        {
            startRun();
        }
        // The progress bar stays hidden until an install or activation sweep turns it on.
        CProgressVisible = false;

         // On a new instance IsStatusProtected is still null, so when GetStatus.IsConfig is set
         // this call stores null as the last status and no notification is raised.
         IsProtected();
    }
    /// <summary>
    /// Shared by all instances; its Elapsed handler runs on a thread-pool thread, not the UI
    /// thread.
    /// </summary>
    private static System.Timers.Timer runningApp;
    void startRun()
    {
        runningApp?.Dispose(); // one timer: the newest page's
        runningApp = new System.Timers.Timer(2_000); //2000msec. 
        runningApp.Elapsed += AsyncAppRunning; // uses an event instead of a delegate
        runningApp.Start(); // start the timer
    }
    /// <summary>
    /// Maps an install and activation state for "RMM" or "SASE" onto the bound flags and labels;
    /// any other service string changes nothing. Not installed gives a red "Not Installed" and an
    /// install button. RMM installed and activated gives "Stopped" with a Run button. RMM installed
    /// but not activated gives a grey "Not Active" with the token field and no run or stop button.
    /// SASE installed gives "Not connected". The method has no await, so it completes synchronously
    /// even when callers do not await it.
    /// </summary>
    async Task SetInstallStatus(bool isInstall,bool isActivated,string services)
    {

        if (!isInstall)
        {
            if (services == "RMM")
            {
                IsRMMInstall = true;
                // isInstall is false in this branch, so both the Run and Stop flags go false and
                // only the install button remains.
                IsRMM_Run = isInstall;
                IsRMM_Stop = isInstall;
                StatusRMM = "Not Installed";
                StatusRMMcolor = "Red";
                StatusRMM_bLabel = "Install RMM";
            }
            else if (services == "SASE")
            {
                IsSASEdisabled = true;
                IsSASE_Run = isInstall;
                IsSASE_Stop = isInstall;
                StatusSASE = "Not Installed";
                StatusSASEcolor = "Red";
                StatusSASE_bLabel = "Install SASE";
            }
        }
        else if (isInstall)
        {
            if (services == "RMM")
            {
                if (isActivated)
                {
                    IsRMMactivationIcon = false;
                    IsRMMtoken = false;
                    IsRMMInstall = false;
                    IsRMM_Run = true;
                    IsRMM_Stop = false;
                    StatusRMMcolor = "Red";
                    StatusRMM = "Stopped";
                    StatusRMM_bLabel = "Run Service";
                }
                else if (!isActivated)
                {
                    IsRMMactivationIcon = true;
                    IsRMMtoken = true;
                    IsRMMInstall = false;
                    IsRMM_Run = false;
                    IsRMM_Stop = false;
                    StatusRMMcolor = "DarkGray";
                    StatusRMM = "Not Active";
                    StatusRMM_bLabel = "Activate";

                }
            }
            else if (services == "SASE")
            {
                IsSASE_Run = true;
                IsSASE_Stop = false;
                StatusSASEcolor = "Red";
                StatusSASE = "Not connected";
                StatusSASE_bLabel = "Activate";
            }
        }
    }
    /// <summary>
    /// Set to 0–99 by the progress callbacks and then to 100 when a sweep ends.
    /// </summary>
    private int _cprogress;
    public int CProgress { 
    get { return _cprogress; }
    set { this.RaiseAndSetIfChanged(ref _cprogress, value); } }

    /// <summary>
    /// "Red" while a sweep runs, "Green" once it reaches 100.
    /// </summary>
    private string _cProgressColor;
    public string CProgressColor { 
        get { return _cProgressColor; }
        set { this.RaiseAndSetIfChanged(ref _cProgressColor, value); } }

    private bool _cProgressVisible;
    public bool CProgressVisible {
        get { return _cProgressVisible; }
        set {  this.RaiseAndSetIfChanged(ref _cProgressVisible, value); }
    }
    /// <summary>
    /// Polls over 100 steps. Until the mesh agent appears, each step checks for it and for an
    /// "activation" file, then sleeps 1500 ms. Once the agent is found, each step sleeps 600 ms. A
    /// run in which the agent never appears therefore lasts at least 150 s. Fixed steps drive the
    /// handoff: step 1 publishes the token and the run flag to GetRMM, step 15 sets the stop flag,
    /// and step 20 starts the installer's activation.
    /// </summary>
    public async void DoProcessingRMMactivation(IProgress<int> progress)
    {
        Log.HelpReport.LogInfo("User installing token activation");

        // Clears any leftover file first, so an "Expired" result from an earlier attempt cannot
        // end this run on its first check.
        if (File.Exists("activation")) {
            File.Delete("activation");
        }

        bool isMeshInstall = false;
        bool FailedActivate = false;
        CProgressVisible = true;
        CProgressColor = "Red";
        for (int i = 0; i != 100; i++)
        {
            if (!FailedActivate)
            {

                // After the agent is found this block is skipped for the rest of the loop, so the
                // "activation" file is no longer read.
                if (!isMeshInstall)
                {

                    AppRMM mesh = new AppRMM();
                    bool RMMmeshInstall = await mesh.IsRMMmeshagentInstall();
                    if (RMMmeshInstall)
                    {
                        Trace.WriteLine($"check installing... {RMMmeshInstall}");
                        isMeshInstall = true;
                    }
                    else if (!RMMmeshInstall)
                    {
                        Trace.WriteLine($"check installing... {RMMmeshInstall}");
                        isMeshInstall = false;
                    }

                    string path = "activation";
                    if (File.Exists(path))
                    {
                        string output = File.ReadAllText(path);
                        // Only the exact text "Expired" counts as failure. The token is cleared,
                        // and from then on steps skip the sleeps above, so the bar runs quickly to
                        // the end.
                        if (output == "Expired")
                        {
                            FailedActivate = true;
                            RMM_Token = String.Empty;
                        }

                    }
                    Thread.Sleep(1500);
                }
                if (isMeshInstall)
                {
                    Thread.Sleep(600);
                }

            }
            if (FailedActivate)
            {
                Thread.Sleep(0);
            }

            // These step checks sit outside the FailedActivate test and run even after a failure.
            // For example, an "Expired" result at step 0 means the token published here is already
            // empty.
            if (i == 1)
            {
                GetRMM.Token = RMM_Token;
                GetRMM.RmmActivationRun = true;

            }
            if (i == 15)
            {

                GetRMM.RmmActivationStop = true;

            }
            if (i == 20)
            {
                // Not awaited: the installer activation runs alongside the remaining steps, and
                // while the agent is still missing the check above can see its result on later
                // iterations.
                Task.Run(() => {
                    AppRMM rmm = new AppRMM();
                    rmm.Win_x86_RMMinstalling_activation(RMM_Token);
                });
            }

            progress?.Report(i);
        }
        // Reports stop at 99, so the final 100 is written directly.
        CProgress = 100;
        CProgressColor = "Green";
        Thread.Sleep(1000);
        CProgressVisible = false;

        /// remove activation
        if (File.Exists("activation")) {
            File.Delete("activation");
        }
        AppRMM app = new AppRMM();
        // The outcome comes from a fresh agent check after the loop, not from FailedActivate. An
        // agent present means activated; otherwise the token field returns.
        bool RMMmesh = await app.IsRMMmeshagentInstall();

        if (RMMmesh)
        {
            IsRMMtoken = false;
            // Stopping the service matches the "Stopped" state that SetInstallStatus(true, true)
            // has just shown. RMM_Token then holds display text instead of the token.
            SetInstallStatus(true, true, "RMM");
            AppRMM RMMstop = new AppRMM();
            await RMMstop.Win_x86_RMM_STOP();
            RMM_Token = "RMM is activated";

        }
        else
        {
            IsRMMtoken = true;
            SetInstallStatus(true, false, "RMM");
            Log.HelpReport.LogInfo("User not activated RMM");
        }
    }
    /// <summary>
    /// Counts 100 steps of 100 ms, about 10 s, with no work of its own; the real install is started
    /// by the progress callback in RMM at step 1. Afterwards a positive install check opens the
    /// activation popup, and a negative one shows "Install Error".
    /// </summary>
    public async void DoProcessingRMMInstall(IProgress<int> progress)
    {
        CProgressVisible = true;
        CProgressColor = "Red";
        for (int i = 0; i != 100; i++)
        {
            
            Thread.Sleep(100);

            progress?.Report(i);
        }
        CProgress = 100;
        CProgressColor = "Green";
        Thread.Sleep(500);
        CProgressVisible = false;
        AppRMM rmm=new AppRMM();
        bool checkInstall = await rmm.IsRMMinstall();

        if (checkInstall)
        {
            RMMActivation();
        }
        else
        {
            StatusRMM="Install Error";
            Log.HelpReport.LogInfo("Install error");
        }
        
    }
    /// <summary>
    /// The same 100 × 100 ms sweep and bar colors, with no install check afterwards.
    /// </summary>
    public void DoProcessing(IProgress<int> progress)
    {
        CProgressVisible = true;
        CProgressColor = "Red";
        for (int i = 0; i != 100; i++)
        {
            
            Thread.Sleep(100);

            progress?.Report(i);
        }
        CProgress = 100;
        CProgressColor = "Green";
        Thread.Sleep(500);
        CProgressVisible = false;
    }

   /// <summary>
   /// Static, so the previous protection text carries across page instances and is replaced on
   /// every IsProtected call made while GetStatus.IsConfig is set.
   /// </summary>
   static string IsLastStatusProtected{ get; set; }
     
    /// <summary>
    /// Copies the current protection text to GetStatus.Protected. It calls
    /// PushNotification.InfoProtection only when the stored previous text is non-empty and differs.
    /// For example, a previous "You're Protected" and a current "You're Not Protected" notify; a
    /// previous null or "" only stores the baseline. Nothing happens while GetStatus.IsConfig is
    /// false. The method has no await, so unawaited calls still finish before returning.
    /// </summary>
    public async Task IsProtected()
    {
        if (ObmeNo.Conn.GetStatus.IsConfig)
        {
            
        Trace.WriteLine("======= Protected Status =======");
        Trace.WriteLine($"StatusXDR:[{StatusXDR}]");
        Trace.WriteLine($"StatusRMM:[{StatusRMM}]");
        Trace.WriteLine($"StatusSASE:[{StatusSASE}]");
        Trace.WriteLine("======= Protected Status =======");

            GetStatus.Protected = IsStatusProtected;

            Trace.WriteLine($"IsStatusProtected:{IsStatusProtected}");
            Trace.WriteLine($"IsLastStatusProtected:{IsLastStatusProtected}");

            if (!String.IsNullOrEmpty(IsLastStatusProtected))
            {
                if (IsStatusProtected != IsLastStatusProtected)
                {
                    PushNotification.InfoProtection();
                }

            }
            IsLastStatusProtected = IsStatusProtected;
            
        }
    }
    string _isStatusProtected;
    /// <summary>
    /// Written only by the timer handler, as "You're Protected" or "You're Not Protected".
    /// </summary>
    public string IsStatusProtected
    {
        get => _isStatusProtected;
        set => this.RaiseAndSetIfChanged(ref _isStatusProtected, value);
    }

    bool? _isVisibleProtected;
    /// <summary>
    /// Null until the first timer tick; then true only when both registry checks pass.
    /// </summary>
    public bool? IsVisibleProtected
    {
        get => _isVisibleProtected;
        set => this.RaiseAndSetIfChanged(ref _isVisibleProtected, value);
    }

     bool? _isVisibleNotProtected;
     public bool? IsVisibleNotProtected
    {
        get => _isVisibleNotProtected;
        set => this.RaiseAndSetIfChanged(ref _isVisibleNotProtected, value);
    }

    /// <summary>
    /// A static counter across instances. The first AsyncXDR call removes the keys file and
    /// restarts, the second loads agent status, and XDRLoad resets the counter to 0. For example,
    /// page A gives 1 (cleanup), page B gives 2 (load, reset to 0), and page C gives 1 again.
    /// </summary>
    static int OnceLoad;
    async Task AsyncXDR()
    {
        Trace.WriteLine("Async XDR run checking...");
        // The button is enabled before the install check, and the isXDRinstall result below is not
        // used to change that.
        IsXDRbuttonEnable = true;
        AppXDR app = new AppXDR();
        bool isXDRinstall=await app.IsXDRinstall();
        // Incremented after the await, so the count advances only as install checks complete.
        OnceLoad++;

        if(OnceLoad==1)
        {
           await XDRkeyRemove();
            // The restart is not awaited, so the log line below is written once the restart has
            // been started.
            Task.Run(() => {
                AppXDR xdr = new AppXDR();
                xdr.RestartNetService();
            });
            Log.HelpReport.LogInfo("XDR service restarted");
        }
        if(OnceLoad==2)
        {
           await XDRLoad();
        }

    }
    /// <summary>
    /// Gets an API token, then the agent status for this machine name, and reads the result from
    /// the static AgentData.Status. Exactly "active" shows Running with a Stop button; anything
    /// else, including null, shows Stopped. Because the method is public, a direct call also resets
    /// OnceLoad.
    /// </summary>
    public async Task XDRLoad()
    {
        XDRapi app = new XDRapi();
        await app.GetTokenAsync();
        await app.GetAgentStatus(Environment.MachineName);

        Log.HelpReport.LogInfo($"XDR running on [{Environment.MachineName}]");
        await Task.Delay(200);
        IsXDR_Loading = false;
        if (ObmeNo.SyncApp.Api.AgentData.Status=="active")
         {
            IsXDR_Run = false;
            IsXDR_Stop = true;
            StatusXDR = "Running";
            StatusXDRcolor = "Green";
            StatusXDR_bLabel = "Stop Service";
        }
        else
         {
            IsXDR_Run = true;
            IsXDR_Stop = false;
            StatusXDR = "Stopped";
            StatusXDRcolor = "Red";
            StatusXDR_bLabel = "Run Service";
        }
        IsProtected();
        OnceLoad=0;




    }
    /// <summary>
    /// Deletes client.keys from the agent directory when it is present, so the restart that follows
    /// in AsyncXDR runs without it. The method has no await and completes synchronously.
    /// </summary>
    private async Task XDRkeyRemove()
    {
        string filePath = DirectoryManager.Local86XDRAgent() + "client.keys";
        if (File.Exists(filePath))
        {
            Log.HelpReport.LogInfo("XDR client.keys removed");
            File.Delete(filePath);
        }

    }
   
    /// <summary>
    /// XDR BUTTON
    /// </summary>
    async Task XDR()
    {
        // An empty ProcessorID sends the handler to the "MacOS" log line and skips the service
        // entirely.
        Trace.WriteLine("Button XDR ...");
        if(SysInfo.GetHardware.ProcessorID!=String.Empty)
        {
        AppXDR app =new AppXDR();
        bool isXDRinstall=await app.IsXDRinstall();
        if(isXDRinstall)
        {
        // IsXDR_Run doubles as the shown state: true means the service is shown stopped, so this
        // click starts it.
        if(IsXDR_Run)
        {
            IsXDRbuttonEnable = false;
            // The start runs on a worker task while the UI waits a fixed 14 s. The Running state
            // shown afterwards follows from that delay, not from a query of the service.
            Task.Run(() => {
                AppXDR xdr = new AppXDR();
                xdr.StartAgentWazuhService();
            });

            IsXDR_Run=false;
            StatusXDRcolor="#cfa638";
            StatusXDR="Pending";
            IsXDR_Loading=true;
            StatusXDR_bLabel="Loading..";
            await Task.Delay(TimeSpan.FromSeconds(14));
            IsXDR_Loading = false;
            IsXDR_Stop=true;
            StatusXDRcolor="Green";
            StatusXDR="Running";
            StatusXDR_bLabel="Stop Service";
            IsXDRbuttonEnable = true;

        }
        else if(!IsXDR_Run)
        {
            // Mirrors the start path: stop on a worker task, 14 s in "Pending", then Stopped with
            // a Run button.
            IsXDRbuttonEnable = false;
            Task.Run(() => {
                AppXDR xdr = new AppXDR();
                xdr.StopAgentWazuhService();
            });
            
            IsXDR_Stop=false;
            StatusXDRcolor="#cfa638";
            StatusXDR="Pending";
            IsXDR_Loading=true;
            StatusXDR_bLabel="Loading..";
            await Task.Delay(TimeSpan.FromSeconds(14));
            IsXDR_Loading = false;
            IsXDR_Run=true;
            StatusXDRcolor="Red";
            StatusXDR="Stopped";
            StatusXDR_bLabel="Run Service";
            IsXDRbuttonEnable = true;
        }

        }
        else
        {
            Log.HelpReport.LogInfo("XDR not found");
        }
        }
        else
        {
            Log.HelpReport.LogInfo("XDR running on MacOS");
        }

    // Reached on every path, including the not-installed and MacOS ones.
    IsProtected();
    }
    bool _isXDRbuttonEnable;
    public bool IsXDRbuttonEnable
        {
        get=>_isXDRbuttonEnable;
        set=>this.RaiseAndSetIfChanged(ref _isXDRbuttonEnable, value);
        }

    string _statusXDR;
    public string StatusXDR
    {
        get=>_statusXDR;
        set=>this.RaiseAndSetIfChanged(ref _statusXDR, value);
    }
    string _statusXDRcolor;
    public string StatusXDRcolor
    {
        get=>_statusXDRcolor;
        set=>this.RaiseAndSetIfChanged(ref _statusXDRcolor, value);
    }
    string _statusXDR_bLabel;
    public string StatusXDR_bLabel
    {
        get=>_statusXDR_bLabel;
        set=>this.RaiseAndSetIfChanged(ref _statusXDR_bLabel,value);
    }
    public ICommand bXDR {get;}
    bool _isXDR_Stop;
    public bool IsXDR_Stop 
    {
        get=>_isXDR_Stop;
        set=>this.RaiseAndSetIfChanged(ref _isXDR_Stop,value);
    }
    bool _isXDR_Run;
    public bool IsXDR_Run
    {
        get=>_isXDR_Run;
        set=>this.RaiseAndSetIfChanged(ref _isXDR_Run, value);
    }
    bool _isXDR_Loading;
    public bool IsXDR_Loading 
    {
        get=>_isXDR_Loading;
        set=>this.RaiseAndSetIfChanged(ref _isXDR_Loading,value);
    }

    /// <summary>
    /// Probes the install and the mesh agent, with three outcomes. Not installed gives an install
    /// button. Installed without the agent gives "Not Active" with the token field. Installed with
    /// the agent counts as activated and then shows Running or Stopped from IsRMMagentrunning.
    /// Clearing GetStatus.IsRMM_Pageactivation first lets the timer close the activation popup.
    /// </summary>
    async Task AsyncRMM()
    {
        GetStatus.IsRMM_Pageactivation = false;
        AppRMM rmm = new AppRMM();
        // The button is disabled during the probes and re-enabled after them on every path.
        IsRMMEnable = false;
        bool RMM = await rmm.IsRMMinstall();
        bool RMMmesh = await rmm.IsRMMmeshagentInstall();
        if (RMM)
        {   
            Log.HelpReport.LogInfo($"RMM running on {Environment.MachineName}");
            if (RMMmesh)
            {
          
                Log.HelpReport.LogInfo($"RMM mesh agent running on {Environment.MachineName}");
                // This sets "Stopped" and "Run Service" first; the running check below overrides
                // it when the agent runs, and the stopped branch keeps that label.
                SetInstallStatus(true,true,"RMM");
                AppRMM state = new AppRMM();
                bool RMMstate = await state.IsRMMagentrunning();
                if (RMMstate)
                {
                    IsRMM_Run = false;
                    IsRMM_Stop = true;
                    StatusRMMcolor = "Green";
                    StatusRMM = "Running";
                    StatusRMM_bLabel = "Stop Service";
                }
                else
                {
                    IsRMM_Run = true;
                    IsRMM_Stop = false;
                    StatusRMMcolor = "Red";
                    StatusRMM = "Stopped";
                }
                RMM_Token = "RMM is activated";
                IsRMMEnable=true;
                Log.HelpReport.LogInfo("RMM is activated");

            }
            else
            {
                SetInstallStatus(true, false, "RMM");
                IsRMMEnable=true;
                Log.HelpReport.LogInfo("RMM is not activated");

            }

        }
        else
        {
            SetInstallStatus(false,false,"RMM");
            Log.HelpReport.LogInfo("RMM not installing");
        }

        IsRMMEnable=true;

        IsProtected();
    }

    /// <summary>
    /// Button handler. Installed with the agent: starts or stops the service according to IsRMM_Run
    /// and awaits the call before updating labels. Installed without the agent: opens the
    /// activation popup. Not installed: runs the install sweep with progress.
    /// </summary>
    async void RMM()
    {
        Trace.WriteLine("Button RMM...");
        AppRMM app = new AppRMM();
        StatusRMM_bLabel="Loading..";
        IsRMMEnable = false;
        bool RMM = await app.IsRMMinstall();
        bool RMMmesh = await app.IsRMMmeshagentInstall();
        if (RMM)
        {
            if (RMMmesh)
            {
                // True means the service is shown stopped, so the click starts it.
                if (IsRMM_Run)
                {

                    AppRMM rmm = new AppRMM();
                    await rmm.Win_x86_RMM_START();
                    IsRMM_Run = false;
                    IsRMM_Stop = true;
                    StatusRMMcolor = "Green";
                    StatusRMM = "Running";
                    StatusRMM_bLabel = "Stop Service";

                    IsRMMEnable = true;
                    RMM_Token = "RMM is activated";
                }
                else if (IsRMM_Run == false)
                {
                    AppRMM rmm = new AppRMM();
                    await rmm.Win_x86_RMM_STOP();
                    IsRMM_Run = true;
                    IsRMM_Stop = false;
                    StatusRMMcolor = "Red";
                    StatusRMM = "Stopped";
                    StatusRMM_bLabel = "Run Service";

                    IsRMMEnable = true;
                }
            }
            else if (!RMMmesh)
            {
                SetInstallStatus(true, false, "RMM");
                RMMActivation();

            }
        }
        else
        {

            StatusRMM_bLabel="Loading...";
            Log.HelpReport.LogInfo("User installing RMM service");
            // Progress<int> posts each report to the synchronization context current when it was
            // created, so this callback sets bound properties there while DoProcessingRMMInstall
            // sleeps on a worker thread.
            var progress = new Progress<int>(async percent =>
            {
                IsRMMEnable = false;
                IsSASEEnable = false;
                CProgress = percent;
               

                // Report 1 arrives once per sweep, so the installer is started once, without
                // awaiting, and runs while the sweep continues.
                if (percent == 1)
                {
                    AppRMM rmm = new AppRMM();
                    rmm.Win_x86_RMMinstalling();


                }
                // For example, report 37 shows "   37 % ..." and report 85 shows "Extraction..".
                if (percent < 80)
                {
                    StatusRMM = "   " + percent.ToString() + " % ...";
                }
                if (percent >= 80 && percent <= 98)
                {
                    StatusRMM = "Extraction..";
                }


                // 99 is the last value the loop reports, so it marks completion: the buttons
                // return and RMM shows "Not Active", ready for activation.
                if (percent == 99)
                {


                    Log.HelpReport.LogInfo("RMM installation is finished!");
                    IsSASEEnable = true;
                    IsRMMEnable = true;
                    SetInstallStatus(true, false, "RMM");

                }




            });
            // DoProcessingRMMInstall is async void, so this task completes when the method reaches
            // its first await after the sweep. The install check and the popup follow later, and
            // IsProtected below runs before them.
            await Task.Run(() => DoProcessingRMMInstall(progress));
        }
        IsProtected();


    }
    bool _isRMMEnable;
    public bool IsRMMEnable 
    {
        get=>_isRMMEnable;
        set=>this.RaiseAndSetIfChanged(ref _isRMMEnable, value);
    }
    string _statusRMM;
    public string StatusRMM
    {
        get=>_statusRMM;
        set=>this.RaiseAndSetIfChanged(ref _statusRMM, value);
    }
   string _statusRMMcolor;
    public string StatusRMMcolor
    {
        get=>_statusRMMcolor;
        set=>this.RaiseAndSetIfChanged(ref _statusRMMcolor, value);
    }
   string _statusRMM_bLabel;
    public string StatusRMM_bLabel
    {
        get=>_statusRMM_bLabel;
        set=>this.RaiseAndSetIfChanged(ref _statusRMM_bLabel, value);
    }
    public ICommand bRMM { get; }
     bool _isRMM_Stop;
     public bool IsRMM_Stop 
     {
        get=>_isRMM_Stop;
        set=>this.RaiseAndSetIfChanged(ref _isRMM_Stop,value);
     }
     bool _isRMM_Run;
     public bool IsRMM_Run 
     {
        get=>_isRMM_Run;
        set=>this.RaiseAndSetIfChanged(ref _isRMM_Run,value);
     }
    bool _isRMMInstall;
    public bool IsRMMInstall
     {
        get=>_isRMMInstall;
        set=>this.RaiseAndSetIfChanged(ref _isRMMInstall,value);
     }

    string _RMM_Token;
    /// <summary>
    /// Holds the token typed into the popup, or the display text "RMM is activated" once activated.
    /// </summary>
    public string RMM_Token 
    {
        get=>_RMM_Token;
        set=>this.RaiseAndSetIfChanged(ref _RMM_Token,value);
    }
    bool _isRMMtoken;
    /// <summary>
    /// True shows the token input.
    /// </summary>
    public bool IsRMMtoken
    {
        get=>_isRMMtoken;
        set=>this.RaiseAndSetIfChanged(ref _isRMMtoken,value);
    }

    bool _isRMMactivationIcon;
    public bool IsRMMactivationIcon
    {
        get=>_isRMMactivationIcon;
        set=>this.RaiseAndSetIfChanged(ref _isRMMactivationIcon,value);
    }

    /// <summary>
    /// SASE SERVICE
    /// </summary>
    async Task AsyncSASE()
    {
        // SASE has no install probe here: it is always shown installed and not connected, and the
        // next timer tick replaces these values based on GetStatus.IsSASEconnect and the registry
        // checks.
        Log.HelpReport.LogInfo($"SASE running on {Environment.MachineName}");
        SetInstallStatus(true, false, "SASE");
            IsSASEEnable = true;
            IsSASEbgService = "Transparent";
            IsSASEstatusVisible = false;
        IsProtected();
    }
    /// <summary>
    /// Connect path: rename the DLL, call Service.SaseDirSecure, then await Service.Add on a worker
    /// task; an exception is logged and the flag stays false. Disconnect path: Service.Remove,
    /// delete the log files and the Config directory with errors ignored, clear the flag, and
    /// rename back. No labels are set here; the timer shows the new flag within about 2 s.
    /// </summary>
    async void SASE()
    {
        Trace.WriteLine("Button SASE...");
        if (!GetStatus.IsSASEconnect)
        {
            // Awaited, so the rename is done before SaseDirSecure and Service.Add run.
            await wgRename();
            Service.SaseDirSecure();

            try
            {
                await Task.Run(() => Service.Add(DirectoryManager.Local86SASEConf(),true));

                Log.HelpReport.LogInfo("SASE service is connected");
                GetStatus.IsSASEconnect = true;
            }
            catch(Exception e)
            {
                Log.HelpReport.LogInfo($"Error : {e.Message}");
            }

        }
        else
        {
            Service.Remove(DirectoryManager.Local86SASEConf(), true);
            try
            {
                File.Delete(DirectoryManager.Main360Guardx86() + "log.bin");
                File.Delete(DirectoryManager.Main360Guardx86() + "Config\\log.bin");
                // Directory.Delete without recursion needs an empty directory, which is why the
                // log.bin inside Config is deleted first; any failure is swallowed.
                Directory.Delete(DirectoryManager.Main360Guardx86()+"Config\\");
            }
            catch{};
            Log.HelpReport.LogInfo("SASE service is not connected");
            GetStatus.IsSASEconnect = false;
            wgRenameRev();

        }
        IsProtected();

        // Keeps the SASE button disabled for 3 s after each click.
        IsSASEEnable = false;
        await Task.Delay(3000);
        IsSASEEnable = true;
    }
    /// <summary>
    /// Renames "GuardService" to the DLL name in the working directory: GetDirectoryName of a bare
    /// file name is empty, so Path.Combine yields a bare name too. An existing target is deleted
    /// first because File.Move throws when the destination exists. Errors are logged, not thrown.
    /// </summary>
    async Task wgRename()
    {
       await Task.Run(() => {
        try
        {
            string filePath = "GuardService";
            string newFileName = "wireguard.dll";

            string directory = Path.GetDirectoryName(filePath);
            string newFilePath = Path.Combine(directory, newFileName);

            if (File.Exists(filePath))
            {
                if (File.Exists(newFilePath)) {
                    File.Delete(newFilePath);
                }
                File.Move(filePath, newFilePath);
            }
        }
        catch (Exception e) {
            Log.HelpReport.LogInfo($"Error : {e.Message}");
        }
       });
    }
    /// <summary>
    /// Reverse of wgRename under the same rules. The Task.Run is not awaited, so the method returns
    /// before the move happens.
    /// </summary>
    async Task wgRenameRev()
    {
        Task.Run(() => {
        try
        {
            string filePath = "wireguard.dll";
            string newFileName = "GuardService";

            string directory = Path.GetDirectoryName(filePath);
            string newFilePath = Path.Combine(directory, newFileName);

            if (File.Exists(filePath))
            {
                if (File.Exists(newFilePath)) {
                    File.Delete(newFilePath);
                }
                File.Move(filePath, newFilePath);
            }
        }
        catch (Exception e) {
            Log.HelpReport.LogInfo($"Error : {e.Message}");
        }
        });
    }
    private bool _isSASEstatusVisible;
    public bool IsSASEstatusVisible 
    {
        get=>_isSASEstatusVisible;
        set=>this.RaiseAndSetIfChanged(ref _isSASEstatusVisible,value);
    }
    private  string _isSASEbgService;
    /// <summary>
    /// "Transparent" while disconnected, "#272727" while connected.
    /// </summary>
    public  string IsSASEbgService 
    {
        get=>_isSASEbgService;
        set=>this.RaiseAndSetIfChanged(ref _isSASEbgService,value);
    }

    bool _isSASEEnable;
    public bool IsSASEEnable 
     {
        get=>_isSASEEnable;
        set=>this.RaiseAndSetIfChanged(ref _isSASEEnable,value);
    }
     string _statusSASE;
    public string StatusSASE 
        {
            get=>_statusSASE;
            set=>this.RaiseAndSetIfChanged(ref _statusSASE,value);
        }
    string _statusSASEcolor;
    public string StatusSASEcolor
        {
        get=>_statusSASEcolor;
        set=>this.RaiseAndSetIfChanged(ref _statusSASEcolor,value);
        }
    string _statusSASE_bLabel;
    public string StatusSASE_bLabel
        {
            get=>_statusSASE_bLabel;
            set=>this.RaiseAndSetIfChanged(ref _statusSASE_bLabel,value);
        }
   
    public ICommand bSASE { get; }

    bool _isSASE_Stop;
    public bool IsSASE_Stop
    {
        get=>_isSASE_Stop;
        set=>this.RaiseAndSetIfChanged(ref _isSASE_Stop,value);
    }
    
    bool _isSASE_Run;
    public bool IsSASE_Run
    {
        get=>_isSASE_Run;
        set=>this.RaiseAndSetIfChanged(ref _isSASE_Run,value);
    }
     bool _IsSASEdisabled;
    public bool IsSASEdisabled
    {
        get=>_IsSASEdisabled;
        set=>this.RaiseAndSetIfChanged(ref _IsSASEdisabled,value);
    }
    string _firstname;
    public string Firstname
    { 
        get=>_firstname;
        set=>this.RaiseAndSetIfChanged(ref _firstname,value);
    }
    string _lastname;
    public string Lastname
    {
        get=>_lastname;
        set=>this.RaiseAndSetIfChanged(ref _lastname,value);
    }
    string _description;
    public string Description
    {
        get=>_description;
        set=>this.RaiseAndSetIfChanged(ref _description,value);
    }
    int _blurPopup;
    public int BlurPopup
    {
        get=>_blurPopup;
        set=>this.RaiseAndSetIfChanged(ref _blurPopup,value);
    }
    double _popupFrame;
    public double PopupFrame
    {
        get=>_popupFrame;
        set=>this.RaiseAndSetIfChanged(ref _popupFrame,value);
    }

    bool _popupFrameHitTestVisible;
    public bool PopupFrameHitTestVisible
    {
        get=>_popupFrameHitTestVisible;
        set=>this.RaiseAndSetIfChanged(ref _popupFrameHitTestVisible,value);
    }
    bool _popupNHitTestVisible;
    public bool PopupNHitTestVisible
    {
        get=>_popupNHitTestVisible;
        set=>this.RaiseAndSetIfChanged(ref _popupNHitTestVisible,value);
    }
     double _popup;
    public double PopupN
    {
        get=>_popup;
        set=>this.RaiseAndSetIfChanged(ref _popup,value);
    }
    string _popupErrorMessage;
    public string PopupErrorMessage
    {
        get=>_popupErrorMessage;
        set=>this.RaiseAndSetIfChanged(ref _popupErrorMessage,value);
    }

    public ICommand popupActivation { get;}

    /// <summary>
    /// Opens the token popup with blur 20, frame 0.6, N 1 and hit testing on. Setting
    /// GetStatus.IsRMM_Pageactivation matters because every timer tick closes the popup while that
    /// flag is false. The method has no await and completes synchronously.
    /// </summary>
    async Task RMMActivation()
    {
        Log.HelpReport.LogInfo("The RMM activation popup appeared");
        GetStatus.IsRMM_Pageactivation=true;
        PopupFrameHitTestVisible=true;
        PopupNHitTestVisible=true;
        BlurPopup=20;
        PopupFrame=0.6;
        PopupN=1;
    }

    /// <summary>
    /// Checks the token by length only. Null, or fewer than 63 characters, gives "Token Error": an
    /// empty string shows "Token can't be empty", and any other short token shows "Token is not
    /// valid". A token of 63 or more characters closes the popup, disables both buttons and runs
    /// the activation sweep.
    /// </summary>
    public async void popupButton()
    {
        Trace.WriteLine("RMM installing token activation...");
        if (RMM_Token != null)
        {
            if (RMM_Token.Length >= 63)
            {
                PopupFrameHitTestVisible=false;
                PopupNHitTestVisible=false;
                BlurPopup=0;
                PopupFrame=0;
                PopupN=0;
                IsRMMEnable = false;
                IsSASEEnable = false;
                StatusRMM_bLabel="Loading...";
                var progress = new Progress<int>(async percent =>
                {
                    CProgress = percent;

                    // Report 1 hides the token field once activation begins.
                    if (percent == 1)
                    {
                        IsRMMtoken = false;


                    }
                    if (percent < 80)
                    {
                        StatusRMM = "   " + percent.ToString() + " % ...";
                    }
                    if (percent >= 80 && percent <= 98)
                    {
                        StatusRMM = "Activation..";
                    }
                    if (percent == 99)
                    {
                        Log.HelpReport.LogInfo("RMM installation is activated");
                        IsSASEEnable = true;
                        IsRMMEnable = true;

                    }

                });
                // DoProcessingRMMactivation is async void, so this task completes at its first
                // await inside the loop, long before activation ends.
                await Task.Run(() => DoProcessingRMMactivation(progress));
            }
            else
            {
                IsRMMEnable = true;
                StatusRMM="Token Error";
                PopupErrorMessage="Token is not valid";
                Log.HelpReport.LogInfo("Token is not valid");

                // Replaces the message just set when the string is empty.
                if (RMM_Token == string.Empty)
                {
                    PopupErrorMessage="Token can't be empty";
                    Log.HelpReport.LogInfo("Token can't be empty");

                }
            }
        }
        else
        {
            IsRMMEnable = true;
            StatusRMM="Token Error";
            PopupErrorMessage="Token can't be empty";
                Log.HelpReport.LogInfo("Token can't be empty");

        }
    }

    /// <summary>
    /// Set by the timer: true when either registry check is false.
    /// </summary>
    public bool SecurityButtonIsVisible
    {
        get => _SecurityButtonIsVisible;
        set => this.RaiseAndSetIfChanged(ref _SecurityButtonIsVisible, value);
    }

    public ICommand bWindef { get;}
    /// <summary>
    /// Opens WinDefInfo; the method has no await.
    /// </summary>
    public async void b_Windef()
    {
        WinDefInfo.Open();
    }
    bool _bWindefIsEnabled;
    /// <summary>
    /// Enabled only while WinDefInfo.GetRegistry returns false, so the button is offered only when
    /// that protection is off.
    /// </summary>
    public bool bWindefIsEnabled
    {
        get => _bWindefIsEnabled;
        set => this.RaiseAndSetIfChanged(ref _bWindefIsEnabled, value);
    }
    bool _WindefIconEnabled;
    public bool WindefIconEnabled
    {
        get => _WindefIconEnabled;
        set => this.RaiseAndSetIfChanged(ref _WindefIconEnabled, value);
    }
    bool _WindefIconDisabled;
    public bool WindefIconDisabled
    {
        get => _WindefIconDisabled;
        set => this.RaiseAndSetIfChanged(ref _WindefIconDisabled, value);
    }

    public ICommand bFirewall { get;}
    public async void b_Firewall()
    {
        Firewallinfo.Open();
    }
    bool _bFirewallIsEnabled;
    public bool bFirewallIsEnabled
    {
        get => _bFirewallIsEnabled;
        set => this.RaiseAndSetIfChanged(ref _bFirewallIsEnabled, value);
    }
    bool _FirewallIconEnabled;
    public bool FirewallIconEnabled
    {
        get => _FirewallIconEnabled;
        set => this.RaiseAndSetIfChanged(ref _FirewallIconEnabled, value);
    }
    bool _FirewallIconDisabled;
    public bool FirewallIconDisabled
    {
        get => _FirewallIconDisabled;
        set => this.RaiseAndSetIfChanged(ref _FirewallIconDisabled, value);
    }

    bool _SecurityButtonIsVisible;
    /// <summary>
    /// Timer handler, running every 2 s on a thread-pool thread and doing nothing unless
    /// GetStatus.IsConfig is set. It re-derives everything: the protection text needs both checks;
    /// each security button is offered when its check is false; the popup closes unless the
    /// activation flag is set; the user details are copied; and SASE shows connected, or "Activate"
    /// only when both checks pass, otherwise a grey "Disabled".
    /// </summary>
    void AsyncAppRunning(Object source, ElapsedEventArgs e)
    {
        if (ObmeNo.Conn.GetStatus.IsConfig)
        {
            bool Windef = WinDefInfo.GetRegistry(); 
            bool Firewall = Firewallinfo.GetRegistry();
            // Both values are already read, so the non-short-circuit & gives the same result as
            // &&.
            if (Windef & Firewall)
            {
                SecurityButtonIsVisible = false;
                IsStatusProtected = "You're Protected";

                IsVisibleProtected = true;
            }
            else
            {
                SecurityButtonIsVisible = true;
                IsStatusProtected = "You're Not Protected";
                IsVisibleProtected = false;
            }
            
            if (Windef == true)
            {
              bWindefIsEnabled = false;
              WindefIconEnabled = false;
              WindefIconDisabled = true;
            }
            else
            { 
                bWindefIsEnabled = true;
                WindefIconEnabled = true;
                WindefIconDisabled = false;
            }

            if (Firewall == true)
            {
                bFirewallIsEnabled = false;
                FirewallIconEnabled = false;
                FirewallIconDisabled = true;
            }
            else
            { 
                bFirewallIsEnabled = true;
                FirewallIconEnabled = true;
                FirewallIconDisabled = false;
            }

            // Closes the popup on each tick unless RMMActivation has set the flag; this is how the
            // flag reset in AsyncRMM closes an open popup.
            if (ObmeNo.Conn.GetStatus.IsRMM_Pageactivation==false)
            {
                IsRMMEnable = true;
                PopupFrameHitTestVisible = false;
                PopupNHitTestVisible = false;
                BlurPopup = 0;
                PopupFrame = 0;
                PopupN = 0;
            }
            
            Firstname = UserModel.FirstName;
            Lastname = UserModel.LastName;
            Description = UserModel.Description;


            if (ObmeNo.Conn.GetStatus.IsSASEconnect==true)
            {
                IsSASE_Run = false;
                IsSASE_Stop = true;
                StatusSASEcolor = "Green";
                StatusSASE = "Connected";
                StatusSASE_bLabel = "Deactivate";
                IsSASEbgService = "#272727";
                IsSASEstatusVisible = true;

            }
            else
            {
                // For example, firewall on and the other check off leaves SASE greyed out as
                // "Disabled" and not clickable.
                if (Firewall & Windef)
                {

                    IsSASE_Run = true;
                    IsSASE_Stop = false;
                    IsSASEdisabled = false;
                    IsSASEEnable = true;
                    StatusSASEcolor = "Red";
                    StatusSASE = "Not connected";
                    StatusSASE_bLabel = "Activate";

                }
                else
                {
                    IsSASE_Run = false;
                    IsSASE_Stop = false;
                    IsSASEdisabled = true;
                    IsSASEEnable = false;
                    StatusSASEcolor = "#6b6b6b";
                    StatusSASE = "Not connected";
                    StatusSASE_bLabel = "Disabled";
                }

                IsSASEbgService = "Transparent";
                IsSASEstatusVisible = false;
            }

        }


    }

    /// <summary>
    /// Fixed values; assigning either one throws NotSupportedException.
    /// </summary>
    public override bool _Login
    {
        get => true;
        protected set => throw new NotSupportedException();
    }
    public override bool _Logout
    {
        get => false;
        protected set => throw new NotSupportedException();
    }
}
