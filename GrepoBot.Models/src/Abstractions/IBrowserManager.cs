namespace GrepoBot.Models.Abstractions;

using System;
using System.Net;
using System.Threading.Tasks;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

public interface IBrowserManager
{
    event Action BrowserInitialized;
    string CurrentUrl { get; }

    event Action<JsMessage> WebMessageReceived;

    string UserAgent { get; }

    void CallLostInternetConnection();

    void CallLostSession();

    bool CheckInternetConnection();
    Task<T> EvaluateScriptAsync<T>(string script);
    /// <summary>
    /// Nothing is returned here, so neither a result nor a script failure reaches the caller. Use
    /// EvaluateScriptAsync when the value is needed.
    /// </summary>
    void ExecuteJavaScript(string script);
    Task<CookieContainer> GetCookiesAsync(Uri uri);
    Task LoadAndWaitAsync(string url);

    void LogoutPlayer(World world);

    Task ReloadAndWaitAsync();
    void SetupRegainingSession();
    void ShowDeveloperTools();

    void ShowInGameMessage(HumanMessageType humanMessageType, string message);

    /// <summary>
    /// The correlation id ties the reply to this call, and the timeout bounds how long the caller
    /// waits.
    /// </summary>
    Task<string> SendCorrelatedScriptAsync(string script, string correlationId, TimeSpan timeout);

    Task WaitUntilTownsAreLoadedAsync();
}
