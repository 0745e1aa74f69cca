using GrepoBot.Models.Enums;

namespace GrepoBot.Models.DTOs;

/// <summary>
/// A farm village as the game lists it, before the player's relation to it is known.
/// </summary>
public record FarmTownData(int ID, string Name, int NumberOnIsland, Resource Offer, Resource Demand, int IslandX, int IslandY);
