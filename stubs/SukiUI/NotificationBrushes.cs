// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia.Controls.Notifications;
using Avalonia.Media;

namespace SukiUI;

/// <summary>The edge colour of a dialog or toast of a given type.</summary>
internal static class NotificationBrushes
{
    public static IBrush? For(NotificationType? type) => type switch
    {
        NotificationType.Information => Brushes.DodgerBlue,
        NotificationType.Success => Brushes.SeaGreen,
        NotificationType.Warning => Brushes.Orange,
        NotificationType.Error => Brushes.IndianRed,
        _ => null
    };
}
