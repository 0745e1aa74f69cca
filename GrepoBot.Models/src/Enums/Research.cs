namespace GrepoBot.Models.Enums;

public enum Research
{
    LootCaverns,
    TradeAgreement,
    DolabraPottery,
    MasterColonists
}
