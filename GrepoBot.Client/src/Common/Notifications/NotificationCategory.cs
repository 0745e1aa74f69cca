namespace GrepoBot.Client.Common.Notifications;

/// <summary>
/// The part of the bot a notification comes from; it gives the toast's title prefix and icon.
/// </summary>
public enum NotificationCategory
{
    Farming,
    VillageUpgrade,
    Building,
    AutoComplete,
    BanditCamp,
    Culture,
    Hide,
    Scripts,
    World,
    Console,
    Settings
}
