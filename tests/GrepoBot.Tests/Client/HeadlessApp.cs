using Avalonia;
using Avalonia.Headless;
using GrepoBot.Client;

[assembly: AvaloniaTestApplication(typeof(GrepoBot.Tests.Client.HeadlessApp))]

namespace GrepoBot.Tests.Client;

/// <summary>
/// The program's App (theme, styles, ViewLocator) on Avalonia's headless platform, for the
/// [AvaloniaFact] tests. Without a desktop lifetime the App opens no window of its own.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Runs the UI thread's queued work until the condition holds; fails after ten seconds.
    /// </summary>
    public static void PumpUntil(Func<bool> condition)
    {
        var deadline = DateTime.Now.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.Now > deadline)
                throw new TimeoutException("The condition did not hold in time.");
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }
}
