namespace GrepoBot.Models.Abstractions;

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DynamicData;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Utilities;

public interface IBuildingManager
{
    int BuildingsPlacedThisSession { get; }
    int BuildingsPlacedToday { get; }
    /// <summary>
    /// Exposed as an observable list so subscribers see templates being added and removed as it
    /// happens.
    /// </summary>
    IObservableList<BuildingTemplate> BuildingTemplates { get; }
    bool IsBusy { get; }
    bool IsRunning { get; }
    DateTime? NextIterationAt { get; }
    IObservable<BotNotification> Notifications { get; }

    /// <summary>
    /// Accepts any number of towns, so one template can be assigned to many towns in a single call.
    /// </summary>
    Task AssignBuildingTemplateToTownsAsync(IEnumerable<Town> towns, BuildingTemplate template);

    void ClearBotBuildingOrders(Town town);

    /// <summary>
    /// Returns a new template and leaves the source unchanged.
    /// </summary>
    BuildingTemplate CreateBuildingTemplateDuplicate(BuildingTemplate source);

    void DeleteBotBuildingOrder(Town town, BuildingOrder order);

    Task<bool> DeleteBuildingTemplateAsync(BuildingTemplate template);

    Task ExportBuildingTemplateAsync(BuildingTemplate template, Stream destination);

    Task<BuildingTemplate> ImportBuildingTemplateAsync(Stream source);

    Task InitializeAsync();
    Task RefreshDataAsync();

    Task<int> RemoveBuildingTemplateFromTownsAsync(IEnumerable<Town> towns);

    Task<BuildingTemplate> SaveBuildingTemplateAsync(BuildingTemplate template);
    void Start();
    void Stop();
    void Toggle();
}
