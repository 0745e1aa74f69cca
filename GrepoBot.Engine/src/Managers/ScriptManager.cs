/*
 * Keeps two lists of browser scripts and sends their code to the browser manager for execution.
 * Preinstalled scripts come from a registry, and their enabled flags are stored in configuration.
 * Custom scripts keep their metadata in the database and their code as .js files in one directory.
 * The constructor creates that directory and loads the preinstalled list, but the custom list
 * stays empty until InitializeAsync runs. All file writes, reads and deletes go through
 * GetValidatedScriptPath, and the manager's own loop only idles.
 */
using DynamicData;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Constants;
using GrepoBot.Models.Utilities;
using System.Security;

namespace GrepoBot.Engine.Managers;

public class ScriptManager : ManagerBase, IScriptManager
{
    private readonly IBrowserManager _browserManager;
    private readonly IConfigurationManager _configurationManager;
    /// <summary>
    /// Filled by InitializeAsync, added to by AddScriptAndInjectAsync and
    /// UpdateScriptAndInjectAsync, and shrunk by DeleteScriptAsync; LoadScriptsAsync and
    /// GetEnabledScriptsAsync read the database instead of this list.
    /// </summary>
    private readonly SourceList<CustomScript> _customScripts = new();
    private readonly SourceList<PreinstalledScript> _preinstalledScripts = new();
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Static, so the path is resolved once per process and shared by every instance.
    /// </summary>
    private static readonly string _customScriptsDirectoryPath = AppPaths.CustomScriptsDirectory;

    /// <summary>
    /// Callers get read-only views, so they can watch these lists change but can only change them
    /// through this manager's methods.
    /// </summary>
    public IObservableList<CustomScript> CustomScripts => _customScripts.AsObservableList();
    public IObservableList<PreinstalledScript> PreinstalledScripts => _preinstalledScripts.AsObservableList();

    public ScriptManager(
        ILogger logger,
        IDatabaseManager databaseManager,
        IBrowserManager browserManager,
        IGameStateManager gameStateManager,
        IConfigurationManager configurationManager)
        : base(logger)
    {
        _databaseManager = databaseManager;
        _browserManager = browserManager;
        _configurationManager = configurationManager;

        // Ensure custom scripts directory exists
        if (!Directory.Exists(_customScriptsDirectoryPath))
        {
            Directory.CreateDirectory(_customScriptsDirectoryPath);
        }

        // Preinstalled scripts are usable as soon as construction ends.
        LoadPreinstalledScripts();
    }

    private void LoadPreinstalledScripts()
    {
        // States are keyed by script ID. A registry script with no stored state keeps the Enabled
        // value the registry gave it, and stored IDs with no registry script are ignored.
        var storedState = _configurationManager.Config.Scripts.PreinstalledScriptStates;
        var defaultScripts = PreinstalledScriptRegistry.CreateAll();

        foreach (var script in defaultScripts)
        {
            if (storedState.TryGetValue(script.ID, out var state))
            {
                script.Enabled = state;
            }
        }

        // Clear and AddRange run in one Edit, so subscribers get a single change set instead of an
        // empty list first.
        _preinstalledScripts.Edit(innerList =>
        {
            innerList.Clear();
            innerList.AddRange(defaultScripts);
        });
    }

    public async Task<CustomScript> AddScriptAndInjectAsync(string name, string description, string code, bool enableAndInject)
    {
        var safeName = GetSafeFilename(name);
        // The first six hex digits of a fresh GUID make the name unique, so two scripts with the
        // same name get different files; for example "My Script" becomes something like "My
        // Script_3f9a1c.js".
        var uniqueFilename = $"{safeName}_{Guid.NewGuid().ToString("N")[..6]}.js";
        var filepath = Path.Combine(_customScriptsDirectoryPath, uniqueFilename);
        // Throws SecurityException before anything is written if the combined path leaves the
        // scripts directory or does not end in .js.
        var safePath = GetValidatedScriptPath(filepath);

        await Task.Run(async () => await File.WriteAllTextAsync(safePath, code));

        // The stored Filepath is the combined path, not the normalized safePath that was written
        // to.
        var script = new CustomScript(name, filepath, DateTime.UtcNow, enableAndInject, description);
        // The instance returned by the database replaces the local one, and that returned object
        // is what goes into the list and back to the caller.
        script = await _databaseManager.SaveCustomScriptAsync(script);
        _customScripts.Add(script);

        // Whitespace-only code is still saved to file and database but is never executed.
        if (enableAndInject && !string.IsNullOrWhiteSpace(code))
        {
            _browserManager.ExecuteJavaScript(code);
        }
        return script;
    }

    public async Task DeleteScriptAsync(CustomScript script)
    {
        // The record and list entry are removed before the path is checked, so if validation
        // throws, they are gone but the file stays.
        await _databaseManager.DeleteCustomScriptAsync(script.ID);
        _customScripts.Remove(script);
        // If the stored path no longer exists, the same file name is looked up in the scripts
        // directory, for example after the directory moved.
        var targetPath = File.Exists(script.Filepath)
            ? script.Filepath
            : Path.Combine(_customScriptsDirectoryPath, Path.GetFileName(script.Filepath));
        var safePath = GetValidatedScriptPath(targetPath);

        if (File.Exists(safePath))
        {
            await Task.Run(() =>
            {
                // A failed delete is only logged; the script is already removed from the database
                // and the list.
                try { File.Delete(safePath); }
                catch (Exception ex) { _logger.Warn($"Failed to delete script file {targetPath}.", ex); }
            });
        }
    }

    public async Task<List<CustomScript>> GetEnabledScriptsAsync()
    {
        return await _databaseManager.GetEnabledCustomScriptsAsync();
    }

    /// <summary>
    /// Tries the stored path first, then the same file name inside the scripts directory. Only
    /// SecurityException is caught, so I/O errors reach the caller.
    /// </summary>
    public async Task<string> GetScriptCodeAsync(CustomScript script)
    {
        // First attempt in the stored path
        try
        {
            var safePath = GetValidatedScriptPath(script.Filepath);
            if (File.Exists(safePath))
            {
                return await File.ReadAllTextAsync(safePath);
            }
        }
        catch (SecurityException ex)
        {
            _logger.Warn("Primary script path validation failed. Attempting fallback.", ex);
        }

        // Fallback for imported configurations or paths moved/ missing
        try
        {
            var fallbackPath = Path.Combine(_customScriptsDirectoryPath, Path.GetFileName(script.Filepath));
            var safeFallbackPath = GetValidatedScriptPath(fallbackPath);
            if (File.Exists(safeFallbackPath))
            {
                // The found path is saved back, so the next read succeeds on the first attempt.
                script.Filepath = safeFallbackPath;
                await _databaseManager.SaveCustomScriptAsync(script);
                return await File.ReadAllTextAsync(safeFallbackPath);
            }
        }
        catch (SecurityException ex)
        {
            _logger.Warn("Fallback script path validation failed.", ex);
        }

        // An empty result means no valid file was found; callers treat it like empty code and skip
        // injection.
        return string.Empty;
    }

    public async Task InitializeAsync()
    {
        _logger.Info("Initializing Script Manager...");
        var scripts = await _databaseManager.LoadCustomScriptsAsync();
        _customScripts.Edit(innerList =>
        {
            innerList.Clear();
            innerList.AddRange(scripts);
        });
        _logger.Info($"Script Manager initialized with {scripts.Count} scripts.");
    }

    public async Task InjectAllEnabledScriptsAsync()
    {
        _logger.Info("Injecting all enabled user scripts...");

        var injected = new List<string>();

        // Preinstalled scripts run before custom ones, and a failed preinstalled script is left
        // out of the count.
        foreach (var preinstalledScript in _preinstalledScripts.Items.Where(s => s.Enabled))
        {
            if (await InjectPreinstalledScriptAsync(preinstalledScript))
            {
                injected.Add(preinstalledScript.Name);
            }
        }

        // The enabled set comes from the database, not from the in-memory list.
        var scripts = await GetEnabledScriptsAsync();
        foreach (var script in scripts)
        {
            var code = await GetScriptCodeAsync(script);
            if (!string.IsNullOrWhiteSpace(code))
            {
                _browserManager.ExecuteJavaScript(code);
                injected.Add(script.Name);
            }
            else
            {
                _logger.Warn($"Script file of [{script.Name}] is missing or empty, skipping it.");
            }
        }

        if (injected.Count == 0)
        {
            _logger.Info("No user scripts are enabled.");
        }
        else
        {
            _logger.Success($"Injected {injected.Count} user script(s): {string.Join(", ", injected.Select(n => $"[{n}]"))}.");
        }
    }

    public async Task<List<CustomScript>> LoadScriptsAsync()
    {
        return await _databaseManager.LoadCustomScriptsAsync();
    }

    public async Task SetPreinstalledScriptEnabledAsync(PreinstalledScript script, bool enabled)
    {
        // Does nothing when the state is unchanged, so there is no config write and no second
        // injection.
        if (script.Enabled == enabled) return;

        script.Enabled = enabled;
        // Writing by ID adds or overwrites the entry that LoadPreinstalledScripts reads on the
        // next start.
        _configurationManager.Config.Scripts.PreinstalledScriptStates[script.ID] = enabled;
        await _configurationManager.SaveConfigurationAsync();

        if (enabled)
        {
            _logger.Info($"Enabled preinstalled script [{script.Name}].");
            await InjectPreinstalledScriptAsync(script);
        }
        else
        {
            // Disabling only stops future injections; code already running in the page stays until
            // reload.
            _logger.Info($"Disabled preinstalled script [{script.Name}]. It will be unloaded after the game is reloaded.");
        }
    }

    public async Task ToggleScriptAndInjectAsync(CustomScript script)
    {
        // The new state is saved before injection; turning a script off does not remove its
        // running code.
        script.Enabled = !script.Enabled;
        await _databaseManager.SaveCustomScriptAsync(script);

        if (script.Enabled)
        {
            var code = await GetScriptCodeAsync(script);

            if (!string.IsNullOrWhiteSpace(code))
            {
                _browserManager.ExecuteJavaScript(code);
            }
        }
    }

    public async Task UpdateScriptAndInjectAsync(CustomScript script, string name, string description, string code, bool enableAndInject)
    {
        script.Name = name;
        script.Description = description;
        script.Enabled = enableAndInject;

        // Resolves the path the same way as DeleteScriptAsync, then stores the normalized path so
        // later reads find the file directly.
        var targetPath = File.Exists(script.Filepath)
            ? script.Filepath
            : Path.Combine(_customScriptsDirectoryPath, Path.GetFileName(script.Filepath));
        var safePath = GetValidatedScriptPath(targetPath);

        script.Filepath = safePath;

        await Task.Run(async () => await File.WriteAllTextAsync(safePath, code));

        await _databaseManager.SaveCustomScriptAsync(script);

        // Re-adds a script the list does not hold, for example one passed in from LoadScriptsAsync
        // results.
        if (!_customScripts.Items.Contains(script))
        {
            _customScripts.Add(script);
        }

        if (enableAndInject && !string.IsNullOrWhiteSpace(code))
        {
            _browserManager.ExecuteJavaScript(code);
        }
    }

    protected override async Task<IterationResult> ExecuteIterationAsync(CancellationToken ct)
    {
        // Scripts are driven by explicit calls, so each iteration just asks to wait one hour.
        return await Task.FromResult(IterationResult.Wait(TimeSpan.FromHours(1), "Scripts idle."));
    }

    private async Task<bool> InjectPreinstalledScriptAsync(PreinstalledScript script)
    {
        var code = await PreinstalledScriptRegistry.GetCodeAsync(script);

        if (string.IsNullOrWhiteSpace(code))
        {
            _logger.Error($"Preinstalled script [{script.Name}] is missing from the application resources.");
            // False tells InjectAllEnabledScriptsAsync not to count this script as injected.
            return false;
        }

        _logger.Debug($"Injecting preinstalled script [{script.Name}] v{script.Version}...");
        _browserManager.ExecuteJavaScript(code);

        return true;
    }

    private string GetSafeFilename(string filename)
    {
        // Splitting on invalid characters and joining with "_" replaces each one, so "a/b" becomes
        // "a_b".
        return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
    }

    private string GetValidatedScriptPath(string filepath)
    {
        // The trailing separator stops a sibling such as "scripts2" from matching the prefix
        // "scripts"; the comparison ignores case.
        var baseDir = Path.GetFullPath(_customScriptsDirectoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(filepath);

        if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
        {
            _logger.Warn($"Path traversal attempt blocked: {filepath}");
            throw new SecurityException("Access to external file path is denied.");
        }

        // Checked on the normalized path, so the final name after resolving ".." segments must end
        // in .js.
        if (!fullPath.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
        {
            _logger.Warn($"Invalid file extension blocked: {filepath}");
            throw new SecurityException("Only .js files are allowed for custom scripts.");
        }

        return fullPath;
    }
}
