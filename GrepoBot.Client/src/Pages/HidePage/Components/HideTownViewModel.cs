using GrepoBot.Client.Common;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;
using ReactiveUI;

namespace GrepoBot.Client.Pages.HidePage.Components;

/// <summary>
///     One town in the hide overview: the computed silver/capacity from its <see cref="TownHidePlan" />, plus a
///     per-town enable toggle bound to the configuration.
/// </summary>
public class HideTownViewModel : ViewModelBase
{
    private IConfigurationManager _configurationManager;

    /// <summary>
    /// The plan is fixed for this instance and every display value derives from it, so a new plan
    /// needs a new view model.
    /// </summary>
    public HideTownViewModel(IConfigurationManager configurationManager, TownHidePlan plan)
    {
        _configurationManager = configurationManager;
        Plan = plan;
    }

    /// <summary>The fill ratio as a percentage, 0-100 (0 without a hide or for an unlimited one).</summary>
    public double FillPercent => Plan.FillRatio.GetValueOrDefault() * 100;

    /// <summary>Whether the town has a hide.</summary>
    public bool HasHide => Plan.Level > 0;

    /// <summary>Whether silver hiding is enabled for this town.</summary>
    public bool IsEnabled
    {
        // The toggle lives only in the configuration, keyed by town ID, so it survives the rebuild
        // of town view models on every plan change.
        get => _configurationManager.Config.Hide.IsTownEnabled(Plan.Town.ID);
        set
        {
            // An unchanged value neither touches the configuration nor raises a change, which
            // stops a binding echo from writing it again.
            if (value == IsEnabled) {
                return;
            }

            // Written before the change is raised so listeners read the new value through the
            // getter.
            _configurationManager.Config.Hide.SetTownEnabled(Plan.Town.ID, value);
            this.RaisePropertyChanged();
        }
    }

    /// <summary>Whether the town's hide has no capacity limit.</summary>
    public bool IsUnlimited => !Plan.Capacity.HasValue;

    /// <summary>The hide level, or "-" when the town has none.</summary>
    public string LevelText => HasHide ? string.Format(Resources.Hide_Level_Format, Plan.Level) : "-";

    /// <summary>The town name.</summary>
    public string Name => Plan.Town.Name;

    /// <summary>The underlying per-town silver plan.</summary>
    public TownHidePlan Plan { get; }

    /// <summary>Silver in this town against its total storage, e.g. "1.2k / 900k".</summary>
    public string SilverText => Plan.Silver.ToKiloFormat() + " / " + Plan.Town.Storage.ToKiloFormat();

    /// <summary>The per-town outcome of the last evaluation.</summary>
    public HideTownStatus Status => Plan.Status;

    /// <summary>The short status label, with the amount to store when planned.</summary>
    public string StatusText => Plan.Status switch
    {
        HideTownStatus.NoHide => Resources.Hide_TownStatus_NoHide,
        HideTownStatus.Disabled => Resources.Hide_TownStatus_Disabled,
        HideTownStatus.Full => Resources.Hide_TownStatus_Full,
        HideTownStatus.Planned => string.Format(Resources.Hide_TownStatus_Planned, Plan.ToStore.ToString("N0")),
        _ => Resources.Hide_TownStatus_Waiting
    };

    /// <summary>Silver currently stored in this town against its capacity (∞ for an unlimited hide).</summary>
    public string StoredText => IsUnlimited ? $"{Plan.Stored:N0} / ∞" : $"{Plan.Stored:N0} / {Plan.Capacity:N0}";
}
