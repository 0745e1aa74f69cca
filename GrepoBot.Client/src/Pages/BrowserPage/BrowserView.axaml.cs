/*
 * Hosts a native web view and links it to a BrowserViewModel. When the view is built, it sets up
 * the browser environment: dev tools are turned on, and the WebView2 backend also gets a cache
 * folder. Each time the data context changes, the view moves its context-menu event handlers to
 * the new view model and passes it the web view. Menu requests are turned from page coordinates
 * into view coordinates, and the menu is shown on the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using GrepoBot.Client.Pages.BrowserPage;
using GrepoBot.Models.Constants;

namespace GrepoBot.Client.Pages.BrowserPage;

public partial class BrowserView : UserControl
{
    private BrowserViewModel? _viewModel;

    public BrowserView()
    {
        InitializeComponent();

        var webView = this.FindControl<NativeWebView>("WebView");
        if (webView is not null)
        {
            webView.EnvironmentRequested += (sender, args) =>
            {
                args.EnableDevTools = true;

                // The type is matched by name and its property is set through dynamic, so the
                // Windows-only args type is never referenced at compile time.
                if (args.GetType().Name.Contains("WindowsWebView2EnvironmentRequestedEventArgs"))
                {
                    dynamic webView2Args = args;
                    webView2Args.UserDataFolder = AppPaths.BrowserCacheDirectory;
                }
            };
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Unhooking the old view model first stops a replaced model from opening menus in this
        // view.
        if (_viewModel is not null)
        {
            _viewModel.ContextMenuRequested -= OnContextMenuRequested;
            _viewModel.ContextMenuDismissed -= OnContextMenuDismissed;
        }

        _viewModel = DataContext as BrowserViewModel;

        if (_viewModel is not null)
        {
            _viewModel.ContextMenuRequested += OnContextMenuRequested;
            _viewModel.ContextMenuDismissed += OnContextMenuDismissed;
            _viewModel.InitializeBrowser(this.FindControl<NativeWebView>("WebView"));
        }
    }

    private void OnContextMenuRequested(GrepoBot.Models.DTOs.WebViewContextMenuRequest request)
    {
        // Both handlers post their menu work to the UI thread, so the events can be raised from
        // any thread.
        Dispatcher.UIThread.Post(() =>
        {
            if (WebView is null || WebViewContextMenu is null)
            {
                return;
            }

            var topLevel = TopLevel.GetTopLevel(this);
            var uiScale = topLevel?.RenderScaling ?? 1;
            // For example, a page ratio of 2 with UI scaling of 1.25 gives a factor of 1.6, so a
            // click at page x=100 is placed at 160. A ratio or scale that is not positive falls
            // back to 1.
            var dpr = request.DevicePixelRatio > 0 && uiScale > 0
                ? request.DevicePixelRatio / uiScale
                : 1;

            // Math.Max keeps the upper bound at zero or more, because Math.Clamp throws when max
            // is below min.
            var clampedX = Math.Clamp(request.X * dpr, 0d, Math.Max(0d, WebView.Bounds.Width));
            var clampedY = Math.Clamp(request.Y * dpr, 0d, Math.Max(0d, WebView.Bounds.Height));

            // An open menu is closed first so that it reopens at the new point.
            if (WebViewContextMenu.IsOpen)
            {
                WebViewContextMenu.Close();
            }

            WebViewContextMenu.PlacementRect = new Avalonia.Rect(clampedX, clampedY, 1, 1);
            WebViewContextMenu.Open(WebView);
        });
    }

    private void OnContextMenuDismissed()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (WebViewContextMenu?.IsOpen == true)
            {
                WebViewContextMenu.Close();
            }
        });
    }
}
