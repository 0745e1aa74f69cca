namespace GrepoBot.Models.DTOs;

/// <summary>
/// A town's hide as the game reports it. A null Capacity is an unlimited hide; Silver is the iron
/// in the town that can be stored.
/// </summary>
public record HideState(int TownId, int Level, int Stored, int? Capacity, int Silver);
