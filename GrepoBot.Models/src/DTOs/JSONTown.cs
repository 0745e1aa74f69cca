using System.Collections.Generic;

namespace GrepoBot.Models.DTOs;

/// <summary>
/// A town as the game page describes it. Keys match the properties ignoring case (id, name,
/// islandX, ...); researches and resources are keyed by the game's names.
/// </summary>
public class JSONTown
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int IslandX { get; set; }
    public int IslandY { get; set; }
    public Dictionary<string, bool> Researches { get; set; } = new();
    public Dictionary<string, int> Resources { get; set; } = new();
    public Dictionary<string, int> Production { get; set; } = new();
    public int EspionageStorage { get; set; }
    public string? God { get; set; }
}
