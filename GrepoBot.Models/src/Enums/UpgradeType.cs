namespace GrepoBot.Models.Enums;

public enum UpgradeType
{
    Upgrade,
    Downgrade
}
