/*
 * One preview row for a queued unlock or upgrade, with its cost already formatted as text.
 */
using System;

namespace GrepoBot.Client.Pages.FarmingPage.Dialogs;

public record VillageQueueRow(string Island, string Village, string Action, string Cost);
