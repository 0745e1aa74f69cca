using System;
using System.Collections.Generic;
using System.Linq;
using GrepoBot.Client.Common;
using GrepoBot.Client.Utils.Converters;
using GrepoBot.Engine.Utils;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Enums;
using ReactiveUI;

namespace GrepoBot.Client.Pages.CulturePage.Components;

/// <summary>
/// One celebration type on the culture page: its on/off switch (stored in the culture
/// configuration), its cost and what the last plan holds for it.
/// </summary>
public class CelebrationCardViewModel : ViewModelBase
{
    private readonly IConfigurationManager _configurationManager;
    private readonly List<CelebrationSlot> _slots;

    /// <summary>
    /// Without a plan (nothing loaded yet) the card shows no activity.
    /// </summary>
    public CelebrationCardViewModel(IConfigurationManager configurationManager, CelebrationType type, CulturePlan? plan)
    {
        _configurationManager = configurationManager;
        Type = type;
        _slots = plan?.Towns.SelectMany(t => t.Slots).Where(s => s.Type == type).ToList() ?? [];
    }

    public CelebrationType Type { get; }

    public string Name => CelebrationSlotToTextConverter.GetName(Type);

    /// <summary>Whether the bot starts this celebration type.</summary>
    public bool IsSelected
    {
        get => _configurationManager.Config.Culture.IsEnabled(Type);
        set
        {
            if (value == IsSelected)
                return;

            _configurationManager.Config.Culture.SetEnabled(Type, value);
            this.RaisePropertyChanged();
        }
    }

    /// <summary>What one celebration of this type costs.</summary>
    public string AssignedAutobot => Type switch
    {
        CelebrationType.Party => FormatResources(CulturePlanner.PartyResources),
        CelebrationType.Theater => FormatResources(CulturePlanner.TheaterResources),
        CelebrationType.Triumph => string.Format(Resources.Culture_Cost_BattlePoints, CulturePlanner.TRIUMPH_BATTLE_POINTS),
        _ => string.Format(Resources.Culture_Cost_Gold, CulturePlanner.GAMES_GOLD)
    };

    /// <summary>Running and to-start counts of the last plan, e.g. "2 running, 1 to start".</summary>
    public string CurrentActivity => string.Format(Resources.Culture_Card_Activity,
        _slots.Count(s => s.Status == CelebrationSlotStatus.Running), _slots.Count(s => s.Status == CelebrationSlotStatus.Planned));

    public bool HasActivityDetails => NextFinishedAt is not null;

    /// <summary>When the first running celebration of this type ends.</summary>
    public string? ActivityDetails => NextFinishedAt is DateTime finishedAt
        ? string.Format(Resources.Culture_Card_NextFinish, finishedAt.ToShortTimeString())
        : null;

    private DateTime? NextFinishedAt => _slots.Where(s => s.Status == CelebrationSlotStatus.Running).Min(s => s.FinishedAt);

    private static string FormatResources(IReadOnlyDictionary<Resource, int> cost) =>
        string.Format(Resources.Culture_Cost_Resources, cost[Resource.Wood], cost[Resource.Stone], cost[Resource.Iron]);
}
