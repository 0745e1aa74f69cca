/*
 * Turns a village upgrade plan into text, counts and rows for a preview dialog. Every value is
 * computed once in the constructor and exposed read-only, so the dialog shows the plan as it stood
 * when it opened. The action queue lists unlocks before upgrades and shows only its first twelve
 * entries, with a count of the rest. Starting closes the dialog, then runs the supplied start
 * callback.
 */
using Avalonia.Controls;
using GrepoBot.Client.Common;
using GrepoBot.Lang;
using GrepoBot.Models.Bot;
using ReactiveUI;
using ReactiveUI.Primitives;
using System.Linq;
using System.Windows.Input;
using SukiUI.Dialogs;
using System;
using System.Collections.Generic;

namespace GrepoBot.Client.Pages.FarmingPage.Dialogs;

public class VillageUpgradePreviewDialogViewModel : DialogViewModelBase
{
    /// <summary>
    /// Caps the queue rows shown; any further actions are only summarised by MoreActionsText.
    /// </summary>
    private const int QUEUE_PREVIEW_SIZE = 12;

    private readonly ISukiDialog _dialog;
    private readonly Action _onStart;

    public string AvailableBattlePointsText { get; }

    public string Description { get; }

    public bool HasMissingBattlePoints { get; }

    public bool HasMoreActions { get; }

    public bool HasSkippedLocked { get; }

    public IReadOnlyList<VillageLevelRow> LevelRows { get; }

    public int LockedCount { get; }

    public string MissingBattlePointsText { get; }

    public string MoreActionsText { get; }

    public int OwnedCount { get; }

    public IReadOnlyList<VillageQueueRow> QueueRows { get; }

    public string SkippedLockedText { get; }

    public string TotalCostText { get; }

    public string UnlockCostText { get; }

    public string UpgradeCostText { get; }

    public int UpgradingCount { get; }

    public int VillagesToUpgradeCount { get; }

    public ReactiveCommand<RxVoid, RxVoid> StartCommand { get; }

    public VillageUpgradePreviewDialogViewModel(ISukiDialog dialog, VillageUpgradePlan plan, Action onStart)
        : base(dialog)
    {
        _dialog = dialog;
        _onStart = onStart;

        Description = string.Format(Resources.VillageUpgrade_Dialog_Desc, plan.TargetLevel);
        OwnedCount = plan.OwnedCount;
        // Adds villages planned for unlock to those the plan skipped while still locked.
        LockedCount = plan.LockedVillages.Count + plan.SkippedLockedCount;
        VillagesToUpgradeCount = plan.VillagesToUpgradeCount;
        UpgradingCount = plan.UpgradingCount;

        // DefaultIfEmpty keeps Max from throwing on an empty distribution, and the floor of 1
        // keeps the shared maximum above zero; counts {3, 7} give 7, none give 1.
        int maxCount = Math.Max(1, plan.LevelDistribution.Values.DefaultIfEmpty(0).Max());
        // Rows ascend by level, and a level is at target when it is at or above plan.TargetLevel.
        LevelRows = plan.LevelDistribution
            .OrderBy(pair => pair.Key)
            .Select(pair => new VillageLevelRow(
                string.Format(Resources.VillageUpgrade_Dialog_Lbl_Level, pair.Key),
                pair.Value,
                maxCount,
                pair.Key >= plan.TargetLevel))
            .ToList();

        // When battle points are unknown, the unknown label stands in place of a number.
        AvailableBattlePointsText = plan.BattlePointsKnown ? FormatCost(plan.AvailableBattlePoints) : Resources.VillageUpgrade_Dialog_Lbl_Unknown;
        UnlockCostText = FormatCost(plan.UnlockCost);
        UpgradeCostText = FormatCost(plan.UpgradeCost);
        TotalCostText = FormatCost(plan.TotalCost);

        HasMissingBattlePoints = plan.MissingBattlePoints > 0;
        // The text is built even when nothing is missing, so HasMissingBattlePoints decides
        // whether it applies.
        MissingBattlePointsText = string.Format(Resources.VillageUpgrade_Dialog_Warn_Missing, plan.MissingBattlePoints);

        HasSkippedLocked = plan.SkippedLockedCount > 0;
        SkippedLockedText = string.Format(Resources.VillageUpgrade_Dialog_Warn_SkippedLocked, plan.SkippedLockedCount);

        // Unlock rows come first, then upgrade rows labelled with their from and to levels, each
        // group in plan order.
        List<VillageQueueRow> allActions = plan.LockedVillages.Select(step => CreateQueueRow(step, Resources.VillageUpgrade_Dialog_Action_Unlock))
            .Concat(plan.UpgradeSteps.Select(step => CreateQueueRow(step, string.Format(Resources.VillageUpgrade_Dialog_Action_Upgrade, step.FromLevel, step.ToLevel))))
            .ToList();
        QueueRows = allActions.Take(QUEUE_PREVIEW_SIZE).ToList();

        HasMoreActions = allActions.Count > QUEUE_PREVIEW_SIZE;
        // Goes negative under the cap, so it only applies when HasMoreActions is true; 15 actions
        // give 3, while 5 give -7.
        MoreActionsText = string.Format(Resources.VillageUpgrade_Dialog_Lbl_More, allActions.Count - QUEUE_PREVIEW_SIZE);

        StartCommand = ReactiveCommand.Create(StartAndDismiss);
    }

    private static VillageQueueRow CreateQueueRow(VillageUpgradeStep step, string action)
    {
        return new VillageQueueRow(
            step.Village.Island.Name,
            step.Village.Name,
            action,
            FormatCost(step.Cost));
    }

    private static string FormatCost(int cost)
    {
        // "N0" adds digit grouping for the current culture and drops decimals, so 12345 becomes
        // "12,345" in English cultures.
        return string.Format(Resources.VillageUpgrade_Dialog_Lbl_Cost, cost.ToString("N0"));
    }

    private void StartAndDismiss()
    {
        // The dialog is dismissed before the callback runs, so it is already closed when starting
        // begins.
        _dialog.Dismiss();
        _onStart();
    }
}
