namespace GrepoBot.Models.Bot;

using System;
using ReactiveUI;

/// <summary>
/// A bindable user script in which every setter raises a change notification only when the value
/// differs. The constructor does not set ID, so it stays 0 until assigned.
/// </summary>
public class CustomScript(string name, string filepath, DateTime addedAt, bool enabled = false, string description = "") : ReactiveObject
{
    private DateTime _addedAt = addedAt;
    private string _description = description;
    private bool _enabled = enabled;
    private string _filepath = filepath;
    private int _id;
    private string _name = name;

    public DateTime AddedAt
    {
        get => _addedAt;
        set => this.RaiseAndSetIfChanged(ref _addedAt, value);
    }

    public string Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    public bool Enabled
    {
        get => _enabled;
        set => this.RaiseAndSetIfChanged(ref _enabled, value);
    }

    public string Filepath
    {
        get => _filepath;
        set => this.RaiseAndSetIfChanged(ref _filepath, value);
    }

    public int ID
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }
}
