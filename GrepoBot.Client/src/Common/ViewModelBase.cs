/*
 * Command factories that log a trace line with the command parameter, typically a button name,
 * before running the wrapped action.
 */
using System;
using System.Threading.Tasks;
using GrepoBot.Engine.Interfaces;
using ReactiveUI;
using ReactiveUI.Primitives;
using ILogger = GrepoBot.Engine.Interfaces.ILogger;

namespace GrepoBot.Client.Common;

public abstract class ViewModelBase : ReactiveObject
{
    protected ReactiveCommand<string, RxVoid> CreateCommand(ILogger logger, Action action)
    {
        return ReactiveCommand.Create<string>(buttonName =>
        {
            logger.Trace("Button clicked: " + buttonName);
            action();
        });
    }

    /// <summary>
    /// The generic form logs the parameter's ToString result instead of a button name.
    /// </summary>
    protected ReactiveCommand<T, RxVoid> CreateCommand<T>(ILogger logger, Action<T> action)
    {
        return ReactiveCommand.Create<T>((param) =>
        {
            logger.Trace($"Button clicked with parameter {param}");
            action(param);
        });
    }

    /// <summary>
    /// Built with CreateFromTask, so the command counts as executing until the task completes and
    /// cannot be run again in the meantime.
    /// </summary>
    protected ReactiveCommand<string, RxVoid> CreateCommand(ILogger logger, Func<Task> asyncAction)
    {
        return ReactiveCommand.CreateFromTask<string>(async (buttonName) =>
        {
            logger.Trace("Button clicked: " + buttonName);
            await asyncAction();
        });
    }
}
