using System;
using Avalonia;
using ReactiveUI.Avalonia;
using Velopack;

namespace GrepoBot.Client;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack runs its install and update hooks first; during those it may end the process here.
        VelopackApp.Build().Run();

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI(_ => { });
}
