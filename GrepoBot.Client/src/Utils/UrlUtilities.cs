using System.Diagnostics;

namespace GrepoBot.Client.Utils;

public static class UrlUtilities
{
    /// <summary>
    /// Opens a file, folder or web address with the system's default program for it.
    /// </summary>
    public static void OpenPath(string path)
    {
        using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
