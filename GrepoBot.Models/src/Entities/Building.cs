/*
 * Holds one building's state in a town as a reactive object, replaced in full from a BuildingState
 * snapshot through ApplyState, with static helpers for level caps, icon paths and display names.
 * Only Level and DesiredLevelByBot raise change notifications, so views bound to them update when
 * a snapshot changes the level. The other flags are plain properties and notify nothing.
 * DesiredLevelByBot reads as the current level until something assigns it.
 */
using GrepoBot.Lang;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Enums;
using ReactiveUI;
using System;
using System.Collections.Generic;

namespace GrepoBot.Models.Entities;

public class Building : ReactiveObject
{
    /// <summary>
    /// Highest level for each building type, with 1 for the single-level types; looking up a type
    /// missing here with the indexer throws KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<BuildingType, int> MaxLevels = new()
    {
        { BuildingType.Main, 25 },
        { BuildingType.Lumber, 40 },
        { BuildingType.Farm, 45 },
        { BuildingType.Stoner, 40 },
        { BuildingType.Storage, 35 },
        { BuildingType.Ironer, 40 },
        { BuildingType.Barracks, 30 },
        { BuildingType.Temple, 30 },
        { BuildingType.Market, 30 },
        { BuildingType.Docks, 30 },
        { BuildingType.Academy, 36 },
        { BuildingType.Wall, 25 },
        { BuildingType.Hide, 10 },
        { BuildingType.Place, 1 },
        { BuildingType.Theater, 1 },
        { BuildingType.Thermal, 1 },
        { BuildingType.Tower, 1 },
        { BuildingType.Statue, 1 },
        { BuildingType.Library, 1 },
        { BuildingType.Lighthouse, 1 },
        { BuildingType.Oracle, 1 },
        { BuildingType.Trade_Office, 1 },
    };

    public Building(BuildingType name)
    {
        // Both dictionaries start empty rather than null, so callers can enumerate them before the
        // first ApplyState.
        MissingDependencies = [];
        Name = name;
        ResourcesNeeded = [];
    }

    public TimeSpan BuildingTime { get; set; }
    public bool CanTearDown { get; set; }
    public bool CanUpgrade { get; set; }
    /// <summary>
    /// Uses the C# field keyword: while its backing field is null, the getter returns the current
    /// level, so a building with no target reads as already at its target. Assigning null restores
    /// that fallback.
    /// </summary>
    public int? DesiredLevelByBot { get => field ?? _level; set => this.RaiseAndSetIfChanged(ref field, value); }
    public bool EnoughResources { get; set; }
    public bool EnoughStorage { get; set; }
    public bool HasMaxLevel { get; set; }
    public bool IsSpecial { get; set; }
    public int Level
    {
        get => _level;
        set => this.RaiseAndSetIfChanged(ref _level, value);
    }

    public Dictionary<BuildingType, int> MissingDependencies { get; set; }
    public BuildingType Name { get; set; }
    public int PopulationForNextLevel { get; set; }
    public int PopulationFreeOnTearDown { get; set; }
    public Dictionary<Resource, int> ResourcesNeeded { get; set; }
    public TimeSpan TearDownTime { get; set; }

    /// <summary>
    /// Backing field for Level, read directly by the DesiredLevelByBot fallback.
    /// </summary>
    private int _level;

    public void ApplyState(BuildingState state)
    {
        CanUpgrade = state.CanUpgrade;
        CanTearDown = state.CanTearDown;
        EnoughStorage = state.EnoughStorage;
        EnoughResources = state.EnoughResources;
        Level = state.Level;
        IsSpecial = state.IsSpecial;
        HasMaxLevel = state.HasMaxLevel;
        PopulationForNextLevel = state.PopulationForNextLevel;
        PopulationFreeOnTearDown = state.PopulationFreeOnTearDown;
        BuildingTime = state.BuildingTime;
        TearDownTime = state.TearDownTime;
        // Both dictionaries are copied into new instances, so later edits to the snapshot's
        // collections don't reach this building, and edits here don't reach the snapshot.
        ResourcesNeeded = new(state.ResourcesNeeded);
        MissingDependencies = new(state.MissingDependencies);
    }

    /// <summary>
    /// Lowercases the enum name, so BuildingType.Trade_Office maps to
    /// /Assets/Icons/Buildings/trade_office.png.
    /// </summary>
    public static string GetIconPath(BuildingType buildingType) => $"/Assets/Icons/Buildings/{buildingType.ToString().ToLower()}.png";

    /// <summary>
    /// Types without a localized resource entry, such as Theater or Lighthouse, fall back to their
    /// raw enum name.
    /// </summary>
    public static string GetLocalizedName(BuildingType buildingType) => buildingType switch
    {
        BuildingType.Main => Resources.Building_Main,
        BuildingType.Hide => Resources.Building_Hide,
        BuildingType.Place => Resources.Building_Place,
        BuildingType.Lumber => Resources.Building_Lumber,
        BuildingType.Stoner => Resources.Building_Stoner,
        BuildingType.Ironer => Resources.Building_Ironer,
        BuildingType.Market => Resources.Building_Market,
        BuildingType.Docks => Resources.Building_Docks,
        BuildingType.Barracks => Resources.Building_Barracks,
        BuildingType.Wall => Resources.Building_Wall,
        BuildingType.Storage => Resources.Building_Storage,
        BuildingType.Farm => Resources.Building_Farm,
        BuildingType.Academy => Resources.Building_Academy,
        BuildingType.Temple => Resources.Building_Temple,
        _ => buildingType.ToString()
    };

    /// <summary>
    /// Produces text such as "Farm - lvl 12".
    /// </summary>
    public override string ToString() => $"{Name} - lvl {Level}";
}
