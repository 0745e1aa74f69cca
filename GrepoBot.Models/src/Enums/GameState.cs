namespace GrepoBot.Models.Enums;

public enum GameState
{
    NotConnected,
    Connected
}
