namespace GrepoBot.Models.Abstractions;

using System.Threading.Tasks;
using DynamicData;
using GrepoBot.Models.Bot;

public interface IScriptManager
{
    IObservableList<CustomScript> CustomScripts { get; }
    IObservableList<PreinstalledScript> PreinstalledScripts { get; }

    /// <summary>
    /// With autoInject the new script is enabled and run in the game page at once.
    /// </summary>
    Task<CustomScript> AddScriptAndInjectAsync(string name, string description, string code, bool autoInject);

    Task DeleteScriptAsync(CustomScript script);

    /// <summary>
    /// Reads a script's code from its file inside the scripts folder; empty when there is none.
    /// </summary>
    Task<string> GetScriptCodeAsync(CustomScript script);

    /// <summary>
    /// Loads the stored custom scripts.
    /// </summary>
    Task InitializeAsync();

    Task InjectAllEnabledScriptsAsync();
    Task SetPreinstalledScriptEnabledAsync(PreinstalledScript script, bool enabled);
    Task ToggleScriptAndInjectAsync(CustomScript script);
    Task UpdateScriptAndInjectAsync(CustomScript script, string name, string description, string code, bool autoInject);
}
