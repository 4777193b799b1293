/*
 * Drives the main window: a sign-in form, a two-factor prompt, switching between the config,
 * dashboard and login pages, and the update and tray-exit prompts. The constructor restores
 * remembered credentials and starts a one-second timer that watches for a tray exit request.
 * ExecuteLoginCommand signs in through Firesync and loads the user record. It then picks a 2FA
 * dialog, registers this machine with the agent service unless the E2E debug flag is set, and
 * stores login and remember-me rows in the local database. The 2FA dialog commands finish by
 * calling NavigateLogin. The view's visibility flags are set together through LoadingVisible,
 * TFAlogin and IsExitPrompt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using DynamicData;
using FirebaseAdmin;
using FirebaseAdmin.Auth;
using ObmeNo.AppInfo;
using ObmeNo.Conn;
using ObmeNo.Dir;
using ObmeNo.Encdec;
using ObmeNo.Fire;
using ObmeNo.Log;
using ObmeNo.Models;
using ObmeNo.Security.TFA;
using ObmeNo.SyncApp;
using ObmeNo.SyncApp.Api;
using ObmeNo.SysInfo;
using ObmeNo.TunnelDll;
using ReactiveUI;
using System;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using System.Xml;

namespace ObmeNo.ViewModels;
public class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Created in the constructor; every sign-in, app-info and user-data call in this class goes
    /// through this one instance.
    /// </summary>
    Firesync? firebaseInit;
    /// <summary>
    /// Null until a login finds the user's record; NavigateLogin reads its SASEconfig and
    /// _bProceedDialog2 saves it back.
    /// </summary>
    UserData? userData;
    static int loadCountApp = 0;

    private PageViewModelBase _CurrentPage;
    /// <summary>
    /// Uid of the signed-in user, set only after ExecuteLoginCommand finds user data, then passed
    /// to the login, remember-me and SaveUserData calls.
    /// </summary>
    private string UID { get; set; }
    bool _isRememberMe;
    string _username;
    string _Password;
    bool? _IsVisibleSmenu;
    bool? _IsVisibleFormLogin;
    bool? _IsVisibleBLogout;
    bool? _IsVisibleUserControl;
    /// <summary>
    /// One instance serves the whole registration sequence; initWazuh calls GetLatestAuth on it
    /// before any group or agent call.
    /// </summary>
    XDRapi xdrApi = new XDRapi();

    public MainWindowViewModel()
    {
        MainFrameIsVisible = true;
        ExitAppFromTray();
        GetStatus.IsConfig = false;

        firebaseInit = new Firesync();
        LoadingVisible(true, false);

        rememberMe();

        // Field initializers run before the constructor body, so Pages already holds its three
        // view models here and index 0 is the ConfigViewModel.
        _CurrentPage = Pages[0];

        // The commands below are gated crosswise: BLogin can run only while the current page's
        // _Logout is true, and BLogout only while its _Login is true. Both observables follow a
        // CurrentPage swap as well as changes to the flag on the page.
        IObservable<bool> _CanLogin = this.WhenAnyValue(x => x.CurrentPage._Login);
        IObservable<bool> _CanLogout = this.WhenAnyValue(x => x.CurrentPage._Logout);

        LoginCommand = ReactiveCommand.Create(ExecuteLoginCommand);
        BLogin = ReactiveCommand.Create(NavigateLogin, _CanLogout);
        BLogout = ReactiveCommand.Create(NavigateLogout, _CanLogin);


        bYesDialog1 = ReactiveCommand.Create(_bYesDialog1);
        bNoDialog1 = ReactiveCommand.Create(_bNoDialog1);

        bProceedDialog2 = ReactiveCommand.Create(_bProceedDialog2);


        bEnterDialog3 = ReactiveCommand.Create(_bEnterDialog3);

        ExitYes = ReactiveCommand.Create(exitYes);
        ExitNo = ReactiveCommand.Create(exitNo);

        UpdateYes = ReactiveCommand.Create(updateYes);
        UpdateNo = ReactiveCommand.Create(updateNo);

        // The tray message command runs the same sign-in routine as LoginCommand.
        Traymsg = ReactiveCommand.Create(ExecuteLoginCommand);

        IsButtonUpdateEnabled = true;
        Trace.WriteLine("Main view model..........................");
    }

    /// <summary>
    /// Order matters: NavigateLogin and NavigateLogout branch on the index of CurrentPage in this
    /// array, with the config page at 0, dashboard at 1 and login at 2.
    /// </summary>
    private readonly PageViewModelBase[] Pages = new PageViewModelBase[]
    {
            new ConfigViewModel(),
            new DashboardViewModel(),
            new LoginViewModel()
    };

    public PageViewModelBase CurrentPage
    {
        get => _CurrentPage;
        private set => this.RaiseAndSetIfChanged(ref _CurrentPage, value);
    }
    private async Task ExecuteLoginCommand()
    {        
        // Hides every panel and shows only the loading indicator while sign-in runs.
        LoadingVisible(false, true);
        Trace.WriteLine("ExecuteLoginCommand....");

        var app = await firebaseInit.InitWithCredentialJson(true);
        await firebaseInit.GetInfoApp();
        firebaseInit.GetRMMParameter();


        (string token, UserRecord userRecord, Exception? err) = await firebaseInit.SignInWithPassword(Username, Password);

        // A null error means the password sign-in succeeded, so userRecord can be used from here
        // on.
        if (err is null)
        {
            // When AppVersion.IsAppUpdate is true, the update prompt replaces the main frame;
            // otherwise the main frame stays and the prompt stays hidden.
            PromptUpdateIsVisible = AppVersion.IsAppUpdate;
            MainFrameIsVisible = !AppVersion.IsAppUpdate;
            userData = await firebaseInit.GetUserData(userRecord.Uid);
            if (userData != null)
            {
                Trace.WriteLine("Login OK [ID]              : " + userRecord.Uid);
                Trace.WriteLine($"Login OK [organization_id] : {userData.OrganizationId}");
                UserModel.Email = Username;

                // A user with no stored TFAid gets a new id from SetupTFA.Init and sees dialog 1,
                // which offers setup. A user with one goes straight to dialog 3 to enter a code.
                // Dialog 1's yes leads to dialog 2, whose Proceed saves userData and opens dialog
                // 3; its no finishes login without a code.
                if (userData.TFAid is null)
                {
                    LoadingVisible(true, false);
                    var tfaResult = SetupTFA.Init();
                    UserModel.tfaID = tfaResult;
                    TFAlogin(true, false, false);
                    Trace.WriteLine("Login TFA                  : " + userData.TFAid);
                }
                else
                {
                    Trace.WriteLine("Login TFA Ready            : " + userData.TFAid);
                    UserModel.tfaID = userData.TFAid;
                    TFAlogin(false, false, true);
                }                

                // Group names the agent is placed in. For example, OrganizationId 42 and Uid "abc"
                // give "prod_42" and "user_abc".
                var groupStr = "prod_" + userData.OrganizationId.ToString();
                var userGroupStr = "user_" + userRecord.Uid;


                Trace.WriteLine("------------------------ IniWazuh -------------------------------");
                Trace.WriteLine("groupStr       :" + groupStr);
                Trace.WriteLine("userGroupStr   :" + userGroupStr);
                Trace.WriteLine("-----------------------------------------------------------------");

                UID = userRecord.Uid;

                // With DebugTest set, agent registration is skipped, so test runs sign in without
                // touching the agent service or its config file.
                if (!AppTest.E2ETest.DebugTest)
                {
                    await initWazuh(userGroupStr, groupStr);
                }
                

                
                // The logged-in flag is recorded on every successful login; SaveConfig stores
                // credentials only when IsRememberMe is on.
                saveLoginData(UID);
                SaveConfig(Username, Password, UID);
            }
            else
            {
                // Sign-in worked but no user record came back, so the form is shown again with a
                // message.
                LoadingVisible(true, false);
                ErrorMessage = "* User data not found";
            }
        }
        else
        {
            // Any sign-in error is logged with its message, while the user sees a generic
            // credentials message.
            HelpReport.LogInfo("Login failed: " + err.Message);
            LoadingVisible(true, false);
            ErrorMessage = "* Incorrect username or password";
        }
    }
    /// <summary>
    /// The groups must exist before NewAgentRegister assigns the agent to them and writes them into
    /// the enrollment config. The local agent service is created and started only after that config
    /// is written.
    /// </summary>
    private async Task initWazuh(string userGroupStr, string groupStr)
    {
        await Task.Run(xdrApi.GetLatestAuth);
        await xdrApi.CreateGroupIfNotExist("default");
        await xdrApi.CreateGroupIfNotExist(userGroupStr);
        await xdrApi.CreateGroupIfNotExist(groupStr);

        await NewAgentRegister(groupStr, userGroupStr);

        AppXDR appXDR = new AppXDR();
        await appXDR.CreateAgentWazuhService();
        await appXDR.StartAgentWazuhService();
    }
    /// <summary>
    /// If an agent with this machine's name already exists, its key is fetched and imported using
    /// AgentData.ID, and it is assigned to the three groups. The enrollment block in ossec.conf is
    /// rewritten in both cases.
    /// </summary>
    private async Task NewAgentRegister(string groupStr, string userGroupStr)
    {
        bool IsAgentExist = await xdrApi.IsAgentExist(Environment.MachineName);

        if (IsAgentExist)
        {
            string key = await xdrApi.GetAgentDataById(AgentData.ID);
            await xdrApi.ImportAgentKeyWithWazuh(key);

            await xdrApi.AssignAgentToGroup(AgentData.ID, "default");
            await xdrApi.AssignAgentToGroup(AgentData.ID, groupStr);
            await xdrApi.AssignAgentToGroup(AgentData.ID, userGroupStr);
        }

        await EnrollmentAgentViaOssecConf(groupStr, userGroupStr);
    }
    /// <summary>
    /// Loads ossec.conf from the agent directory and swaps any enrollment element for a new one
    /// that names this machine and the three groups. For example, "prod_42" and "user_abc" give
    /// "&lt;groups&gt;default,prod_42,user_abc&lt;/groups&gt;". Any exception, such as a missing
    /// file or bad XML, is logged and swallowed, so the login flow continues.
    /// </summary>
    public async Task EnrollmentAgentViaOssecConf(string groupStr, string userGroupStr)
    {
        string filePath = DirectoryManager.Local86XDRAgent() + "ossec.conf";
        try
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(filePath);

            var xmlFragment = "<enrollment><agent_name>" + Environment.MachineName
            + "</agent_name>"
            + $"<groups>default,{groupStr},{userGroupStr}</groups>"
            + "</enrollment>";

            XmlDocument fragmentDoc = new XmlDocument();
            fragmentDoc.LoadXml(xmlFragment);

            XmlNode clientNode = xmlDoc.SelectSingleNode("//client");
            if (clientNode != null)
            {
                // The XPath starts with //, so it matches the first enrollment element anywhere in
                // the document, not only below client.
                XmlNode serverNode = clientNode.SelectSingleNode("//enrollment");
                if (serverNode != null)
                {
                    clientNode.RemoveChild(serverNode);
                    xmlDoc.Save(filePath);
                }

                // The node comes from fragmentDoc, so it has to be imported into xmlDoc first;
                // XmlNode.AppendChild throws for a node owned by another document.
                XmlNode importedNode = xmlDoc.ImportNode(fragmentDoc.DocumentElement, true);
                clientNode.AppendChild(importedNode);
                xmlDoc.Save(filePath);

                HelpReport.LogInfo("XML file has been successfully updated");
            }
            else
            {
                HelpReport.LogInfo("<client> element not found in the XML file");
            }
        }
        catch (Exception ex)
        {
            HelpReport.LogInfo($"{ex.Message}");
        }
    }

    /// <summary>
    /// Uses the fixed ID 1, the same key that saveLogoutData and the remember-me records use.
    /// </summary>
    public void saveLoginData(string uid)
    {
        var loginData = new LoginData
        {
            ID = 1,
            IsLoggedIn = true,
            Uid = uid
        };

        var dbLite = DbLite.GetDatabaseInstance();
        DbLite.SaveLoginData(dbLite, loginData);
    }
    public void saveLogoutData(string uid)
    {
        // Marks the session as logged out and blanks the uid under the same ID 1.
        var loginData = new LoginData
        {
            ID = 1,
            IsLoggedIn = false,
            Uid = string.Empty
        };

        var dbLite = DbLite.GetDatabaseInstance();
        DbLite.SaveLoginData(dbLite, loginData);
    }

    /// <summary>
    /// Sets one of three panel states. With loading true, everything is hidden and the indicator
    /// shows. With loading false and formlogin true, only the login form shows. With both false,
    /// the menu, user control and logout button show. The returned task then waits 3 seconds, so
    /// NavigateLogout, which awaits two calls, takes about 6 seconds.
    /// </summary>
    private async Task LoadingVisible(bool formlogin, bool loading)
    {
        if (loading == false)
        {
            IsLoading = false;
            if (formlogin)
            {
                IsVisibleBLogout = false;
                IsVisibleSmenu = false;
                IsVisibleUserControl = false;
                IsVisibleFormLogin = true;
            }
            else if (formlogin == false)
            {
                IsVisibleBLogout = true;
                IsVisibleSmenu = true;
                IsVisibleUserControl = true;
                IsVisibleFormLogin = false;
            }
        }
        else
        {
            IsVisibleBLogout = false;
            IsVisibleSmenu = false;
            IsVisibleUserControl = false;
            IsVisibleFormLogin = false;
            IsLoading = true;
        }
        await Task.Delay(3000);
    }

    #region Navigation Login/Logout
    public ICommand LoginCommand { get; }
    public ICommand BLogin { get; }
    /// <summary>
    /// Only when the current page is Pages[0] does this set IsConfig, write the user's SASE config
    /// and remove the marker file; other pages just log the index and push the protection notice.
    /// </summary>
    private async void NavigateLogin()
    {
        int _index = Pages.IndexOf(CurrentPage);
        Trace.WriteLine($"NavigateLogin index page: {_index}");
        CurrentPage = Pages[_index];
        PushNotification.InfoProtection();

        if (_index == 0)
        {
            GetStatus.IsConfig = true;
            HelpReport.LogInfo("Login button fired");
            // SaseDirSecure runs before the write; a failure of either is logged and the
            // navigation still finishes.
            if (userData?.SASEconfig != null)
            {
                try
                {
                    Service.SaseDirSecure();
                    File.WriteAllText(DirectoryManager.Local86SASEConf(), userData.SASEconfig);
                }
                catch (Exception ex)
                {
                    HelpReport.LogInfo("SASE config not written: " + ex.Message);
                }
            }

            // The file named by the fixed string under LocalAppData is removed on a pool thread;
            // NavigateLogout removes the same file.
            _ = Task.Run(() =>
            {
                string createFile = DirectoryManager.LocalAppData() + "EB4E3F359C9B99E";
                if (File.Exists(createFile))
                {
                    File.Delete(createFile);
                }
            });
        }
    }

    public ICommand BLogout { get; }
    /// <summary>
    /// Subtracting one makes the logout branch run from Pages[0]: index 0 gives -1, while the
    /// dashboard at 1 gives 0 and skips it.
    /// </summary>
    private async void NavigateLogout()
    {
        await LoadingVisible(false, true);
        int _index = Pages.IndexOf(CurrentPage) - 1;

        if (_index < 0)
        {
            HelpReport.LogInfo($"Logout button fired [{_index}]");
            CurrentPage = Pages[0];
            // Reloads any remembered credentials so the form is refilled, then writes the
            // logged-out row.
            rememberMe();
            saveLogoutData(UID);

            GetStatus.IsConfig = false;

            _ = Task.Run(() =>
            {
                string createFile = DirectoryManager.LocalAppData() + "EB4E3F359C9B99E";
                if (File.Exists(createFile))
                {
                    File.Delete(createFile);
                }
            });
        }
        await LoadingVisible(true, false);
    }
    #endregion

    /// <summary>
    /// Restores remembered credentials; it is called from the constructor and again after logout.
    /// </summary>
    public async void rememberMe()
    {
        LoadConfig();
    }

    public bool IsRememberMe
    {
        get { return _isRememberMe; }
        // The clear runs on every set to false, even when the value is unchanged, because the
        // check follows RaiseAndSetIfChanged. Unticking wipes the stored username, password and
        // uid at once.
        set
        {
            this.RaiseAndSetIfChanged(ref _isRememberMe, value);
            if (!IsRememberMe)
            {
                var rememberData = new RememberLogin
                {
                    ID = 1,
                    Username = string.Empty,
                    Password = string.Empty,
                    IsRemember = false,
                    Uid = string.Empty
                };

                var dbLite = DbLite.GetDatabaseInstance();
                DbLite.RememberLoginData(dbLite, rememberData);

                HelpReport.LogInfo($"Remember me [{IsRememberMe}]");
            }
        }
    }
    
    /// <summary>
    /// Only when IsRememberMe is on, the password is encrypted with TaltedexSec.EncryptA before it
    /// is stored under ID 1. Errors are logged so the login still completes.
    /// </summary>
    public void SaveConfig(string username, string password, string uid)
    {
        try
        {
            if (IsRememberMe)
            {
                string passEnc = TaltedexSec.EncryptA(password, true);
                var rememberData = new RememberLogin
                {
                    ID = 1,
                    IsRemember = true,
                    Username = username,
                    Password = passEnc,
                    Uid = uid
                };

                var dbLite = DbLite.GetDatabaseInstance();
                DbLite.RememberLoginData(dbLite, rememberData);
            }
        }
        catch (Exception ex)
        {
            HelpReport.LogInfo("Error save config: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing when the database file is missing. Any exception, including a failed decrypt,
    /// is caught and leaves Username, Password and IsRememberMe as they were.
    /// </summary>
    public async void LoadConfig()
    {
        string dbFile = DbLite.AppLocalDataDB;
        if (File.Exists(dbFile))
        {
            try
            {

                var dbLite = DbLite.GetDatabaseInstance();
                var rememberLogin = DbLite.GetRememberLogin(dbLite);

                if (rememberLogin != null)
                {
                    Trace.WriteLine("Username: " + rememberLogin.Username);
                    Trace.WriteLine($"IsRemember: {rememberLogin.IsRemember}");
                    Trace.WriteLine($"ID: {rememberLogin.ID}");

                    // Decrypts with the same flag that SaveConfig uses when encrypting.
                    string passDec = TaltedexSec.DecryptA(rememberLogin.Password, true);

                    // IsRememberMe is set first; if the stored flag is false, its setter blanks
                    // the stored row, but the username and password assigned next come from the
                    // record already read.
                    IsRememberMe = rememberLogin.IsRemember;
                    Username = rememberLogin.Username;
                    Password = passDec;
                }
                
            }
            catch
            {
                Trace.WriteLine("Login data not found!");
            }
        }
    }

    public string Username
    {
        get { return _username; }
        set
        {
            this.RaiseAndSetIfChanged(ref _username, value);
        }
    }
    public string Password
    {
        get { return _Password; }
        set
        {
            this.RaiseAndSetIfChanged(ref _Password, value);
        }
    }

    public bool? IsVisibleSmenu
    {
        get { return _IsVisibleSmenu; }
        set { this.RaiseAndSetIfChanged(ref _IsVisibleSmenu, value); }
    }
    public bool? IsVisibleFormLogin
    {
        get { return _IsVisibleFormLogin; }
        set { this.RaiseAndSetIfChanged(ref _IsVisibleFormLogin, value); }
    }
    public bool? IsVisibleBLogout
    {
        get { return _IsVisibleBLogout; }
        set { this.RaiseAndSetIfChanged(ref _IsVisibleBLogout, value); }
    }
    public bool? IsVisibleUserControl
    {
        get { return _IsVisibleUserControl; }
        set { this.RaiseAndSetIfChanged(ref _IsVisibleUserControl, value); }
    }

    #region VIEW MESSAGES
    string? _errorMessage;
    /// <summary>
    /// The change is raised on every set, even with the same text, so repeating a message still
    /// notifies the view; RaisePropertyChanged takes the property name from the caller.
    /// </summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        set 
        { 
            _errorMessage = value;
            this.RaisePropertyChanged();
        }
    }

    private ICommand Traymsg { get; }
    #endregion
    bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            this.RaiseAndSetIfChanged(ref _isLoading, value);
        }
    }

    #region TFA Division
    bool _isPopupTFA;
    bool _TFAdialog1;
    bool _TFAdialog2;
    bool _TFAdialog3;

    string _TFAsecretCode;

    /// <summary>
    /// With any flag set, the popup is hidden, the loading indicator shows for 1.2 seconds, and
    /// then the popup returns with exactly one dialog visible. Later checks win, so a call with
    /// both dialog2 and dialog3 true leaves only TFAdialog3 on. With all flags false, the popup
    /// closes and after 2.5 seconds the main menu and user control show.
    /// </summary>
    private async Task TFAlogin(bool dialog1, bool dialog2, bool dialog3)
    {
        if (dialog1 | dialog2 | dialog3)
        {
            IsPopupTFA = false;
            LoadingVisible(true, true);
            await Task.Delay(1200);
            LoadingVisible(true, false);
            IsPopupTFA = true;
            if (dialog1)
            {
                TFAdialog1 = true;
                TFAdialog2 = false;
                TFAdialog3 = false;
            }

            if (dialog2)
            {
                TFAdialog1 = false;
                TFAdialog2 = true;
                TFAdialog3 = false;
            }

            if (dialog3)
            {
                TFAdialog1 = false;
                TFAdialog2 = false;
                TFAdialog3 = true;
            }
        }
        else
        {
            IsPopupTFA = false;
            LoadingVisible(true, true);
            await Task.Delay(2500);
            LoadingVisible(false, false);
        }
    }

    public bool IsPopupTFA
    {
        get => _isPopupTFA;
        set
        {
            this.RaiseAndSetIfChanged(ref _isPopupTFA, value);
        }
    }


    public bool TFAdialog1
    {
        get => _TFAdialog1;
        set
        {
            this.RaiseAndSetIfChanged(ref _TFAdialog1, value);
        }
    }

    public bool TFAdialog2
    {
        get => _TFAdialog2;
        set
        {
            this.RaiseAndSetIfChanged(ref _TFAdialog2, value);
        }
    }

    public bool TFAdialog3
    {
        get => _TFAdialog3;
        set
        {
            this.RaiseAndSetIfChanged(ref _TFAdialog3, value);
        }
    }

    public string TFAsecretCode
    {
        get => _TFAsecretCode;
        // After the change is raised, the backing field keeps only the first run of digits: "12
        // 34" becomes "12", and "abc" becomes an empty string because a failed Match has an empty
        // value.
        set
        {
            this.RaiseAndSetIfChanged(ref _TFAsecretCode, value);
            Match match = Regex.Match(_TFAsecretCode, @"\d+");
            if (match != null)
            {
                _TFAsecretCode = match.ToString();
            }
        }
    }

    public ICommand bYesDialog1 { get; }
    /// <summary>
    /// Yes on dialog 1 moves to dialog 2.
    /// </summary>
    public async void _bYesDialog1()
    {
        Trace.WriteLine("Yes dialog 1...");

        await TFAlogin(false, true, false);
    }

    public ICommand bNoDialog1 { get; }
    /// <summary>
    /// No on dialog 1 closes the popup, shows the main panels and navigates without asking for a
    /// code.
    /// </summary>
    public async void _bNoDialog1()
    {
        Trace.WriteLine("No dialog 1...");
        await TFAlogin(false, false, false);
        NavigateLogin();

        HelpReport.LogInfo("Without 2FA login success!");
        ErrorMessage = string.Empty;
        LoadingVisible(false, false);
    }

    public ICommand bProceedDialog2 { get; }
    /// <summary>
    /// Saves userData under UID before opening dialog 3 for code entry.
    /// </summary>
    public async void _bProceedDialog2()
    {
        Trace.WriteLine("Proceed dialog 2...");

        firebaseInit.SaveUserData(userData, UID);

        await TFAlogin(false, false, true);
    }

    public ICommand bEnterDialog3 { get; }
    public async void _bEnterDialog3()
    {
        // Both comparisons are evaluated with the non-short-circuit &, and neither throws on null,
        // so only a non-empty code reaches SetupTFA.Verify against UserModel.tfaID.
        if (TFAsecretCode != null & TFAsecretCode != string.Empty)
        {
            var credTFA = SetupTFA.Verify(UserModel.tfaID, TFAsecretCode);

            if (credTFA)
            {
                TFAsecretCode = string.Empty;
                await TFAlogin(false, false, false);
                NavigateLogin();

                HelpReport.LogInfo("2FA login success!");
                ErrorMessage = string.Empty;
            }
            else
            {
                // On a wrong code, the code is cleared and TFAlogin ends on the main panels; the
                // LoadingVisible call below then shows the login form again.
                TFAsecretCode = string.Empty;
                await TFAlogin(false, false, false);
                ErrorMessage = $"   * Incorrect 2FA Code, try again!";
                HelpReport.LogInfo(ErrorMessage);
                LoadingVisible(true, false);
            }

        }
    }
    #endregion


    #region Update
    bool _IsButtonUpdateEnabled;
    public bool IsButtonUpdateEnabled
    {
        get { return _IsButtonUpdateEnabled; }
        set { this.RaiseAndSetIfChanged(ref _IsButtonUpdateEnabled, value); }
    }

    public ICommand UpdateYes { get; }
    /// <summary>
    /// Disables the button so the update cannot start twice, then runs UpdateApp and after 15 ms
    /// sets GetStatus.IsAppExit.
    /// </summary>
    public async void updateYes()
    {
        HelpReport.LogInfo("Update YES");
        IsButtonUpdateEnabled = false;
        QuareBex quareBex = new QuareBex();
        quareBex.UpdateApp();
        await Task.Delay(15);
        GetStatus.IsAppExit = true;
    }

    public ICommand UpdateNo { get; }
    /// <summary>
    /// Declining the update puts the main frame back in place of the prompt.
    /// </summary>
    public async void updateNo()
    {
        HelpReport.LogInfo("Update NO");
        MainFrameIsVisible = true;
        PromptUpdateIsVisible = false;
    }
    #endregion

    static System.Timers.Timer exitTick = null;
    public void ExitAppFromTray()
    {
        exitTick?.Dispose(); // one timer: the newest window's
        // System.Timers.Timer repeats by default, so exitEvent runs on a pool thread about once a
        // second for the life of the app.
        exitTick = new System.Timers.Timer(TimeSpan.FromSeconds(1));
        exitTick.Elapsed += exitEvent!;
        exitTick.Start();
    }
    /// <summary>
    /// The handler runs off the UI thread, so the UI changes are posted to the dispatcher. The
    /// PromptExitIsVisible check stops a new post every second while the prompt is already open.
    /// </summary>
    public void exitEvent(object s, ElapsedEventArgs e)
    {
        if (GetStatus.IsAppExitOnTray && !PromptExitIsVisible)
        {
            Dispatcher.UIThread.Post(() =>
            {
                TFAlogin(false, false, false);
                HelpReport.LogInfo("User clicked button on tray exit");
                IsExitPrompt(true);
            });
        }
    }
    /// <summary>
    /// True swaps the main frame for the exit prompt and hides any update prompt; false restores
    /// the main frame and hides both prompts.
    /// </summary>
    public async void IsExitPrompt(bool exit)
    {
        if (exit)
        {
            MainFrameIsVisible = false;
            PromptExitIsVisible = true;
            IsButtonExitEnabled = true;
            PromptUpdateIsVisible = false;
        }
        else
        {
            MainFrameIsVisible = true;
            PromptExitIsVisible = false;
            IsButtonExitEnabled = false;
            PromptUpdateIsVisible = false;
        }
    }

    bool _mainFrameIsVisible;
    public bool MainFrameIsVisible
    {
        get { return _mainFrameIsVisible; }
        set { this.RaiseAndSetIfChanged(ref _mainFrameIsVisible, value); }
    }

    bool _promptExitIsVisible;
    public bool PromptExitIsVisible
    {
        get { return _promptExitIsVisible; }
        set { this.RaiseAndSetIfChanged(ref _promptExitIsVisible, value); }
    }

    bool _promptUpdateIsVisible;
    public bool PromptUpdateIsVisible
    {
        get { return _promptUpdateIsVisible; }
        set { this.RaiseAndSetIfChanged(ref _promptUpdateIsVisible, value); }
    }

    private bool _isButtonExitEnabled;
    public bool IsButtonExitEnabled
    {
        get { return _isButtonExitEnabled; }
        set { this.RaiseAndSetIfChanged(ref _isButtonExitEnabled, value); }
    }


    public ICommand ExitYes { get; }
    /// <summary>
    /// Only logs the choice; no other step is taken here.
    /// </summary>
    public async void exitYes()
    {
        HelpReport.LogInfo("Button prompt exit: 'YES'");
    }

    public ICommand ExitNo { get; }
    /// <summary>
    /// Clearing IsAppExitOnTray is needed, or the next timer tick would open the prompt again
    /// within a second.
    /// </summary>
    public async void exitNo()
    {
        HelpReport.LogInfo("Button prompt exit: 'NO'");
        IsExitPrompt(false);
        GetStatus.IsAppExitOnTray = false;
    }

    
}
