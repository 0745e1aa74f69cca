namespace GrepoBot.Models.Enums;

public enum BanditCampRewardHandling
{
    Default
}
