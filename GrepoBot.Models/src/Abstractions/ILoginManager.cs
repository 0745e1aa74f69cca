namespace GrepoBot.Models.Abstractions;

using System;
using System.Threading.Tasks;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

public interface ILoginManager
{
    /// <summary>
    /// Raised as each login step begins.
    /// </summary>
    event Action<LoginStatus>? StatusChanged;

    Task<LoginAttemptResult> TryToLogPlayerInAsync(string username, string password, World world);
}
