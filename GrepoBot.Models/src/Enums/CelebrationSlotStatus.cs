namespace GrepoBot.Models.Enums;

/// <summary>
/// Disabled marks a slot whose celebration type is switched off in the configuration.
/// </summary>
public enum CelebrationSlotStatus
{
    Running,
    Planned,
    NotStartable,
    MissingOrpheus,
    InsufficientBudget,
    Disabled
}
