using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GrepoBot.Tests.GameData;

/// <summary>
/// A game request as the page would fetch it.
/// </summary>
internal record GameRequest(string Controller, string Action, int? TownId, string? Csrf, JObject Params);

/// <summary>
/// Stands in for the game page: <see cref="Answer"/> gives a script's value (as JSON text, null
/// for none) and <see cref="Reply"/> the game's reply to a request the page fetches.
/// </summary>
internal sealed partial class FakePage : IBrowserManager
{
    public Func<string, string?> Answer { get; set; } = _ => null;
    public Func<GameRequest, string> Reply { get; set; } = _ => """{"json":{"success":"done"}}""";
    public List<GameRequest> Requests { get; } = [];
    /// <summary>Loads, reloads, waits for the towns and run scripts, in order.</summary>
    public List<string> Calls { get; } = [];

    public Task<T> EvaluateScriptAsync<T>(string script) =>
        Task.FromResult(Answer(script) is not { } json ? default! : typeof(T) == typeof(string) ? (T)(object)json : JsonConvert.DeserializeObject<T>(json)!);

    public void ExecuteJavaScript(string script) => Calls.Add("run " + script);

    public Task LoadAndWaitAsync(string url)
    {
        Calls.Add("load " + url);
        return Task.CompletedTask;
    }

    public Task ReloadAndWaitAsync()
    {
        Calls.Add("reload");
        return Task.CompletedTask;
    }

    public Task WaitUntilTownsAreLoadedAsync()
    {
        Calls.Add("towns");
        return Task.CompletedTask;
    }

    public Task<string> SendCorrelatedScriptAsync(string script, string correlationId, TimeSpan timeout)
    {
        // The page answers through the JsMessage format with this call's id.
        Assert.Contains(JsMessage.PostScript(correlationId, "text"), script);
        string url = FetchUrl().Match(script).Groups[1].Value;
        var query = HttpUtility.ParseQueryString(url[(url.IndexOf('?') + 1)..]);
        var request = new GameRequest(url[..url.IndexOf('?')].Replace("/game/", ""), query["action"]!,
            query["town_id"] is { } town ? int.Parse(town) : null, query["h"],
            JObject.Parse(JsonConvert.DeserializeObject<string>(JsonField().Match(script).Groups[1].Value)!));
        Requests.Add(request);
        return Task.FromResult(Reply(request));
    }

    [GeneratedRegex("""fetch\("([^"]+)",""")]
    private static partial Regex FetchUrl();

    [GeneratedRegex("""json: ("(?:[^"\\]|\\.)*")""")]
    private static partial Regex JsonField();

    public event Action? BrowserInitialized { add { } remove { } }
    public event Action<JsMessage>? WebMessageReceived { add { } remove { } }
    public string CurrentUrl => string.Empty;
    public string UserAgent => string.Empty;
    public void CallLostInternetConnection() { }
    public void CallLostSession() { }
    public bool CheckInternetConnection() => true;
    public Task<CookieContainer> GetCookiesAsync(Uri uri) => throw new NotSupportedException();
    public void LogoutPlayer(World world) { }
    public void SetupRegainingSession() { }
    public void ShowDeveloperTools() { }
    public void ShowInGameMessage(HumanMessageType humanMessageType, string message) { }
}
