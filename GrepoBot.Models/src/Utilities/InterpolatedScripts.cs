/*
 * Builds JavaScript snippets and evaluates them in the page through an IBrowserManager, reading
 * game models for a town or world and returning the result as a string or nullable int; the login
 * script is only built and returned, not run.
 */
namespace GrepoBot.Models.Utilities;

using System.Threading.Tasks;
using System.Web;
using Abstractions;

public static class InterpolatedScripts
{
    public static async Task<string> GetBuildingDatasForTown(int townID, IBrowserManager browserManager)
    {
        // Each script is a self-invoking function, so its return value becomes the evaluation
        // result; doubled braces stay literal in the interpolated string.
        return await browserManager.EvaluateScriptAsync<string>(
            $"(function() {{ return MM.getModels().BuildingBuildData[{townID}].attributes; }})();");
    }

    public static async Task<int?> GetCurrentTownIdAsync(IBrowserManager browserManager)
    {
        return await browserManager.EvaluateScriptAsync<int?>(
            "(function() { return ITowns.getCurrentTown().id; })();");
    }

    public static async Task<string> GetTownResources(int townID, IBrowserManager browserManager)
    {
        return await browserManager.EvaluateScriptAsync<string>(
            $"(function() {{ return ITowns.getTown({townID}).resources(); }})();");
    }

    public static async Task<string> GetWorldObjectInfoFromLoginScreenAsync(string worldId,
        IBrowserManager browserManager)
    {
        // The world id is JavaScript-string-encoded because it sits inside a single-quoted
        // literal.
        return await browserManager.EvaluateScriptAsync<string>(
            $"(function() {{ return Login.worlds.find(w => w.id == '{HttpUtility.JavaScriptStringEncode(worldId)}'); }})();");
    }

    public static string GetLoginScript(string username, string pass)
    {
        // The value setter comes from the element's prototype and an input event is dispatched, so
        // the page's own handlers see the new value; 500 ms pauses separate filling the fields and
        // clicking login.
        var script = @"function setNativeInput(element, value) {
    const getNativeInput = Object.getOwnPropertyDescriptor(element.constructor.prototype, 'value').set;
    getNativeInput.call(element, value);
    element.dispatchEvent(new Event('input', { bubbles: true }));
}

function delay(ms) {
    return new Promise(resolve => setTimeout(resolve, ms));
}

async function login() {
    // Set username with a delay
    setNativeInput(document.querySelector('#page_login_always-visible_input_player-identifier'), '@username');
    await delay(500);

    // Set password with a delay
    setNativeInput(document.querySelector('#page_login_always-visible_input_password'), '@pass');
    await delay(500);

    // Click the login button
    document.querySelector('#page_login_always-visible_button_login').click();
}

// Call the async function
login();";

        // Both values are JavaScript-string-encoded so they stay within their single-quoted
        // literals.
        return script.Replace("@username", HttpUtility.JavaScriptStringEncode(username))
            .Replace("@pass", HttpUtility.JavaScriptStringEncode(pass)).Trim();
    }
}
