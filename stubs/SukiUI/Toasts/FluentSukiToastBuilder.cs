// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia.Controls.Notifications;
using SukiUI.Enums;

namespace SukiUI.Toasts;

/// <summary>A toast being built; see <see cref="FluentSukiToastBuilder"/>.</summary>
public sealed class SukiToastBuilder
{
    internal SukiToastBuilder(ISukiToastManager manager) => Manager = manager;

    internal ISukiToastManager Manager { get; }

    internal SukiToast Target { get; } = new();

    public ISukiToast Toast => Target;

    /// <summary>Returned by Dismiss(); says how the toast goes away.</summary>
    public sealed class DismissOptions(SukiToastBuilder builder)
    {
        internal SukiToastBuilder Builder { get; } = builder;
    }
}

public static class FluentSukiToastBuilder
{
    public static SukiToastBuilder CreateToast(this ISukiToastManager manager) => new(manager);

    public static SukiToastBuilder WithTitle(this SukiToastBuilder builder, string title)
    {
        builder.Target.Title = title;
        return builder;
    }

    public static SukiToastBuilder WithContent(this SukiToastBuilder builder, object content)
    {
        builder.Target.Content = content;
        return builder;
    }

    public static SukiToastBuilder OfType(this SukiToastBuilder builder, NotificationType type)
    {
        builder.Target.Type = type;
        return builder;
    }

    public static SukiToastBuilder.DismissOptions Dismiss(this SukiToastBuilder builder) => new(builder);

    public static SukiToastBuilder ByClicking(this SukiToastBuilder.DismissOptions options)
    {
        options.Builder.Target.DismissOnClick = true;
        return options.Builder;
    }

    /// <summary>Dismisses the toast after <paramref name="delay"/>; with <paramref name="interruptWhileHover"/> the
    /// time starts again when the pointer leaves it.</summary>
    public static SukiToastBuilder After(this SukiToastBuilder.DismissOptions options, TimeSpan delay, bool interruptWhileHover)
    {
        options.Builder.Target.DismissAfter = delay;
        options.Builder.Target.InterruptWhileHover = interruptWhileHover;
        return options.Builder;
    }

    public static SukiToastBuilder WithActionButton(this SukiToastBuilder builder, object content,
        Action<ISukiToast> onClick, bool dismissOnClick, SukiButtonStyles style)
    {
        builder.Target.ActionButtons.Add((content, onClick, dismissOnClick, style));
        return builder;
    }

    public static void Queue(this SukiToastBuilder builder) => builder.Manager.Queue(builder.Toast);
}
