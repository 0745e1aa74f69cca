using GrepoBot.Models.Enums;
using System.Collections.Generic;

namespace GrepoBot.Models.DTOs;

/// <summary>
/// The bandit camp as the game reports it. Stage is the next stage to beat; UnitsNeeded holds, per
/// land unit type, the count that alone wins it.
/// </summary>
public record BanditCampState(int Stage, bool Completed, IReadOnlyDictionary<UnitType, int> UnitsNeeded, bool HasPendingReward, int BattlePointsToday);

/// <summary>
/// Result of an attack on the bandit camp. Stage is the next stage to beat after it.
/// </summary>
public record BanditCampAttackResult(string? Error, bool Won, int Stage, int BattlePointsGained, int? AvailableBattlePoints = null) : GameActionResult(Error);
