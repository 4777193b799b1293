using ObmeNo.Conn;
using ObmeNo.Models;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;
using Windows.UI.Notifications;
namespace ObmeNo.SysInfo;

public static class PushNotification
{
    private static System.Timers.Timer _remindMe;
    private static int loadCount = 0, _remindCount = 0, _remindUpdate = 0;
   
    public static void InfoProtection()
    {
        string imagePathProtected = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Protected.png");
        string imagePathNotProtected = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "NotProtected.png");

        if (GetStatus.Protected == "You're Protected")
        {
            var toast = new ToastContentBuilder()
                .AddText(GetStatus.Protected)
                .AddAttributionText("Your computer is fully protected and not at risk")
                    .AddAppLogoOverride(new Uri(imagePathProtected))
            .AddVisualChild(
                new AdaptiveProgressBar()
                {
                    Title = "Security Measures",
                    Value = 1,
                    ValueStringOverride = "3/3",
                    Status = "Protection level..."
                }
            );

            toast.Show();
        }
        else if (GetStatus.Protected == "You're Not Protected")
        {
            var toast = new ToastContentBuilder()
                .AddText(GetStatus.Protected)
                .AddAttributionText("Your computer is not fully protected maybe at risk")
                    .AddAppLogoOverride(new Uri(imagePathNotProtected))
            .AddVisualChild(
                new AdaptiveProgressBar()
                {
                    Title = "Security Measures",
                    Value = 0.60,
                    ValueStringOverride = "1/3",
                    Status = "Protection level..."
                }
            );

            toast.Show();
        }

    }

    public static void InfoUpdate()
    {
        _remindCount = 0;
        AppUpdate load = DbLite.GetAppUpdate(DbLite.GetDatabaseInstanceOther());


        if (load != null)
        {
            Trace.WriteLine($"Get data from data.db... {load.IsAppUpdate}");

            if (load.IsAppUpdate == true)
            {
                if (loadCount == 0)
                {
                    Trace.WriteLine($"else RemindUpdate()");
                    RemindUpdate();
                    loadCount = loadCount + 1;
                }

                if (load.RemindUpdate == 0)
                {
                    return;
                }
                else 
                {
                    _remindUpdate = load.RemindUpdate;
                }
                
            }
        }
    }

    public static void RemindUpdate()
    {
        _remindMe = new System.Timers.Timer(1000);
        _remindMe.Elapsed += RemindMeIn;
        _remindMe.Start();
    }

    public static void RemindMeIn(object interval, ElapsedEventArgs e)
    {
        {
            if (_remindUpdate == _remindCount)
            {
                Trace.WriteLine($"_remindUpdate == _remindCount {_remindCount}");
                ShowUpdate();

                if (_remindUpdate >= 0)
                {
                    if (_remindUpdate == _remindCount)
                    {
                        _remindCount = 0;
                    }
                }

            }

            _remindCount = _remindCount + 1;
        }
    }

    public static void ShowUpdate()
    {
        string imagePathUpdate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "taltedex-update.png");
        var builder = new ToastContentBuilder()
        .AddText("Software Update Available")
        .AddAttributionText("Update Available, version " + $"{AppInfo.AppVersion.LatestTaltedex360}!")
            .AddAppLogoOverride(new Uri(imagePathUpdate))
        .SetToastDuration(ToastDuration.Long);
        builder
        .AddButton(new ToastButton()
        .SetContent("Remind me in 30 min").AddArgument("action", "remindMe"));

        if (GetStatus.IsWindowHide)
        {
            builder.AddArgument("action", "showApp").AddButton(new ToastButton()
            .SetContent("Show").AddArgument("action", "showApp"));
        }
        else
        {
            builder.AddArgument("action", "showApp")
           .AddButton(new ToastButton()
           .SetContent("Hide").AddArgument("action", "showApp"));
        }

        builder.Show(toast => {
            toast.ExpirationTime = DateTime.Now.AddMinutes(3);
        });

    }
}
