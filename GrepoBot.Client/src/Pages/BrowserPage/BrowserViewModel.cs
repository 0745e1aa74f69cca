/*
 * Connects the browser page to a BrowserManager and an IGameDataManager: it exposes commands for
 * cut, copy, paste, zoom reset, developer tools and game reload, and it passes on the manager's
 * context-menu events after updating the flags the menu binds to. WebViewPlatformFeatures works
 * with the native web view behind a NativeWebView. On Windows it calls WebView2 COM methods
 * through function pointers read from the object's vtable. On macOS it sends Objective-C messages
 * through libobjc after checking respondsToSelector. Each public helper returns false when the
 * platform handle is not of the expected type or its native pointer is zero.
 */
using System;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using GrepoBot.Client.Common;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.DTOs;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace GrepoBot.Client.Pages.BrowserPage;

/// <summary>
/// ViewModel for the browser view that displays the game's web content.
/// </summary>
public class BrowserViewModel : ViewModelBase
{
    private readonly BrowserManager _browserManager;
    private readonly IGameDataManager _gameDataManager;
    private readonly ILogger _logger;
    /// <summary>
    /// Starts true, so the view is shown until something sets it false.
    /// </summary>
    private bool _isVisible = true;
    private bool _isEditableTarget;
    private bool _hasSelection;
    private bool _hasEditActions;

    /// <summary>
    /// Raised only after the three edit flags have been set from the same request, so handlers read
    /// values that match it.
    /// </summary>
    public event Action<WebViewContextMenuRequest>? ContextMenuRequested;

    public event Action? ContextMenuDismissed;

    public bool IsVisible
    {
        get => _isVisible;
        set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    public bool IsEditableTarget
    {
        get => _isEditableTarget;
        private set => this.RaiseAndSetIfChanged(ref _isEditableTarget, value);
    }

    public bool HasSelection
    {
        get => _hasSelection;
        private set => this.RaiseAndSetIfChanged(ref _hasSelection, value);
    }

    public bool HasEditActions
    {
        get => _hasEditActions;
        private set => this.RaiseAndSetIfChanged(ref _hasEditActions, value);
    }

    /// <summary>
    /// Read from the manager on each access rather than cached here.
    /// </summary>
    public bool IsDevToolsSupported => _browserManager.IsDevToolsSupported;

    public bool IsZoomSupported => _browserManager.IsZoomSupported;

    public ReactiveCommand<string, RxVoid> RefreshCommand { get; }

    public ReactiveCommand<string, RxVoid> CutCommand { get; }

    public ReactiveCommand<string, RxVoid> CopyCommand { get; }

    public ReactiveCommand<string, RxVoid> PasteCommand { get; }

    public ReactiveCommand<string, RxVoid> ResetZoomCommand { get; }

    public ReactiveCommand<string, RxVoid> ShowDevToolsCommand { get; }

    public BrowserViewModel(ILogger logger, BrowserManager browserManager, IGameDataManager gameDataManager)
    {
        _logger = logger;
        _browserManager = browserManager;
        _gameDataManager = gameDataManager;

        // The edit, zoom and dev-tools commands bind straight to BrowserManager methods, and only
        // refresh goes through a local wrapper.
        RefreshCommand = CreateCommand(_logger, RefreshAsync);
        CutCommand = CreateCommand(_logger, _browserManager.Cut);
        CopyCommand = CreateCommand(_logger, _browserManager.Copy);
        PasteCommand = CreateCommand(_logger, _browserManager.PasteAsync);
        ResetZoomCommand = CreateCommand(_logger, _browserManager.ResetZoom);
        ShowDevToolsCommand = CreateCommand(_logger, _browserManager.ShowDeveloperTools);

        // These handlers are not removed anywhere in this class, so the manager keeps a reference
        // to this view model.
        _browserManager.ContextMenuRequested += OnContextMenuRequested;
        _browserManager.ContextMenuDismissed += OnContextMenuDismissed;
    }

    /// <summary>
    /// A null web view is ignored, so a call made before the native control exists does nothing.
    /// </summary>
    public void InitializeBrowser(NativeWebView? webView)
    {
        if (webView is not null)
            _browserManager.InitializeBrowser(webView);
    }

    private void OnContextMenuRequested(WebViewContextMenuRequest request)
    {
        IsEditableTarget = request.IsEditable;
        HasSelection = request.HasSelection;
        // Editable with no selection gives true (paste still applies), selection without an
        // editable target gives true (copy), and neither gives false.
        HasEditActions = request.IsEditable || request.HasSelection;
        ContextMenuRequested?.Invoke(request);
    }

    private void OnContextMenuDismissed()
    {
        ContextMenuDismissed?.Invoke();
    }

    /// <summary>
    /// Reload failures are logged and swallowed, so the command completes normally instead of
    /// surfacing an error.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            await _gameDataManager.ReloadGameAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to reload the game.", ex);
        }
    }
}

internal static class WebViewPlatformFeatures
{
    /// <summary>
    /// These integers are vtable slot indexes; GetComMethod multiplies each by the pointer size to
    /// find the function.
    /// </summary>
    private const int CORE_WEBVIEW2_GET_SETTINGS = 3;
    private const int CORE_WEBVIEW2_OPEN_DEV_TOOLS_WINDOW = 51;
    private const int SETTINGS_PUT_ARE_DEV_TOOLS_ENABLED = 12;
    private const int SETTINGS_PUT_ARE_DEFAULT_CONTEXT_MENUS_ENABLED = 14;
    private const int CONTROLLER_PUT_ZOOM_FACTOR = 8;
    /// <summary>
    /// DllImport binds lazily on first call, so this library is loaded only when an Apple branch is
    /// reached.
    /// </summary>
    private const string OBJC_LIBRARY = "/usr/lib/libobjc.A.dylib";

    [DllImport(OBJC_LIBRARY, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    /// <summary>
    /// The one objc_msgSend entry point is declared under several signatures because the marshalled
    /// arguments and return type must match each message sent.
    /// </summary>
    [DllImport(OBJC_LIBRARY, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr(nint receiver, nint selector);

    [DllImport(OBJC_LIBRARY, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_Void(nint receiver, nint selector);

    [DllImport(OBJC_LIBRARY, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_Bool(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool value);

    /// <summary>
    /// I1 marshals the one-byte Objective-C BOOL in both directions.
    /// </summary>
    [DllImport(OBJC_LIBRARY, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_RespondsToSelector(nint receiver, nint selector, nint argument);

    /// <summary>
    /// Each COM delegate takes the object's own pointer first and returns an HRESULT, where
    /// negative means failure; that is why callers test for &gt;= 0.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ComCall(nint self);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ComGetPointer(nint self, out nint value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ComPutBool(nint self, int value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ComPutDouble(nint self, double value);

    /// <summary>
    /// Zoom is Windows-only because ResetZoom handles only the WebView2 controller.
    /// </summary>
    public static bool IsDevToolsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    public static bool IsZoomSupported => OperatingSystem.IsWindows();

    public static bool ConfigureNativeMenus(NativeWebView webView)
    {
        var platformHandle = webView.TryGetPlatformHandle();

        if (platformHandle is IWindowsWebView2PlatformHandle windowsWebView2 && windowsWebView2.CoreWebView2 != IntPtr.Zero)
            return ConfigureWebView2Settings(windowsWebView2.CoreWebView2);

        // The Apple branch returns true even when setInspectable: is not supported and nothing is
        // sent.
        if (platformHandle is IAppleWKWebViewPlatformHandle appleWebView && appleWebView.WKWebView != IntPtr.Zero)
        {
            SendBoolIfSupported(appleWebView.WKWebView, "setInspectable:", true);
            return true;
        }

        return false;
    }

    public static bool OpenDevTools(NativeWebView webView)
    {
        var platformHandle = webView.TryGetPlatformHandle();

        if (platformHandle is IWindowsWebView2PlatformHandle windowsWebView2 && windowsWebView2.CoreWebView2 != IntPtr.Zero)
            return GetComMethod<ComCall>(windowsWebView2.CoreWebView2, CORE_WEBVIEW2_OPEN_DEV_TOOLS_WINDOW)(windowsWebView2.CoreWebView2) >= 0;

        if (platformHandle is IAppleWKWebViewPlatformHandle appleWebView && appleWebView.WKWebView != IntPtr.Zero)
        {
            var inspectorSelector = sel_registerName("_inspector");
            // Sending an unrecognized selector raises an Objective-C exception, so each message is
            // checked with respondsToSelector before it is sent.
            if (!RespondsToSelector(appleWebView.WKWebView, inspectorSelector))
                return false;

            var inspector = objc_msgSend_IntPtr(appleWebView.WKWebView, inspectorSelector);
            var showSelector = sel_registerName("show");
            // A nil inspector or one without show both give false instead of a message sent to
            // nil.
            if (inspector == IntPtr.Zero || !RespondsToSelector(inspector, showSelector))
                return false;

            objc_msgSend_Void(inspector, showSelector);
            return true;
        }

        return false;
    }

    public static bool ResetZoom(NativeWebView webView)
    {
        if (webView.TryGetPlatformHandle() is not IWindowsWebView2PlatformHandle platformHandle
            || platformHandle.CoreWebView2Controller == IntPtr.Zero)
        {
            return false;
        }

        // The zoom factor is set on the controller, not the CoreWebView2 object, and the value 1
        // means 100%.
        return GetComMethod<ComPutDouble>(platformHandle.CoreWebView2Controller, CONTROLLER_PUT_ZOOM_FACTOR)
            (platformHandle.CoreWebView2Controller, 1) >= 0;
    }

    private static bool ConfigureWebView2Settings(IntPtr coreWebView2)
    {
        // A COM out pointer arrives with a reference already added, which the finally block
        // releases once both setters have run.
        if (GetComMethod<ComGetPointer>(coreWebView2, CORE_WEBVIEW2_GET_SETTINGS)(coreWebView2, out var settings) < 0
            || settings == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var putDefaultContextMenus = GetComMethod<ComPutBool>(settings, SETTINGS_PUT_ARE_DEFAULT_CONTEXT_MENUS_ENABLED);
            var putDevTools = GetComMethod<ComPutBool>(settings, SETTINGS_PUT_ARE_DEV_TOOLS_ENABLED);
            // Both setters run even if the first fails, because each result is stored before the
            // && combines them.
            var hasContextMenus = putDefaultContextMenus(settings, 0) >= 0;
            var hasDevTools = putDevTools(settings, 1) >= 0;
            return hasContextMenus && hasDevTools;
        }
        finally
        {
            Marshal.Release(settings);
        }
    }

    private static T GetComMethod<T>(nint comObject, int slot) where T : Delegate
    {
        // The first pointer-sized word of a COM object points to its vtable; for example, slot 3
        // on a 64-bit process is read at byte offset 24.
        var vtable = Marshal.ReadIntPtr(comObject);
        var function = Marshal.ReadIntPtr(vtable, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<T>(function);
    }

    private static void SendBoolIfSupported(IntPtr receiver, string selectorName, bool value)
    {
        // sel_registerName returns the same selector for the same name, so registering on every
        // call is harmless.
        var selector = sel_registerName(selectorName);
        if (RespondsToSelector(receiver, selector))
            objc_msgSend_Bool(receiver, selector, value);
    }

    private static bool RespondsToSelector(IntPtr receiver, IntPtr selector)
    {
        // The selector being tested is passed as the argument to respondsToSelector:, and the
        // object answers for itself.
        return objc_msgSend_RespondsToSelector(receiver, sel_registerName("respondsToSelector:"), selector);
    }
}
