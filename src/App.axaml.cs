using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DSLStatsNg.Desktop.Services;
using DSLStatsNg.Desktop.ViewModels;
using DSLStatsNg.Desktop.Views;

namespace DSLStatsNg.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Headless test sessions have no desktop lifetime, so no window or engine is created there.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var configPath = desktop.Args is { Length: > 0 } args
                ? args[0]
                : Path.Combine(AppContext.BaseDirectory, "config.json");
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel(new EngineService(configPath)) };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
