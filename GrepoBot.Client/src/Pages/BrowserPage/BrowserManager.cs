using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Managers;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

namespace GrepoBot.Client.Pages.BrowserPage;

/// <summary>
/// Drives the game page in the program's one NativeWebView: scripts, page loads, the messages the
/// page posts (answers to correlated scripts and right-clicks) and the edit, zoom and developer
/// tools actions. Callers may be on any thread; the web view is only touched on the UI thread.
/// </summary>
public class BrowserManager(ILogger logger, IGameStateManager gameStateManager) : IBrowserManager
{
    private static readonly TimeSpan _pageTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan _pollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Run in every loaded page: a right-click posts <c>{"contextMenu": {...}}</c> instead of
    /// opening the browser's own menu, any other click posts <c>{"contextMenuDismissed": true}</c>.
    /// </summary>
    private const string CONTEXT_MENU_SCRIPT = """
        if (!window.contextMenuPosted) {
            window.contextMenuPosted = true;
            document.addEventListener('contextmenu', function (e) {
                e.preventDefault();
                var target = e.target, selection = window.getSelection();
                invokeCSharpAction(JSON.stringify({ contextMenu: {
                    x: e.clientX, y: e.clientY,
                    isEditable: !!(target.isContentEditable || /^(INPUT|TEXTAREA)$/.test(target.tagName)),
                    hasSelection: !!selection && selection.toString().length > 0,
                    devicePixelRatio: window.devicePixelRatio } }));
            });
            document.addEventListener('mousedown', function (e) {
                if (e.button !== 2) invokeCSharpAction(JSON.stringify({ contextMenuDismissed: true }));
            });
        }
        """;

    private readonly ILogger _logger = logger;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _replies = new();
    private NativeWebView? _webView;
    private TaskCompletionSource<bool>? _pageLoaded;
    private string _currentUrl = string.Empty;

    public event Action? BrowserInitialized;
    public event Action<JsMessage>? WebMessageReceived;
    public event Action<WebViewContextMenuRequest>? ContextMenuRequested;
    public event Action? ContextMenuDismissed;

    public string CurrentUrl => _currentUrl;

    public string UserAgent => Dispatcher.UIThread.Invoke(() => _webView?.UserAgent) ?? string.Empty;

    public bool IsDevToolsSupported => WebViewPlatformFeatures.IsDevToolsSupported;

    public bool IsZoomSupported => WebViewPlatformFeatures.IsZoomSupported;

    /// <summary>
    /// Called by the BrowserView with its web view. The web view makes its platform browser when
    /// it is first needed (e.g. the first navigation); BrowserInitialized tells that it is there.
    /// </summary>
    public void InitializeBrowser(NativeWebView webView)
    {
        if (_webView == webView)
            return;

        _webView = webView;
        webView.NavigationCompleted += OnNavigationCompleted;
        webView.WebMessageReceived += OnWebMessageReceived;
        webView.AdapterCreated += (_, _) => OnBrowserReady();
        if (webView.TryGetPlatformHandle() is not null)
            OnBrowserReady();
    }

    /// <summary>
    /// The script runs as a whole program; its value comes back as JSON. A string is returned as
    /// the string itself, or as the JSON text when the value is an object or array. null and
    /// undefined give default.
    /// </summary>
    public async Task<T> EvaluateScriptAsync<T>(string script)
    {
        string? json = await OnUiThreadAsync(webView => webView.InvokeScript(
            $"(function () {{ var value = (0, eval)({JsonSerializer.Serialize(script)}); return JSON.stringify(value === undefined ? null : value); }})()"));
        if (json is null or "null" or "undefined")
            return default!;

        using JsonDocument document = JsonDocument.Parse(json);
        if (typeof(T) == typeof(string))
            return (T)(object)(document.RootElement.ValueKind == JsonValueKind.String ? document.RootElement.GetString()! : json);

        return document.RootElement.Deserialize<T>(_jsonOptions)!;
    }

    public void ExecuteJavaScript(string script)
    {
        if (_webView is null)
        {
            _logger.Debug("The browser is not ready; a script was not run.");
            return;
        }

        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await _webView.InvokeScript($"(0, eval)({JsonSerializer.Serialize(script)}); null");
            }
            catch (Exception ex)
            {
                _logger.Warn("A script failed in the game page.", ex);
            }
        });
    }

    /// <summary>
    /// The script must post its answer with <see cref="JsMessage.PostScript"/> and this id.
    /// </summary>
    public async Task<string> SendCorrelatedScriptAsync(string script, string correlationId, TimeSpan timeout)
    {
        var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _replies[correlationId] = reply;
        try
        {
            ExecuteJavaScript(script);
            return await reply.Task.WaitAsync(timeout);
        }
        finally
        {
            _replies.TryRemove(correlationId, out _);
        }
    }

    public Task LoadAndWaitAsync(string url) => NavigateAndWaitAsync(webView => webView.Navigate(new Uri(url)));

    public Task ReloadAndWaitAsync() => NavigateAndWaitAsync(webView => webView.Refresh());

    public async Task WaitUntilTownsAreLoadedAsync()
    {
        DateTime giveUpAt = DateTime.Now + _pageTimeout;
        while (!await EvaluateScriptAsync<bool>("typeof ITowns !== 'undefined' && Object.keys(ITowns.getTowns()).length > 0"))
        {
            if (DateTime.Now > giveUpAt)
                throw new TimeoutException($"The game page did not load the towns within {_pageTimeout.TotalSeconds:0} seconds.");

            await Task.Delay(_pollInterval);
        }
    }

    public void ShowInGameMessage(HumanMessageType humanMessageType, string message)
    {
        string kind = humanMessageType == HumanMessageType.Error ? "error" : "success";
        ExecuteJavaScript($"if (typeof HumanMessage !== 'undefined') HumanMessage.{kind}({JsonSerializer.Serialize(message)});");
    }

    public async Task<CookieContainer> GetCookiesAsync(Uri uri)
    {
        var cookies = await OnUiThreadAsync(async webView => webView.TryGetCookieManager() is { } manager
            ? await manager.GetCookiesAsync()
            : []);
        var container = new CookieContainer();
        foreach (Cookie cookie in cookies.Where(cookie => uri.Host.EndsWith(cookie.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase)))
            container.Add(cookie);

        return container;
    }

    /// <summary>
    /// Drops the browser's cookies and opens the game's login page.
    /// </summary>
    public void LogoutPlayer(World world)
    {
        _logger.Info($"Logging out of [{world.GetWorldId()}]...");
        gameStateManager.CurrentState = GameState.NotConnected;
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                if (_webView?.TryGetCookieManager() is { } manager)
                {
                    foreach (Cookie cookie in await manager.GetCookiesAsync())
                        manager.DeleteCookie(cookie);
                }

                _webView?.Navigate(new Uri(LoginManager.GameUrl));
            }
            catch (Exception ex)
            {
                _logger.Warn("The logout did not finish.", ex);
            }
        });
    }

    public bool CheckInternetConnection() => NetworkInterface.GetIsNetworkAvailable();

    public void CallLostInternetConnection()
    {
        _logger.Warn("The internet connection was lost.");
        gameStateManager.CurrentState = GameState.NotConnected;
    }

    public void CallLostSession()
    {
        _logger.Warn("The game session was lost.");
        gameStateManager.CurrentState = GameState.NotConnected;
    }

    /// <summary>
    /// Reloads the game page in the background; once its towns are there the game counts as
    /// connected again.
    /// </summary>
    public void SetupRegainingSession()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await ReloadAndWaitAsync();
                await WaitUntilTownsAreLoadedAsync();
                gameStateManager.CurrentState = GameState.Connected;
            }
            catch (Exception ex)
            {
                _logger.Warn("The game session could not be regained.", ex);
            }
        });
    }

    public void ShowDeveloperTools()
    {
        if (_webView is null || !WebViewPlatformFeatures.OpenDevTools(_webView))
            _logger.Warn("The developer tools could not be opened.");
    }

    public void Cut() => _webView?.TryGetCommandManager()?.Cut();

    public void Copy() => _webView?.TryGetCommandManager()?.Copy();

    /// <summary>
    /// Inserts the clipboard's text at the caret of the page's focused field through the page, as
    /// WebKitGTK refuses the command manager's paste (a paste the page asks for).
    /// </summary>
    public async Task PasteAsync()
    {
        if (_webView is not null && TopLevel.GetTopLevel(_webView)?.Clipboard is { } clipboard && await clipboard.TryGetTextAsync() is { } text)
            await _webView.InvokeScript($"document.execCommand('insertText', false, {JsonSerializer.Serialize(text)})");
    }

    public void ResetZoom()
    {
        if (_webView is not null)
            WebViewPlatformFeatures.ResetZoom(_webView);
    }

    private void OnBrowserReady()
    {
        _logger.Debug("The browser is ready.");
        WebViewPlatformFeatures.ConfigureNativeMenus(_webView!);
        BrowserInitialized?.Invoke();
    }

    /// <summary>
    /// Starts the navigation and waits until the page has loaded; a page that fails or takes
    /// longer than 30 seconds throws.
    /// </summary>
    private async Task NavigateAndWaitAsync(Action<NativeWebView> navigate)
    {
        var pageLoaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pageLoaded = pageLoaded;
        await OnUiThreadAsync(webView =>
        {
            navigate(webView);
            return Task.FromResult(true);
        });
        if (!await pageLoaded.Task.WaitAsync(_pageTimeout))
            throw new InvalidOperationException($"The page [{_currentUrl}] could not be loaded.");
    }

    private void OnNavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        _currentUrl = e.Request?.ToString() ?? _currentUrl;
        if (e.IsSuccess)
            ExecuteJavaScript(CONTEXT_MENU_SCRIPT);

        _pageLoaded?.TrySetResult(e.IsSuccess);
    }

    private void OnWebMessageReceived(object? sender, WebMessageReceivedEventArgs e)
    {
        JsMessage message = JsMessage.FromPosted(e.Body ?? string.Empty);
        if (message.CorrelationId is { } id)
        {
            if (_replies.TryGetValue(id, out var reply))
                reply.TrySetResult(message.Text);
        }
        else if (RaiseContextMenuEvent(message.Text))
        {
            return;
        }

        WebMessageReceived?.Invoke(message);
    }

    private bool RaiseContextMenuEvent(string text)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;

            if (document.RootElement.TryGetProperty("contextMenu", out JsonElement request))
            {
                ContextMenuRequested?.Invoke(request.Deserialize<WebViewContextMenuRequest>(_jsonOptions)!);
                return true;
            }

            if (document.RootElement.TryGetProperty("contextMenuDismissed", out _))
            {
                ContextMenuDismissed?.Invoke();
                return true;
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }

    private Task<TResult> OnUiThreadAsync<TResult>(Func<NativeWebView, Task<TResult>> action) =>
        Dispatcher.UIThread.InvokeAsync(() =>
            action(_webView ?? throw new InvalidOperationException("The browser is not ready.")));
}
