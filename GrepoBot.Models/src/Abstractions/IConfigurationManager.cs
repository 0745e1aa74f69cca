namespace GrepoBot.Models.Abstractions;

using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.Entities;

public interface IConfigurationManager
{
    string BrowserCacheDirPath { get; }
    /// <summary>
    /// The setter replaces the whole configuration object instead of changing single fields.
    /// </summary>
    Configuration Config { get; set; }
    string ConfigFilepath { get; }
    string DbFilepath { get; }

    List<CultureInfo> SupportedLanguages { get; }
    void Init();

    void LoadOrCreateConfiguration();

    void SaveConfiguration();

    /// <summary>
    /// This is the asynchronous form of SaveConfiguration, for callers that must not block while
    /// the file is written.
    /// </summary>
    Task SaveConfigurationAsync();

    void SavePlayerData(string username, string password, World world, bool rememberMe);
}
