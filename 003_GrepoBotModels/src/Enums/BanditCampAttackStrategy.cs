namespace GrepoBot.Models.Enums;

public enum BanditCampAttackStrategy
{
    Default
}
