using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using GrepoBot.Client.Pages.BuildingPage.Components;
using GrepoBot.Client.Pages.BuildingPage.Helpers;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;

namespace GrepoBot.Client.Pages.BuildingPage
{
    public partial class BuildingView : UserControl
    {
        private Town? _contextTown;

        private List<Town> _contextTowns = new();

        public BuildingView()
        {
            InitializeComponent();

            AttachedToVisualTree += OnAttachedToVisualTree;

            TemplatesDropZone.AddHandler(DragDrop.DragEnterEvent, TemplatesDropZone_OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            TemplatesDropZone.AddHandler(DragDrop.DragOverEvent, TemplatesDropZone_OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            TemplatesDropZone.AddHandler(DragDrop.DragLeaveEvent, TemplatesDropZone_OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            TemplatesDropZone.AddHandler(DragDrop.DropEvent, TemplatesDropZone_OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Tunnel phase runs before the bubbling request that opens the grid's context menu, so
            // the target towns are recorded before TownsContextMenu_OnOpening reads them.
            TownsDataGrid.AddHandler(InputElement.ContextRequestedEvent, TownsDataGrid_OnContextRequested,
                RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// The view model call and the clearing run inside the try, so any exception is swallowed
        /// here rather than escaping this async void handler.
        /// </summary>
        private async void AssignTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is not BuildingViewModel vm) return;

                // An empty selection still calls the view model, with an empty list.
                if (TownsDataGrid.SelectedItems is not null)
                {
                    e.Handled = true;
                    var towns = TownsDataGrid.SelectedItems.OfType<Town>().ToList();
                    await vm.AssignBuildingTemplateToTowns(towns);
                    TownsDataGrid.SelectedItems.Clear();
                    BuildingTemplatesList.SelectedItems?.Clear();
                }
            }
            catch
            {
                // ignore
            }
        }

        private async void AssignTemplateMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (e.Source is not MenuItem { DataContext: BuildingTemplate template }) return;
                if (DataContext is not BuildingViewModel vm) return;

                e.Handled = true;
                // The view model gets a copy, not the list held in _contextTowns.
                await vm.AssignBuildingTemplateToTowns(_contextTowns.ToList(), template);
            }
            catch
            {
                // ignore
            }
        }

        private void ClearBotQueueMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BuildingViewModel vm) return;

            e.Handled = true;
            vm.RequestClearBotOrders(_contextTowns.ToList());
        }

        private void Control_OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Below 1200 pixels wide the manual builder is hidden and disabled, and the size
            // warning is shown instead.
            if (e.NewSize.Width < 1200)
            {
                BuildingNameAndGrid.IsEnabled = false;
                BuildingNameAndGrid.IsVisible = false;
                SizeWarningCard.IsVisible = true;
            }
            else
            {
                BuildingNameAndGrid.IsEnabled = true;
                BuildingNameAndGrid.IsVisible = true;
                SizeWarningCard.IsVisible = false;
            }

            e.Handled = true;
        }

        private void EditTemplateMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var template = _contextTown?.BuildingTemplate;

            if (template is null) return;
            if (DataContext is not BuildingViewModel vm) return;

            e.Handled = true;
            // ReactiveCommand.Execute returns a cold observable, so nothing runs until it is
            // subscribed.
            vm.EditBuildingTemplateCommand.Execute(template).Subscribe();
        }

        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            AddHandler(BuildingButtonView.BuildingRequestedEvent, OnBuildingClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        private void OnBuildingClick(object sender, BuildingUpgradeRequestedEventArgs e)
        {
            if (DataContext is BuildingViewModel vm)
            {
                vm.OnUpgradeRequested(e.Building, e.UpgradeType);
                e.Handled = true;
            }
        }

        private void RemoveTemplateMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BuildingViewModel vm) return;

            e.Handled = true;
            vm.RequestRemoveTemplate(_contextTowns.ToList());
        }

        private void TemplateItem_OnDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (sender is not Control { DataContext: BuildingTemplate template }) return;
            if (DataContext is not BuildingViewModel viewModel) return;

            viewModel.EditBuildingTemplateCommand.Execute(template).Subscribe();
            e.Handled = true;
        }

        private void TemplatesDropZone_OnDragLeave(object? sender, DragEventArgs e)
        {
            TemplatesDropOverlay.IsVisible = false;
        }

        private void TemplatesDropZone_OnDragOver(object? sender, DragEventArgs e)
        {
            // Only drags carrying files are accepted, and the overlay is shown only for them.
            // DragEnter and DragOver share this handler.
            var hasFile = e.DataTransfer.Contains(DataFormat.File);
            e.DragEffects = hasFile ? DragDropEffects.Copy : DragDropEffects.None;
            TemplatesDropOverlay.IsVisible = hasFile;
            e.Handled = true;
        }

        private async void TemplatesDropZone_OnDrop(object? sender, DragEventArgs e)
        {
            TemplatesDropOverlay.IsVisible = false;
            e.Handled = true;

            try
            {
                if (DataContext is not BuildingViewModel vm) return;

                // With no files the import still runs, with an empty list.
                var files = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToList()
                            ?? new List<IStorageFile>();

                await vm.ImportBuildingTemplatesAsync(files);
            }
            catch
            {
                // ignore
            }
        }

        private void TownsContextMenu_OnOpening(object? sender, CancelEventArgs e)
        {
            // With no target town the menu is not shown at all.
            if (_contextTown is null)
            {
                e.Cancel = true;
                return;
            }

            var hasTemplatesToAssign = DataContext is BuildingViewModel { HasBuildingTemplates: true };
            AssignTemplateMenuItem.IsEnabled = hasTemplatesToAssign;
            // Editing works on the clicked town's template only, even when several towns are
            // selected.
            EditTemplateMenuItem.IsEnabled = _contextTown.BuildingTemplate is not null;
            RemoveTemplateMenuItem.IsEnabled = _contextTowns.Any(town => town.BuildingTemplate is not null);
            ClearBotQueueMenuItem.IsEnabled = _contextTowns.Any(town => !town.BuildingQueue.IsBotQueueEmpty);
        }

        private void TownsDataGrid_OnContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            // Reset first so a click outside any row leaves no target from an earlier request,
            // which makes the menu cancel itself.
            _contextTown = null;
            _contextTowns = [];

            var row = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true);
            var town = row?.DataContext as Town;

            // A context request from the keyboard has no pointer position, so when it comes from
            // the grid itself the selected town stands in for the row under the cursor.
            if (town is null && e.Source == TownsDataGrid && !e.TryGetPosition(null, out _))
                town = TownsDataGrid.SelectedItem as Town;

            if (town is null) return;

            var towns = TownsDataGrid.SelectedItems?.OfType<Town>().ToList() ?? [];

            // Right-clicking a row outside the current selection makes that row the only target;
            // right-clicking inside the selection targets every selected town.
            if (!towns.Contains(town))
            {
                TownsDataGrid.SelectedItem = town;
                towns = [town];
            }

            _contextTown = town;
            _contextTowns = towns;
        }
    }
}
