/*
 * Carries an error text, the started town IDs and optional battle points.
 */
using System.Collections.Generic;

namespace GrepoBot.Models.DTOs;

public record CelebrationStartResult(
    string Error,
    IReadOnlyList<int> StartedTownIds,
    int? AvailableBattlePoints = null
) : GameActionResult(Error);
