namespace GrepoBot.Models.Bot;

using ReactiveUI;

/// <summary>
/// All metadata is fixed at construction. Only Enabled can change, and it notifies bindings when it
/// does.
/// </summary>
public class PreinstalledScript(string id, string name, string description, string version, string author, string resourceName, bool enabled = false) : ReactiveObject
{
    private bool _enabled = enabled;
    public string Author { get; } = author;
    public string Description { get; } = description;

    public bool Enabled
    {
        get => _enabled;
        set => this.RaiseAndSetIfChanged(ref _enabled, value);
    }

    public string ID { get; } = id;
    public string Name { get; } = name;
    public string ResourceName { get; } = resourceName;
    public string Version { get; } = version;
}
