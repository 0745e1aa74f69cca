using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace GrepoBot.Client.Utils;

/// <summary>
/// The main window's file pickers.
/// </summary>
public static class FilePickerUtilities
{
    /// <summary>
    /// Null when the picker was cancelled or there is no main window.
    /// </summary>
    public static async Task<IStorageFile?> SaveFileAsync(string title, string suggestedName, string defaultExtension, FilePickerFileType type)
    {
        if (StorageProvider is not { } storageProvider)
            return null;

        return await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = defaultExtension,
            FileTypeChoices = [type],
            ShowOverwritePrompt = true
        });
    }

    /// <summary>
    /// Empty when the picker was cancelled or there is no main window.
    /// </summary>
    public static async Task<IReadOnlyList<IStorageFile>> OpenFilesAsync(string title, FilePickerFileType type)
    {
        if (StorageProvider is not { } storageProvider)
            return [];

        return await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            FileTypeFilter = [type]
        });
    }

    private static IStorageProvider? StorageProvider =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;
}
