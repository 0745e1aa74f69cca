namespace GrepoBot.Models.Enums;

public enum UnitType
{
    Sword,
    Slinger,
    Archer,
    Hoplite,
    Rider,
    Chariot,
    Catapult,
    Big_Transporter,
    Bireme,
    Attack_ship,
    Demolition_ship,
    Small_Transporter,
    Trireme,
    Colonize_Ship,
    Sea_Monster,
    Manticore
}
