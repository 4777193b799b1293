// Stand-in for the Windows notification center behind Microsoft.Toolkit.Uwp.Notifications and
// Windows.UI.Notifications, compiled into ObmeNo on non-Windows builds only (the package's net5.0
// build has no Show() there). Show writes the toast's texts to the console, each button with the arguments
// its click would hand to OnActivated (its own, then the toast's for keys it lacks); nothing activates a toast.
using System.Collections.Generic;
using Windows.UI.Notifications;

namespace Windows.UI.Notifications
{
    public class ToastNotification
    {
        public DateTimeOffset? ExpirationTime { get; set; }
    }
}

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastDuration
    {
        Short,
        Long,
    }

    public class AdaptiveProgressBar
    {
        public string Title { get; set; }
        public double Value { get; set; }
        public string ValueStringOverride { get; set; }
        public string Status { get; set; }
    }

    public class ToastButton
    {
        public string Content { get; private set; }

        internal Dictionary<string, string> Arguments { get; } = new();

        public ToastButton SetContent(string content)
        {
            Content = content;
            return this;
        }

        public ToastButton AddArgument(string key, string value)
        {
            Arguments[key] = value;
            return this;
        }
    }

    public class ToastArguments
    {
        private readonly Dictionary<string, string> values = new();

        public string this[string key] => values[key];

        public static ToastArguments Parse(string toastArgumentsStr)
        {
            var args = new ToastArguments();
            foreach (var pair in (toastArgumentsStr ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                args.values[parts[0]] = parts.Length > 1 ? parts[1] : string.Empty;
            }
            return args;
        }
    }

    public class ToastNotificationActivatedEventArgsCompat : EventArgs
    {
        public string Argument { get; set; }
    }

    public static class ToastNotificationManagerCompat
    {
        public static event Action<ToastNotificationActivatedEventArgsCompat> OnActivated;
    }

    public class ToastContentBuilder
    {
        private readonly List<string> lines = new();
        private readonly List<ToastButton> buttons = new();
        private readonly Dictionary<string, string> arguments = new();

        public ToastContentBuilder AddText(string text)
        {
            lines.Add(text);
            return this;
        }

        public ToastContentBuilder AddAttributionText(string text) => AddText(text);

        public ToastContentBuilder AddAppLogoOverride(Uri uri) => this;

        public ToastContentBuilder AddVisualChild(AdaptiveProgressBar bar)
            => AddText($"{bar.Title}: {bar.ValueStringOverride} {bar.Status}");

        public ToastContentBuilder SetToastDuration(ToastDuration duration) => this;

        public ToastContentBuilder AddArgument(string key, string value)
        {
            arguments[key] = value;
            return this;
        }

        public ToastContentBuilder AddButton(ToastButton button)
        {
            buttons.Add(button);
            return this;
        }

        public void Show() => Show(null);

        public void Show(Action<ToastNotification> customize)
        {
            var toast = new ToastNotification();
            customize?.Invoke(toast);
            var shown = new List<string>(lines);
            foreach (var button in buttons)
            {
                var clicked = new Dictionary<string, string>(button.Arguments);
                foreach (var pair in arguments)
                    clicked.TryAdd(pair.Key, pair.Value);
                shown.Add($"[{button.Content}: {string.Join(";", clicked.Select(a => a.Key + "=" + a.Value))}]");
            }
            Console.WriteLine("[notification stand-in] " + string.Join(" | ", shown));
        }
    }
}
