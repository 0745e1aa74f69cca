using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;

namespace GrepoBot.Client.Utils;

public static class ClipboardUtilities
{
    /// <summary>
    /// Puts the text on the main window's clipboard. False when there is no main window to reach one.
    /// </summary>
    public static async Task<bool> SetTextAsync(string text)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow.Clipboard: { } clipboard })
            return false;

        await clipboard.SetTextAsync(text);
        return true;
    }
}
