using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using QuareBex.Lib;

namespace QuareBex
{
    public class App : Application
    {
        public override void Initialize()
        {
            var upd = new UpdateApp();
            upd.CheckUpdate();

            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new Views.MainWindow
                {
                    DataContext = new ViewModels.MainViewModel()
                };

                var window = desktop.MainWindow;

                window.Position = new PixelPoint(Models.CurrentUpdate.PosX, Models.CurrentUpdate.PosY);

            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
            {
                singleViewPlatform.MainView = new Views.MainView
                {
                    DataContext = new ViewModels.MainViewModel()
                };
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
