using GrepoBot.Models.Entities;

namespace GrepoBot.Models.DTOs;

/// <summary>
/// A hero and the town it belongs to; HomeTownId is null for a hero without a town.
/// </summary>
public record HeroAssignment(int? HomeTownId, Hero Hero);
