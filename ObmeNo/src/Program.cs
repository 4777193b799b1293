using Avalonia;
using Avalonia.ReactiveUI;
using System;

namespace ObmeNo;

internal sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The SASE tunnel service runs this program again: "/service <config file> <pid>"
        if (args.Length == 3 && args[0] == "/service")
        {
            TunnelDll.Service.Run(args[1]);
            return;
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI();
}
