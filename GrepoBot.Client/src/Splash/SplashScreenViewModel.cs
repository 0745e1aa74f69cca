using System;
using System.Reflection;
using Avalonia.Threading;
using GrepoBot.Client.Common;
using GrepoBot.Lang;
using ReactiveUI;

namespace GrepoBot.Client.Splash;

public class SplashScreenViewModel : ViewModelBase
{
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so the quip property changes there.
    /// </summary>
    private readonly DispatcherTimer _quipTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };

    private bool _isVisible;
    private string _loadingStatusText = string.Empty;
    private string _quipText = string.Empty;

    public bool IsVisible
    {
        get => _isVisible;
        set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    public string LoadingStatusText
    {
        get => _loadingStatusText;
        set => this.RaiseAndSetIfChanged(ref _loadingStatusText, value);
    }

    public string QuipText
    {
        get => _quipText;
        private set => this.RaiseAndSetIfChanged(ref _quipText, value);
    }

    public string VersionText => $"v{_version.Major}.{_version.Minor}.{_version.Build}";

    private static readonly Version? _version = Assembly.GetExecutingAssembly().GetName().Version;

    /// <summary>
    /// Zeigt zufällige Texte im Startbildschirm an und wechselt sie regelmäßig.
    /// </summary>
    public void StartQuips()
    {
        // Set the first quip at once; the timer's first tick comes only after 3 seconds.
        QuipText = Quips.PickNext(Resources.Splash_Quips, QuipText);

        // Alle 3 Sekunden wechseln.
        _quipTimer.Tick += (_, _) => QuipText = Quips.PickNext(Resources.Splash_Quips, QuipText);
        _quipTimer.Start();
    }

    /// <summary>
    /// Stoppt den Wechsel der Texte.
    /// </summary>
    public void StopQuips() => _quipTimer.Stop();
}
