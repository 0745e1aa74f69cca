using GrepoBot.Models.Enums;
using System.Collections.Generic;

namespace GrepoBot.Models.DTOs;

/// <summary>
/// Fury and favor of the player. Gods the game sent no production for are not in CurrentFavor.
/// </summary>
public class PlayerGodsData(int currentFury, int maxFavor, int maxFury, Dictionary<God, int> currentFavor)
{
    public Dictionary<God, int> CurrentFavor { get; } = currentFavor;
    public int CurrentFury { get; } = currentFury;
    public int MaxFavor { get; } = maxFavor;
    public int MaxFury { get; } = maxFury;
}
