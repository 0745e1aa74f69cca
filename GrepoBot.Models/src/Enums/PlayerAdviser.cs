namespace GrepoBot.Models.Enums;

/// <summary>
/// The five premium advisers. Their game keys are curator, trader, priest, commander and captain,
/// in this order.
/// </summary>
public enum PlayerAdviser
{
    Administrator,
    Merchant,
    Priestess,
    Commander,
    Captain
}
