/*
 * Runs the scripts page headlessly on a real database with one custom script. It checks that the
 * list renders that script, that the edit dialog is filled with its name, description and code,
 * and that a save refused by the manager shows an error toast. The dialog stays open after the
 * refusal.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.ScriptsPage;
using GrepoBot.Client.Pages.ScriptsPage.Dialogs;
using GrepoBot.Engine.Managers;
using GrepoBot.Lang;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Schedulers;
using GrepoBot.Tests.Client;
using GrepoBot.Tests.Engine;
using GrepoBot.Tests.GameData;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using Xunit;

namespace GrepoBot.Tests.Scripts;

[Collection("AppData")]
public class ScriptsViewModelTests
{
    /// <summary>
    /// AvaloniaFact runs the test on the headless UI thread, which is where the window and the
    /// pumping calls need to run.
    /// </summary>
    [AvaloniaFact]
    public async Task The_page_lists_a_script_the_edit_dialog_shows_its_values_and_a_failed_save_shows_an_error()
    {
        using var logger = TestEnvironment.CreateLogger();
        using var context = TestEnvironment.CreateDbContext(Path.Combine(TestEnvironment.Root, $"page-{Guid.NewGuid():N}.db"));
        var database = new DatabaseManager(logger, context, new Player());
        await database.InitializeAsync();
        var page = new FakePage();
        var scripts = new ScriptManager(logger, database, page, new GameStateManager(), new ConfigurationManager(logger));
        CustomScript banner = await scripts.AddScriptAndInjectAsync("banner", "shows a banner", "document.title = 'A';", true);
        var dialogs = new SukiDialogManager();
        var toasts = new SukiToastManager();
        var viewModel = new ScriptsViewModel(logger, dialogs, new NotificationService(toasts), scripts, page, new FakeGameData(), AvaloniaDispatcherScheduler.Instance);
        var window = new Window { Content = new ScriptsView { DataContext = viewModel } };
        window.Show();

        // Rendering is asynchronous, so the dispatcher is pumped until the script's name appears
        // in the list.
        HeadlessApp.PumpUntil(() => window.GetVisualDescendants().OfType<TextBlock>().Any(block => block.Text == "banner"));
        // Only banner is injected. The total of four also takes in scripts this test did not add.
        Assert.Equal((1, 4), (viewModel.InjectedScripts, viewModel.TotalScripts));

        // Execute returns an observable that does nothing until it is subscribed to.
        viewModel.EditScriptCommand.Execute(banner).Subscribe(_ => { });
        HeadlessApp.PumpUntil(() => dialogs.ActiveDialog is not null);
        var dialog = (AddScriptDialogViewModel)dialogs.ActiveDialog!.ViewModel!;
        // The dialog's view model is bound to a fresh view placed in the window, so that its text
        // boxes can be read.
        var dialogView = new AddScriptDialogView { DataContext = dialog };
        window.Content = dialogView;
        HeadlessApp.PumpUntil(() => dialogView.GetVisualDescendants().OfType<TextBox>().Any());
        // The boxes hold the name, the description and the code, in that order.
        Assert.Equal(["banner", "shows a banner", "document.title = 'A';"], dialogView.GetVisualDescendants().OfType<TextBox>().Select(box => box.Text));

        // The stored path now points outside the scripts folder: the save is refused with an error toast.
        string file = banner.Filepath;
        banner.Filepath = Path.Combine(TestEnvironment.Root, "elsewhere", "banner.js");
        // The file is copied to the new place, so the save fails on the folder check rather than
        // on a missing file.
        Directory.CreateDirectory(Path.GetDirectoryName(banner.Filepath)!);
        File.Copy(file, banner.Filepath);
        // The error handler keeps the failed save from throwing out of the subscription.
        dialog.SaveCommand.Execute().Subscribe(_ => { }, _ => { });
        HeadlessApp.PumpUntil(() => toasts.Toasts.Any());

        Assert.Equal(NotificationService.FormatTitle(NotificationCategory.Scripts, Resources.Toast_Type_Error), toasts.Toasts.Single().Title);
        // The dialog remains the active one after the refused save.
        Assert.Same(dialog, dialogs.ActiveDialog?.ViewModel);
        // The original path is restored so the delete removes the real file in the scripts folder.
        banner.Filepath = file;
        await scripts.DeleteScriptAsync(banner);
        window.Close();
    }
}
