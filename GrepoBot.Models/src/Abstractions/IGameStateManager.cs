namespace GrepoBot.Models.Abstractions;

using System.ComponentModel;
using GrepoBot.Models.Enums;

/// <summary>
/// CurrentState raises PropertyChanged whenever the game connects or disconnects.
/// </summary>
public interface IGameStateManager : INotifyPropertyChanged
{
    GameState CurrentState { get; set; }
}
