/*
 * Records a hero's type, level and timings; the hero counts as injured only while CuredAt lies in
 * the future, and a null CuredAt compares false.
 */
using GrepoBot.Models.Enums;
using System;

namespace GrepoBot.Models.Entities;

public class Hero
{
    public DateTime? CuredAt { get; set; }
    public bool IsInjured => CuredAt > DateTime.Now;
    public int Level { get; set; }
    public DateTime? TownArrivalAt { get; set; }
    public HeroType Type { get; set; }
}
