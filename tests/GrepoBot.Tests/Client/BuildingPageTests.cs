using Avalonia;
using DynamicData;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GrepoBot.Client;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.BuildingPage;
using GrepoBot.Client.Pages.BuildingPage.Components;
using GrepoBot.Client.Pages.BuildingPage.Dialogs;
using GrepoBot.Dal;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Engine.Utils;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Schedulers;
using GrepoBot.Models.Utilities;
using GrepoBot.Tests.Engine;
using Microsoft.Extensions.DependencyInjection;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using Xunit;

namespace GrepoBot.Tests.Client;

/// <summary>
/// The building page's jobs through its view model and the real BuildingManager, DatabaseManager
/// (SQLite) and template files; only the game is replaced. The page is shown in the main window, so
/// dialogs are answered with their own buttons.
/// </summary>
[Collection("AppData")]
public class BuildingPageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, database file
    /// and templates.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "building-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly FakeGameData _game = new();
    private readonly AppDbContext _context;
    private readonly DatabaseManager _database;
    private readonly ServiceProvider _services;
    private readonly ISukiDialogManager _dialogs;
    private readonly ISukiToastManager _toasts;
    private readonly BuildingManager _manager;
    private readonly BuildingViewModel _page;
    private readonly Town _athens;
    private readonly Town _sparta;
    private readonly MainWindow _window;

    /// <summary>
    /// The program's services with the game, the player and a database of this test's own; the
    /// main window past the login, on the building page.
    /// </summary>
    public BuildingPageTests()
    {
        // The lock is one shared instance, so every test unlocks it before any manager starts.
        AutomationLock.Instance.Unlock();
        _game.Player.SetPlayerCredentials("tester", "secret", new World("en", 1));
        _context = TestEnvironment.CreateDbContext(Path.Combine(_folder, "storage.grepobot"));
        _database = new DatabaseManager(_logger, _context, _game.Player);
        // Off the UI thread: the test blocks it while the database starts.
        Task.Run(async () => { await _database.InitializeAsync(); await _database.GetCurrentUser(); }).GetAwaiter().GetResult();
        _athens = AddTown(1, "Athens");
        _sparta = AddTown(2, "Sparta");

        // Only the game, the player and the database are replaced; every other service is the
        // program's own.
        _services = CompositionRoot.Build(replace => replace
            .AddSingleton<IGameDataManager>(_game)
            .AddSingleton(_game.Player)
            .AddSingleton<IDatabaseManager>(_database));
        var configuration = _services.GetRequiredService<IConfigurationManager>();
        // A zero-to-zero range removes the wait between building steps.
        configuration.Config.Building.BuildingProcessDelay = new TimeSpanRange(TimeSpan.Zero, TimeSpan.Zero);
        // Other tests save the configuration file, so the options these tests rely on are set here.
        configuration.Config.Building.UseBuildingTemplates = true;
        configuration.Config.Building.AutoCompleteOnlyActiveTown = false;
        _dialogs = _services.GetRequiredService<ISukiDialogManager>();
        _toasts = _services.GetRequiredService<ISukiToastManager>();
        _manager = _services.GetRequiredService<BuildingManager>();
        _page = _services.GetRequiredService<BuildingViewModel>();

        var main = _services.GetRequiredService<MainWindowViewModel>();
        // With the login hidden, the main window shows the selected page directly.
        main.Login.IsVisible = false;
        main.SelectedPage = main.Pages.Single(page => page.ViewModel == _page);
        _window = new MainWindow { DataContext = main, Width = 1700, Height = 1000 };
        _window.Show();
        // Both towns were added before the page was built, so the page is ready once it lists two.
        HeadlessApp.PumpUntil(() => _page.DisplayedTowns.Count == 2);
    }

    public void Dispose()
    {
        // The managers are stopped before the services and the database context they use are
        // disposed.
        _manager.Stop();
        _services.GetRequiredService<AutoCompleteManager>().Stop();
        _window.Close();
        _services.Dispose();
        _context.Dispose();
        _logger.Dispose();
    }

    private Town AddTown(int id, string name)
    {
        // Every building starts at level 5 and can go up or down for 100 wood and 10 minutes. With
        // 10,000 of each resource and 100 population, every order is affordable.
        var town = new Town { ID = id, Name = name, AvailablePopulation = 100 };
        town.UpdateResources(10_000, 10_000, 10_000);
        foreach (Building building in town.Buildings.Values)
        {
            building.Level = 5;
            building.CanUpgrade = building.CanTearDown = true;
            building.ResourcesNeeded = new() { [Resource.Wood] = 100 };
            building.BuildingTime = TimeSpan.FromMinutes(10);
        }
        _game.Player.Towns.AddOrUpdate(town);
        return town;
    }

    /// <summary>
    /// Single: the window has exactly one dialog host.
    /// </summary>
    private SukiDialogHost DialogHost => _window.GetVisualDescendants().OfType<SukiDialogHost>().Single();

    private static T Wait<T>(Func<T?> find) where T : class
    {
        T? found = null;
        // The pump repeats until find returns something, so the value returned is never null.
        HeadlessApp.PumpUntil(() => (found = find()) is not null);
        return found!;
    }

    /// <summary>
    /// A faulted or cancelled task also counts as completed, so this neither throws nor checks the
    /// result.
    /// </summary>
    private static void Wait(Task task) => HeadlessApp.PumpUntil(() => task.IsCompleted);

    /// <summary>
    /// Clicks the visible button with this text in the open dialog.
    /// </summary>
    private void Answer(string label)
    {
        // Only visible buttons count. A button with a command runs that command; any other button
        // gets a Click event.
        Button button = Wait(() => DialogHost.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible && Equals(b.Content, label)));
        if (button.Command is { } command)
            command.Execute(button.CommandParameter);
        else
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Runs the UI work the answer queued before the caller checks its effects.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The open template editor, once its view shows.
    /// </summary>
    private EditTemplateDialogViewModel Editor()
    {
        var editor = Wait(() => _dialogs.ActiveDialog?.ViewModel as EditTemplateDialogViewModel);
        // The dialog's view model is set before its view is built, so this also waits for the
        // level inputs to appear.
        HeadlessApp.PumpUntil(() => LevelInputs().Any());
        return editor;
    }

    private List<BuildingTemplateInputView> LevelInputs() => DialogHost.GetVisualDescendants().OfType<BuildingTemplateInputView>().ToList();

    private NumericUpDown LevelInput(BuildingType type) =>
        LevelInputs().Single(input => input.BuildingType == type).FindControl<NumericUpDown>("LevelInput")!;

    private void AssertToast(string title) =>
        Assert.Contains(_toasts.Toasts, toast => toast.Title == NotificationService.FormatTitle(NotificationCategory.Building, title));

    private void AssertNoDialog() => HeadlessApp.PumpUntil(() => _dialogs.ActiveDialog is null);

    /// <summary>
    /// Runs on the thread pool, as in the constructor, because the UI thread is blocked while
    /// waiting.
    /// </summary>
    private List<BuildingTemplate> StoredTemplates() => Task.Run(_database.LoadBuildingTemplatesAsync).GetAwaiter().GetResult();

    private Dictionary<int, int> StoredAssignments() => Task.Run(_database.LoadTownTemplateAssignmentsAsync).GetAwaiter().GetResult();

    private BuildingTemplate SaveTemplate(string name, BuildingType type, int level)
    {
        var template = new BuildingTemplate { Name = name };
        template.SetBuildingLevel(type, level);
        Task<BuildingTemplate> saving = _manager.SaveBuildingTemplateAsync(template);
        // Pumping rather than blocking lets continuations that need the UI thread finish the save.
        Wait(saving);
        return saving.Result;
    }

    [AvaloniaFact]
    public void A_template_made_in_the_editor_is_stored_and_edits_keep_it_unless_cancelled()
    {
        _page.CreateBuildingTemplateCommand.Execute("Create").Subscribe();
        EditTemplateDialogViewModel editor = Editor();
        // The editor lists these 13 buildings in exactly this order.
        Assert.Equal(
            new[] { BuildingType.Main, BuildingType.Lumber, BuildingType.Farm, BuildingType.Stoner, BuildingType.Storage, BuildingType.Ironer, BuildingType.Barracks,
                BuildingType.Temple, BuildingType.Market, BuildingType.Docks, BuildingType.Academy, BuildingType.Wall, BuildingType.Hide },
            LevelInputs().Select(input => input.BuildingType));
        // The surrounding spaces are expected to be trimmed, giving "Offensive".
        editor.Name = "  Offensive ";
        LevelInput(BuildingType.Main).Value = 20;
        Answer(Resources.Common_Btn_Save);

        BuildingTemplate template = Wait(() => _page.DisplayedBuildingTemplates.SingleOrDefault());
        AssertNoDialog();
        Assert.Equal(("Offensive", 20), (template.Name, template.GetBuildingLevel(BuildingType.Main)));
        Assert.Equal((template.ID, "Offensive"), StoredTemplates().Select(t => (t.ID, t.Name)).Single());
        AssertToast(Resources.Building_Toast_CreateTemplate_Success_Title);

        _page.EditBuildingTemplateCommand.Execute(template).Subscribe();
        editor = Editor();
        Assert.Equal("Offensive", editor.Name);
        editor.Name = "Discarded";
        LevelInput(BuildingType.Main).Value = 1;
        Answer(Resources.Common_Btn_Cancel);
        AssertNoDialog();
        // Cancel leaves both the name and the level of the template untouched.
        Assert.Equal(("Offensive", 20), (template.Name, template.GetBuildingLevel(BuildingType.Main)));

        _page.EditBuildingTemplateCommand.Execute(template).Subscribe();
        editor = Editor();
        editor.Name = "Defensive";
        LevelInput(BuildingType.Wall).Value = 25;
        Answer(Resources.Common_Btn_Save);

        HeadlessApp.PumpUntil(() => template.Name == "Defensive");
        // A saved edit updates the shown template in place instead of adding another one.
        Assert.Same(template, _page.DisplayedBuildingTemplates.Single());
        BuildingTemplate stored = Assert.Single(StoredTemplates());
        Assert.Equal((template.ID, 20, 25), (stored.ID, stored.GetBuildingLevel(BuildingType.Main), stored.GetBuildingLevel(BuildingType.Wall)));
        AssertToast(Resources.Building_Toast_UpdateTemplate_Success_Title);
    }

    [AvaloniaFact]
    public void A_duplicate_is_a_new_template_and_deleting_one_asks_first_and_unassigns_its_towns()
    {
        BuildingTemplate original = SaveTemplate("Farm", BuildingType.Farm, 30);

        _page.DuplicateBuildingTemplateCommand.Execute(original).Subscribe();
        Assert.Equal(string.Format(Resources.BuildingTemplate_CopyNameFormat, "Farm"), Editor().Name);
        Answer(Resources.Common_Btn_Save);
        BuildingTemplate copy = Wait(() => _page.DisplayedBuildingTemplates.FirstOrDefault(t => t != original));
        Assert.NotEqual(original.ID, copy.ID);
        Assert.Equal(30, copy.GetBuildingLevel(BuildingType.Farm));

        // The copy is assigned to Athens so the delete below shows the town losing it.
        Wait(_page.AssignBuildingTemplateToTowns([_athens], copy));
        _page.DeleteBuildingTemplateCommand.Execute(copy).Subscribe();
        // Answering No keeps both templates stored.
        Answer(Resources.Common_Btn_No);
        AssertNoDialog();
        Assert.Equal(2, StoredTemplates().Count);

        _page.DeleteBuildingTemplateCommand.Execute(copy).Subscribe();
        Answer(Resources.Common_Btn_Yes);
        HeadlessApp.PumpUntil(() => _page.DisplayedBuildingTemplates.Count == 1);
        AssertNoDialog();
        Assert.Equal(original.ID, Assert.Single(StoredTemplates()).ID);
        Assert.Null(_athens.BuildingTemplate);
        Assert.Empty(StoredAssignments());
        AssertToast(Resources.Building_Toast_DeleteTemplate_Success_Title);
    }

    [AvaloniaFact]
    public void An_exported_file_imports_back_and_a_broken_one_shows_the_import_error()
    {
        BuildingTemplate original = SaveTemplate("Academy", BuildingType.Academy, 36);
        string exported = Path.Combine(_folder, "Academy.gbtemplate");
        using (var stream = File.Create(exported))
            Wait(_manager.ExportBuildingTemplateAsync(original, stream));
        string broken = Path.Combine(_folder, "broken.gbtemplate");
        // This content cannot be read as a template.
        File.WriteAllText(broken, "{ not a template");

        // Both files are dropped on the templates list.
        var files = new DataTransfer();
        files.Add(DataTransferItem.CreateFile(LocalFile(exported)));
        files.Add(DataTransferItem.CreateFile(LocalFile(broken)));
        Border zone = _window.GetVisualDescendants().OfType<Border>().Single(border => border.Name == "TemplatesDropZone");
        // DragDrop takes a point in window coordinates, so the middle of the drop zone is
        // translated into them.
        Point middle = zone.TranslatePoint(new Point(zone.Bounds.Width / 2, zone.Bounds.Height / 2), _window)!.Value;
        // The drop only counts after a DragEnter at the same point.
        _window.DragDrop(middle, RawDragEventType.DragEnter, files, DragDropEffects.Copy);
        _window.DragDrop(middle, RawDragEventType.Drop, files, DragDropEffects.Copy);

        BuildingTemplate imported = Wait(() => _page.SelectedBuildingTemplate);
        // "Academy" already exists, so the imported copy is named "Academy (2)".
        Assert.Equal(("Academy (2)", 36), (imported.Name, imported.GetBuildingLevel(BuildingType.Academy)));
        Assert.Equal(2, StoredTemplates().Count);
        AssertToast(Resources.Building_Toast_ImportTemplate_Success_Title);
        // The error dialog names the file that failed.
        TextBlock error = Wait(() => DialogHost.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text?.Contains("broken.gbtemplate") == true));
        Assert.StartsWith(Resources.Building_Dialog_ImportTemplate_Failed_Content, error.Text);
        Answer(Resources.Common_Btn_Close);
        AssertNoDialog();
    }

    [AvaloniaFact]
    public void A_template_is_assigned_to_the_selected_towns_and_removed_from_one()
    {
        BuildingTemplate template = SaveTemplate("Wall", BuildingType.Wall, 10);

        // With no template selected, assigning only shows a dialog, and nothing changes.
        Wait(_page.AssignBuildingTemplateToTowns([_athens, _sparta]));
        Answer(Resources.Common_Btn_Close);
        Assert.Null(_athens.BuildingTemplate);

        _page.SelectedBuildingTemplate = template;
        Wait(_page.AssignBuildingTemplateToTowns([_athens, _sparta]));
        Assert.Same(template, _sparta.BuildingTemplate);
        // Assignments are stored by town ID: 1 for Athens, 2 for Sparta.
        Assert.Equal(new Dictionary<int, int> { [1] = template.ID, [2] = template.ID }, StoredAssignments());
        AssertToast(Resources.Building_Toast_AssignTemplate_Title);

        _page.RequestRemoveTemplate([_athens]);
        Answer(Resources.Building_Menu_RemoveTemplate);
        HeadlessApp.PumpUntil(() => _athens.BuildingTemplate is null);
        AssertNoDialog();
        Assert.Equal(new Dictionary<int, int> { [2] = template.ID }, StoredAssignments());
    }

    [AvaloniaFact]
    public void Clicking_buildings_queues_bot_orders_which_can_be_moved_deleted_and_cleared()
    {
        var view = _window.GetVisualDescendants().OfType<BuildingView>().Single();
        // The town is selected through the grid so that the binding sets SelectedTown.
        view.FindControl<DataGrid>("TownsDataGrid")!.SelectedItem = _athens;
        Assert.Same(_athens, _page.SelectedTown);

        BuildingButtonView Building(BuildingType type) =>
            Wait(() => view.GetVisualDescendants().OfType<BuildingButtonView>().FirstOrDefault(b => b.Building?.Name == type && b.IsEffectivelyVisible));
        Building(BuildingType.Main).FindControl<Button>("UpgradeButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Building(BuildingType.Main).FindControl<Button>("UpgradeButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Building(BuildingType.Farm).FindControl<Button>("DowngradeButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // Two upgrades on level 5 give a desired level of 7.
        HeadlessApp.PumpUntil(() => _page.DisplayedBotOrders.Count == 3 && _athens.Buildings[BuildingType.Main].DesiredLevelByBot == 7);
        Assert.Equal(new[] { (BuildingType.Main, UpgradeType.Upgrade), (BuildingType.Main, UpgradeType.Upgrade), (BuildingType.Farm, UpgradeType.Downgrade) },
            _page.DisplayedBotOrders.Select(order => (order.Building, order.UpgradeType)));
        // Bot orders are only queued; none reaches the game.
        Assert.Empty(_game.Upgrades);

        // The selection stays on the moved order, so it can be moved again.
        BuildingOrder farm = _page.DisplayedBotOrders[2];
        _page.SelectedBotOrder = farm;
        // The farm order starts at index 2. It goes to 1, then 0, and stays at 0 on a third move
        // up.
        foreach (int position in new[] { 1, 0, 0 })
        {
            _page.MoveBuildingOrderUpCommand.Execute("Up").Subscribe();
            HeadlessApp.PumpUntil(() => _page.DisplayedBotOrders[position] == farm && _page.SelectedBotOrder == farm);
        }
        // Moving the top order up again opens no dialog.
        Assert.Null(_dialogs.ActiveDialog);
        _page.DeleteBotOrderCommand.Execute(farm).Subscribe();
        HeadlessApp.PumpUntil(() => _page.DisplayedBotOrders.Count == 2);

        _page.RequestClearBotOrders([_athens, _sparta]);
        Answer(Resources.Common_Btn_Yes);
        HeadlessApp.PumpUntil(() => _page.DisplayedBotOrders.Count == 0);
        AssertNoDialog();
        AssertToast(Resources.Building_Toast_ClearBotQueue_Title);
    }

    [AvaloniaFact]
    public void The_started_builder_fills_the_in_game_queue_from_the_template_and_shows_its_next_run()
    {
        BuildingTemplate template = SaveTemplate("Main", BuildingType.Main, 7);
        Wait(_manager.AssignBuildingTemplateToTownsAsync([_athens], template));

        _page.RefreshDataCommand.Execute("Refresh").Subscribe();
        HeadlessApp.PumpUntil(() => _game.DataRefreshes == 1);
        AssertToast(Resources.Building_Toast_Refresh_Header);
        // Fixed at two hours both ways, so the next run shows as "1:59:" once a few seconds have
        // passed.
        _services.GetRequiredService<IConfigurationManager>().Config.Building.IterationWaitDuration = new TimeSpanRange(TimeSpan.FromHours(2), TimeSpan.FromHours(2));

        _page.ToggleBuildingCommand.Execute("Toggle").Subscribe();
        // " | " appears once the summary and the countdown are both in the message.
        HeadlessApp.PumpUntil(() => _page.IsBuildingRunning && _page.ProgressMessage?.Contains(" | ") == true);

        // The template wants Main at 7 and the town has 5, so two upgrades are sent.
        Assert.Equal(new[] { (_athens, BuildingType.Main, UpgradeType.Upgrade), (_athens, BuildingType.Main, UpgradeType.Upgrade) }, _game.Upgrades);
        Assert.Equal(2, _athens.BuildingQueue.InGameBuildingOrders.Count);
        Assert.StartsWith(string.Format(Resources.Building_Summary_Enqueued, 2), _page.ProgressMessage);
        Assert.Contains(string.Format(Resources.Common_Status_NextActionIn, "1:59:"), _page.ProgressMessage);
        AssertToast(Resources.Common_Status_Started);

        _page.ToggleBuildingCommand.Execute("Toggle").Subscribe();
        HeadlessApp.PumpUntil(() => !_page.IsBuildingRunning);
        Assert.Equal(Resources.Building_Status_StartPrompt, _page.ProgressMessage);
        AssertToast(Resources.Common_Status_Stopped);
    }

    [AvaloniaFact]
    public void Auto_complete_finishes_an_order_inside_its_free_window_and_counts_the_time_saved()
    {
        // Athens finishes in 2 minutes and Sparta in 30; only the Athens order is expected to
        // complete.
        _athens.BuildingQueue.ReplaceInGameOrders([new BuildingOrder { ID = 7, Building = BuildingType.Main, FinishedBy = DateTime.Now.AddMinutes(2) }]);
        _sparta.BuildingQueue.ReplaceInGameOrders([new BuildingOrder { ID = 8, Building = BuildingType.Main, FinishedBy = DateTime.Now.AddMinutes(30) }]);
        AutoCompleteViewModel panel = _page.AutoComplete;

        panel.ToggleCommand.Execute("Toggle").Subscribe();
        HeadlessApp.PumpUntil(() => panel.CompletedOrders == 1);

        Assert.True(panel.IsRunning);
        // The time saved is what was left of the 2 minutes when it completed, so it is at most 120
        // seconds.
        Assert.InRange(panel.TimeSaved, TimeSpan.FromSeconds(110), TimeSpan.FromMinutes(2));
        panel.ToggleCommand.Execute("Toggle").Subscribe();
        HeadlessApp.PumpUntil(() => !panel.IsRunning);
        Assert.Equal(Resources.AutoComplete_Status_StartPrompt, panel.ProgressMessage);
    }

    /// <summary>
    /// A file on disk as the file picker or a drop hands it over. Avalonia's own file type for that is
    /// not public and the headless platform has no storage provider to make one.
    /// </summary>
    private static IStorageFile LocalFile(string path) =>
        (IStorageFile)Activator.CreateInstance(
            typeof(IStorageFile).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!,
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
            null, [new FileInfo(path)], null)!;
}
