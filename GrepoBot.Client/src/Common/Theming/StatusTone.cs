namespace GrepoBot.Client.Common.Theming;

/// <summary>
/// The names are part of the resource keys StatusPalette publishes (Grepo{tone}, Grepo{tone}Surface,
/// Grepo{tone}Border).
/// </summary>
public enum StatusTone
{
    Success,
    Info,
    Warning,
    Danger,
    Neutral
}
