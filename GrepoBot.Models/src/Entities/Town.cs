/*
 * Holds a town's stats, resources, buildings and units as a reactive object for UI binding.
 * Partial server updates arrive through ApplyState, and only the fields they carry overwrite
 * current values. Resource writes in ApplyState, SpendResources, StoreSilverInHide and
 * UpdateResources go through one lock and then raise change events for the three display strings,
 * because those computed properties raise none of their own. ShouldSkipFarming compares each
 * resource against Storage to decide whether farming is needed.
 */
using Avalonia.Collections;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Enums;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace GrepoBot.Models.Entities;

public class Town : ReactiveObject
{
    #region | Private members |

    /// <summary>
    /// Guards writes to Resources; GetResource reads the dictionary without taking it.
    /// </summary>
    private readonly Lock _resourcesLock = new();

    #endregion

    #region | Properties |

    private int _availablePopulation;
    public int AvailablePopulation
    {
        get => _availablePopulation;
        set => this.RaiseAndSetIfChanged(ref _availablePopulation, value);
    }

    public int AvailableTradeCapacity { get; set; }

    private BuildingTemplate _buildingTemplate;
    public BuildingTemplate BuildingTemplate
    {
        get => _buildingTemplate;
        set => this.RaiseAndSetIfChanged(ref _buildingTemplate, value);
    }

    private int _espionageStorage;
    public int EspionageStorage
    {
        get => _espionageStorage;
        set => this.RaiseAndSetIfChanged(ref _espionageStorage, value);
    }

    private int? _farmingOrder;
    public int? FarmingOrder
    {
        get => _farmingOrder;
        set => this.RaiseAndSetIfChanged(ref _farmingOrder, value);
    }

    public God? God { get; set; }

    public Hero? Hero { get; set; }

    public int ID { get; init; }

    /// <summary>
    /// Computed on each read, so the UI only refreshes it when NotifyResourcesPropertyChangedForUI
    /// raises the event.
    /// </summary>
    public string IronDisplay =>
        $"{FormatValue(GetResource(Resource.Iron))}/{FormatValue(Storage)}";

    public Island Island { get; set; }

    public int MaxTradeCapacity { get; set; }

    private string _name;
    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    private int _points;
    public int Points
    {
        get => _points;
        set => this.RaiseAndSetIfChanged(ref _points, value);
    }

    public string StoneDisplay =>
        $"{FormatValue(GetResource(Resource.Stone))}/{FormatValue(Storage)}";

    private int _storage;
    public int Storage
    {
        get => _storage;
        set => this.RaiseAndSetIfChanged(ref _storage, value);
    }

    public string WoodDisplay =>
        $"{FormatValue(GetResource(Resource.Wood))}/{FormatValue(Storage)}";

    public BuildingQueue BuildingQueue { get; set; } = new();

    public AvaloniaDictionary<BuildingType, Building> Buildings { get; set; } = new();

    public long LocalID { get; set; } = -1;

    public Dictionary<Resource, int> Production { get; set; } = new();

    public Dictionary<Research, bool> Researches { get; set; } = new();

    public Dictionary<Resource, int> Resources { get; set; } = new();

    public Dictionary<UnitType, int> Units { get; set; } = new();

    #endregion

    #region | Constructor |

    /// <summary>
    /// Seeds wood, stone and iron at zero so GetResource and UpdateResources find those keys, and
    /// adds one Building for every BuildingType value.
    /// </summary>
    public Town()
    {
        Resources[Resource.Wood] = 0;
        Resources[Resource.Stone] = 0;
        Resources[Resource.Iron] = 0;

        foreach (var buildingType in Enum.GetValues<BuildingType>())
        {
            Buildings.Add(buildingType, new(buildingType));
        }
    }

    #endregion

    #region | Public methods |

    /// <summary>
    /// A null Storage, AvailablePopulation, EspionageStorage or Researches leaves the current
    /// value; wood, stone and iron are always overwritten.
    /// </summary>
    public void ApplyState(TownStateUpdate state)
    {
        if (state.Storage != null)
            Storage = state.Storage.Value;

        if (state.AvailablePopulation != null)
            AvailablePopulation = state.AvailablePopulation.Value;

        if (state.EspionageStorage != null)
            EspionageStorage = state.EspionageStorage.Value;

        if (state.Researches != null)
        {
            // Merges into a copy and swaps the reference, so research keys absent from the update
            // survive and a caller holding the old dictionary keeps an unchanged snapshot.
            var copy = new Dictionary<Research, bool>(Researches);
            foreach (var research in state.Researches)
            {
                copy[research.Key] = research.Value;
            }

            Researches = copy;
        }

        UpdateResources(state.Wood, state.Stone, state.Iron);
    }

    /// <summary>
    /// Throws KeyNotFoundException if the resource is not a key in Resources.
    /// </summary>
    public int GetResource(Resource resource)
    {
        return Resources[resource];
    }

    public void NotifyResourcesPropertyChangedForUI()
    {
        this.RaisePropertyChanged(nameof(WoodDisplay));
        this.RaisePropertyChanged(nameof(StoneDisplay));
        this.RaisePropertyChanged(nameof(IronDisplay));
    }

    /// <summary>
    /// With SkipFarmAllFull set, the per-resource flags are ignored and farming is skipped only
    /// when all three are full; otherwise any enabled resource being full is enough.
    /// </summary>
    public bool ShouldSkipFarming(FarmingConfiguration conf)
    {
        if (conf.SkipFarmAllFull)
        {
            bool woodFull = CheckResource(Resource.Wood, true);
            bool stoneFull = CheckResource(Resource.Stone, true);
            bool ironFull = CheckResource(Resource.Iron, true);
            return woodFull && stoneFull && ironFull;
        }
        else
        {
            bool woodFull = CheckResource(Resource.Wood, conf.SkipFarmWoodFull);
            bool stoneFull = CheckResource(Resource.Stone, conf.SkipFarmStoneFull);
            bool ironFull = CheckResource(Resource.Iron, conf.SkipFarmIronFull);
            return woodFull || stoneFull || ironFull;
        }
    }

    public override string ToString()
    {
        return $"{Name} ({ID}) @ [{Island.X},{Island.Y}]";
    }

    /// <summary>
    /// Costs for resources not in the map are skipped, and amounts are subtracted with no floor, so
    /// a total can go below zero.
    /// </summary>
    public void SpendResources(IEnumerable<KeyValuePair<Resource, int>> costs)
    {
        lock (_resourcesLock)
        {
            foreach (var cost in costs)
            {
                if (Resources.ContainsKey(cost.Key))
                {
                    Resources[cost.Key] -= cost.Value;
                }
            }
        }
        // Raised after the lock is released, so UI handlers do not run while it is held.
        NotifyResourcesPropertyChangedForUI();
    }

    /// <summary>
    /// Moves iron into EspionageStorage; that setter raises its own change event inside the lock.
    /// </summary>
    public void StoreSilverInHide(int amount)
    {
        lock (_resourcesLock)
        {
            Resources[Resource.Iron] -= amount;
            EspionageStorage += amount;
        }
        NotifyResourcesPropertyChangedForUI();
    }

    public void UpdateResources(int wood, int stone, int iron)
    {
        lock (_resourcesLock)
        {
            Resources[Resource.Wood] = wood;
            Resources[Resource.Stone] = stone;
            Resources[Resource.Iron] = iron;
        }
        NotifyResourcesPropertyChangedForUI();
    }

    #endregion

    #region | Private methods |

    private bool CheckResource(Resource resource, bool shouldBeChecked = true)
    {
        if (!shouldBeChecked) return false;

        // Counts a resource as full within 10 of Storage: with Storage 1000, an amount of 990
        // gives 1000 >= 1000, so it is full.
        return GetResource(resource) + 10 >= Storage;
    }

    private string FormatValue(int value)
    {
        if (value >= 1000)
        {
            // Shows one optional decimal with a dot in every culture: 1500 becomes "1.5k", 12345
            // becomes "12.3k", and 2000 becomes "2k"; values below 1000 are printed as they are.
            return ((double)value / 1000).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        }

        return value.ToString();
    }

    #endregion
}
