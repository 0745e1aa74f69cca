namespace GrepoBot.Models.Bot;

/// <summary>
/// Waiting covers a town whose silver is not yet above the minimum amount.
/// </summary>
public enum HideTownStatus
{
    NoHide,
    Disabled,
    Full,
    Planned,
    Waiting
}
