using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Enums;
using ReactiveUI;

namespace GrepoBot.Engine.Managers;

/// <summary>
/// Whether the bot is connected to the game: the login sets Connected once the player's data is
/// loaded; whoever sees the session end sets NotConnected.
/// </summary>
public class GameStateManager : ReactiveObject, IGameStateManager
{
    public GameState CurrentState { get; set => this.RaiseAndSetIfChanged(ref field, value); } = GameState.NotConnected;
}
