/*
 * Describes a game world identified by a server and a number, both fixed through the primary
 * constructor. The remaining settings can be changed after construction, and optional ones are
 * nullable where a world may not define them. GetWorldId joins server and number into one
 * identifier, which ToString also returns.
 */
using GrepoBot.Models.Enums;
using System;

namespace GrepoBot.Models.Entities;

public class World(string server, int number)
{
    #region | Properties |

    public int? AllianceMembersLimit { get; set; }

    public bool? BattlePointVillages { get; set; }

    public int ConquestOrRevoltDurationHours { get; set; }

    public WorldConquestMode ConquestType { get; set; }

    public string Description { get; set; } = string.Empty;

    public DateTime? EndedAt { get; set; }

    public string? EndgameSpeed { get; set; }

    public string? EndgameType { get; set; }

    public bool IsRecommended { get; set; }

    public bool IsWorldMasters { get; set; }

    public DateTime? LoggedInAt { get; set; }

    public string? Morale { get; set; }

    /// <summary>
    /// Marked non-null but has no initial value, so it must be assigned before it is read.
    /// </summary>
    public string Name { get; set; } = null!;

    public int? NewPlayersProtectionDays { get; set; }

    public DateTime? NightBonusFrom { get; set; }

    public DateTime? NightBonusTo { get; set; }

    public int Number { get; } = number;

    public string Server { get; } = server;

    public DateTime? StartedAt { get; set; }

    public int? StartingCitiesCount { get; set; }

    public int? UnitSpeed { get; set; }

    public DateTime? WorldStart { get; set; }

    public int? WorldSpeed { get; set; }

    #endregion

    #region | Public Methods |

    /// <summary>
    /// Concatenates with no separator: server "en" and number 12 give "en12".
    /// </summary>
    public string GetWorldId() => $"{Server}{Number}";

    public override string ToString() => GetWorldId();

    #endregion
}
