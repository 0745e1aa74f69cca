// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia.Controls.Notifications;

namespace SukiUI.Dialogs;

/// <summary>A dialog being built; see <see cref="FluentSukiDialogBuilder"/>.</summary>
public sealed class SukiDialogBuilder
{
    internal SukiDialogBuilder(ISukiDialogManager manager)
    {
        Manager = manager;
        Dialog = new SukiDialog(manager);
    }

    internal ISukiDialogManager Manager { get; }

    internal SukiDialog Dialog { get; }

    /// <summary>Returned by Dismiss(); says how else the dialog may be closed.</summary>
    public sealed class DismissOptions(SukiDialogBuilder builder)
    {
        internal SukiDialogBuilder Builder { get; } = builder;
    }
}

public static class FluentSukiDialogBuilder
{
    public static SukiDialogBuilder CreateDialog(this ISukiDialogManager manager) => new(manager);

    public static SukiDialogBuilder OfType(this SukiDialogBuilder builder, NotificationType type)
    {
        builder.Dialog.Type = type;
        return builder;
    }

    public static SukiDialogBuilder WithTitle(this SukiDialogBuilder builder, string title)
    {
        builder.Dialog.Title = title;
        return builder;
    }

    public static SukiDialogBuilder WithContent(this SukiDialogBuilder builder, object content)
    {
        builder.Dialog.Content = content;
        return builder;
    }

    /// <summary>The dialog shows the view model through the application's data templates.</summary>
    public static SukiDialogBuilder WithViewModel(this SukiDialogBuilder builder, Func<ISukiDialog, object> viewModel)
    {
        builder.Dialog.ViewModel = viewModel(builder.Dialog);
        return builder;
    }

    /// <summary>Adds a button that runs <paramref name="onClick"/>, then closes the dialog if <paramref name="dismissOnClick"/>.</summary>
    public static SukiDialogBuilder WithActionButton(this SukiDialogBuilder builder, object content,
        Action<ISukiDialog> onClick, bool dismissOnClick = false)
    {
        builder.Dialog.ActionButtons.Add((content, onClick, dismissOnClick));
        return builder;
    }

    public static SukiDialogBuilder.DismissOptions Dismiss(this SukiDialogBuilder builder) => new(builder);

    public static SukiDialogBuilder ByClickingBackground(this SukiDialogBuilder.DismissOptions options)
    {
        options.Builder.Dialog.DismissByClickingBackground = true;
        return options.Builder;
    }

    /// <summary>Runs <paramref name="onDismissed"/> after the dialog closed.</summary>
    public static SukiDialogBuilder OnDismissedAsync(this SukiDialogBuilder builder, Func<ISukiDialog, Task> onDismissed)
    {
        builder.Dialog.OnDismissed = onDismissed;
        return builder;
    }

    /// <summary>Shows the dialog; false if another dialog is open.</summary>
    public static bool TryShow(this SukiDialogBuilder builder) => builder.Manager.TryShowDialog(builder.Dialog);

    /// <summary>Shows the dialog and completes when it has closed; false at once if another dialog is open.</summary>
    public static async Task<bool> TryShowAsync(this SukiDialogBuilder builder)
    {
        if (!builder.TryShow())
            return false;
        await builder.Dialog.Closed;
        return true;
    }
}
