/*
 * Base for dialog view models: its CloseCommand dismisses the dialog passed to the constructor,
 * and it takes and returns no value.
 */
using ReactiveUI;
using ReactiveUI.Primitives;
using SukiUI.Dialogs;

namespace GrepoBot.Client.Common;

public abstract class DialogViewModelBase : ViewModelBase
{
    protected DialogViewModelBase(ISukiDialog dialog)
    {
        CloseCommand = ReactiveCommand.Create(dialog.Dismiss);
    }

    public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }
}
