using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using GrepoBot.Lang;
using GrepoBot.Models.Bot;

namespace GrepoBot.Models.Constants;

/// <summary>
/// Lists the helper scripts shipped inside this assembly and loads their code from embedded
/// resources.
/// </summary>
public static class PreinstalledScriptRegistry
{
    public const string DIO_TOOLS_ID = "diotools";
    public const string GRCR_TOOLS_ID = "grcrtools";
    public const string GREPODATA_INDEXER_ID = "grepodata-indexer";

    private const string RESOURCE_PREFIX = "GrepoBot.Preinstalled.";

    /// <summary>
    /// Builds a new list on every call, so a caller can change its copy without affecting later
    /// calls.
    /// </summary>
    public static List<PreinstalledScript> CreateAll() =>
    [
        new(
            id: DIO_TOOLS_ID,
            name: "DioTools - GrepoBot",
            description: Resources.Scripts_Preinstalled_DioTools_Desc,
            version: "4.39",
            author: "ScriptSmith77",
            resourceName: RESOURCE_PREFIX + "DioTools_v4.39",
            enabled: false
        ),
        new(
            id: GRCR_TOOLS_ID,
            name: "GRCRTools",
            description: Resources.Scripts_Preinstalled_Grcr_Desc,
            version: "5.4.4",
            author: "Varnel & Oskibo",
            resourceName: RESOURCE_PREFIX + "GRCR_v5.4.4",
            enabled: false
        ),
        new(
            id: GREPODATA_INDEXER_ID,
            name: "GrepoData City Indexer",
            description: Resources.Scripts_Preinstalled_GrepoData_Desc,
            version: "2.0.0",
            author: "grepodata.com",
            resourceName: RESOURCE_PREFIX + "GrepoData_City_Indexer_v2.0.0",
            enabled: false
        ),
    ];

    /// <summary>
    /// Returns an empty string, not an exception, when no embedded resource has this name.
    /// </summary>
    public static async Task<string> GetCodeAsync(PreinstalledScript script)
    {
        // Looks only in the assembly holding this class, so the script files must be embedded in
        // it.
        var assembly = Assembly.GetExecutingAssembly();
        await using var stream = assembly.GetManifestResourceStream(script.ResourceName);

        if (stream is null)
            return string.Empty;

        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
