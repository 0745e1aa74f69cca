namespace GrepoBot.Models.Enums;

/// <summary>
/// What happens to a won stage's reward: collected into the attacking town, or stored in the camp.
/// </summary>
public enum BanditCampRewardHandling
{
    Collect,
    Store
}
