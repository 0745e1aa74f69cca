/*
 * Holds a named set of target levels, with one entry for each BuildingType value, each clamped
 * between NotSetLevel and that type's entry in Building.MaxLevels. The levels dictionary is never
 * changed in place. Every change builds a new dictionary and swaps it in through ReplaceLevels,
 * which raises notifications for BuildingLevels and ConfiguredBuildingsCount. Clone and CopyFrom
 * run the source levels through CreateLevels, so two templates never share one dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GrepoBot.Lang;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using ReactiveUI;

namespace GrepoBot.Models.Bot;

public class BuildingTemplate : ReactiveObject
{
    public const int MAX_NAME_LENGTH = 100;

    public const int NotSetLevel = 0;

    private Dictionary<BuildingType, int> _buildingLevels = CreateLevels();

    private string _name = Resources.Default_BuildingTemplate_Name;

    public IReadOnlyDictionary<BuildingType, int> BuildingLevels
    {
        get => _buildingLevels;
        // Passing the value through CreateLevels fills in missing types with NotSetLevel and
        // clamps levels that are out of range.
        init => _buildingLevels = CreateLevels(value);
    }

    /// <summary>
    /// Levels are clamped to at least NotSetLevel (0), so any other value counts as a configured
    /// building.
    /// </summary>
    public int ConfiguredBuildingsCount => _buildingLevels.Values.Count(level => level != NotSetLevel);

    public int ID { get; set; }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public static string NormalizeName(string? name)
    {
        // Null, empty or whitespace-only names all fall back to the default name.
        var trimmedName = name?.Trim() ?? string.Empty;
        if (trimmedName.Length == 0)
            return Resources.Default_BuildingTemplate_Name;
        // A 120-character name is cut to 100 characters and then loses any trailing spaces, so the
        // result can be shorter than 100.
        return trimmedName.Length <= MAX_NAME_LENGTH
            ? trimmedName
            : trimmedName[..MAX_NAME_LENGTH].TrimEnd();
    }

    public BuildingTemplate Clone()
    {
        // The init accessor of BuildingLevels copies the dictionary, so the clone gets its own
        // levels.
        return new BuildingTemplate { ID = ID, Name = Name, BuildingLevels = _buildingLevels };
    }

    public void CopyFrom(BuildingTemplate source)
    {
        Name = source.Name;
        ReplaceLevels(CreateLevels(source.BuildingLevels));
    }

    public int GetBuildingLevel(BuildingType buildingType)
    {
        return _buildingLevels.GetValueOrDefault(buildingType, NotSetLevel);
    }

    public void SetBuildingLevel(BuildingType buildingType, int level)
    {
        var clampedLevel = ClampLevel(buildingType, level);
        // The indexer cannot miss, because every enum value is present. An unchanged level returns
        // early and raises no notifications. For example, if a type's maximum is 25, a request for
        // 30 becomes 25, and nothing happens if the level is already 25.
        if (_buildingLevels[buildingType] == clampedLevel)
            return;

        // A copy is made so that a caller still holding the previous BuildingLevels dictionary
        // does not see it change.
        var levels = new Dictionary<BuildingType, int>(_buildingLevels)
        {
            [buildingType] = clampedLevel
        };
        ReplaceLevels(levels);
    }

    public void SetBuildingToMax(BuildingType buildingType)
    {
        SetBuildingLevel(buildingType, Building.MaxLevels[buildingType]);
    }

    private static int ClampLevel(BuildingType buildingType, int level)
    {
        return Math.Clamp(level, NotSetLevel, Building.MaxLevels[buildingType]);
    }

    private static Dictionary<BuildingType, int> CreateLevels(
        IReadOnlyDictionary<BuildingType, int>? source = null)
    {
        var levels = new Dictionary<BuildingType, int>();
        foreach (var buildingType in Enum.GetValues<BuildingType>())
        {
            // With no source, every type starts at NotSetLevel.
            var level = source?.GetValueOrDefault(buildingType, NotSetLevel) ?? NotSetLevel;
            levels[buildingType] = ClampLevel(buildingType, level);
        }

        return levels;
    }

    private void ReplaceLevels(Dictionary<BuildingType, int> levels)
    {
        _buildingLevels = levels;
        this.RaisePropertyChanged(nameof(BuildingLevels));
        this.RaisePropertyChanged(nameof(ConfiguredBuildingsCount));
    }
}
