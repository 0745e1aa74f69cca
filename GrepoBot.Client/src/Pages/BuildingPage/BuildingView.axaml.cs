/*
 * Code-behind for the building page that connects its controls to a BuildingViewModel held in
 * DataContext. The constructor builds the template list cards in code and registers drag-and-drop
 * handlers for importing template files. It also adds a tunnel handler that records which towns a
 * context request targets. That handler fills _contextTown and _contextTowns before the towns
 * context menu opens, and the menu's opening and item handlers read those two fields, so they
 * depend on that order. Most handlers return early when DataContext is not a BuildingViewModel,
 * and the async handlers swallow any exception.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using GrepoBot.Client.Pages.BuildingPage.Components;
using GrepoBot.Client.Pages.BuildingPage.Helpers;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using Material.Icons;
using Material.Icons.Avalonia;
using SukiUI.Controls;

namespace GrepoBot.Client.Pages.BuildingPage
{
    public partial class BuildingView : UserControl
    {
        /// <summary>
        /// The town under the pointer at the last context request on the grid; when null, the towns
        /// context menu is cancelled before it opens.
        /// </summary>
        private Town? _contextTown;

        /// <summary>
        /// Towns the context menu items act on: the grid selection if it includes the clicked town,
        /// otherwise just that town; reset on every context request.
        /// </summary>
        private List<Town> _contextTowns = new();

        public BuildingView()
        {
            InitializeComponent();

            // Each template in the list is shown as a card built by BuildTemplateItem.
            BuildingTemplatesList.ItemTemplate = new FuncDataTemplate<BuildingTemplate>((_, _) => BuildTemplateItem());

            AttachedToVisualTree += OnAttachedToVisualTree;

            // DragEnter and DragOver share one handler, so the overlay and drop effect are set as
            // soon as a drag enters, not only on later moves.
            TemplatesDropZone.AddHandler(DragDrop.DragEnterEvent, TemplatesDropZone_OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            TemplatesDropZone.AddHandler(DragDrop.DragOverEvent, TemplatesDropZone_OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            TemplatesDropZone.AddHandler(DragDrop.DragLeaveEvent, TemplatesDropZone_OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            TemplatesDropZone.AddHandler(DragDrop.DropEvent, TemplatesDropZone_OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Tunnel routing runs this before the grid or its rows handle the request, so the
            // context fields are filled before the menu opens.
            TownsDataGrid.AddHandler(InputElement.ContextRequestedEvent, TownsDataGrid_OnContextRequested,
                RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Assigns a template to every town selected in the grid, leaving the choice of template to
        /// the view model's one-argument overload, then clears both selections.
        /// </summary>
        private async void AssignTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is not BuildingViewModel vm) return;

                // A non-null SelectedItems can still be empty, in which case an empty list reaches
                // the view model.
                if (TownsDataGrid.SelectedItems is not null)
                {
                    e.Handled = true;
                    var towns = TownsDataGrid.SelectedItems.OfType<Town>().ToList();
                    await vm.AssignBuildingTemplateToTowns(towns);
                    // Clearing happens only after the await completes; if assignment throws, both
                    // selections are kept.
                    TownsDataGrid.SelectedItems.Clear();
                    BuildingTemplatesList.SelectedItems?.Clear();
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// The clicked MenuItem's DataContext supplies the template, so any menu item bound to a
        /// BuildingTemplate can use this handler for the captured context towns.
        /// </summary>
        private async void AssignTemplateMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (e.Source is not MenuItem { DataContext: BuildingTemplate template }) return;
                if (DataContext is not BuildingViewModel vm) return;

                e.Handled = true;
                // ToList passes a copy, so the view model never holds the view's own list.
                await vm.AssignBuildingTemplateToTowns(_contextTowns.ToList(), template);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Bindings resolve against the item DataContext, which must expose Name and ConfiguredBuildingsCount.
        /// </summary>
        private Control BuildTemplateItem()
        {
            // Double-tap is attached to the whole card; presses on its action buttons are filtered
            // out in TemplateItem_OnDoubleTapped.
            var card = new GlassCard
            {
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0)
            };
            card.AddHandler(InputElement.DoubleTappedEvent, TemplateItem_OnDoubleTapped,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(ToolTip.TipProperty, new Binding("Name"));

            var countText = new TextBlock { FontSize = 11 };
            // The converter is looked up by resource key and formats the count with the localized
            // text; if the key is missing, the cast gives null and the raw count is shown.
            countText.Bind(TextBlock.TextProperty, new Binding("ConfiguredBuildingsCount")
            {
                Converter = this.FindResource("StringFormatConverter") as IValueConverter,
                ConverterParameter = GrepoBot.Lang.Resources.Building_Lbl_TemplateBuildingsCount
            });
            // Binding to the resource observable keeps the colour in step when the theme resource
            // changes.
            countText.Bind(TextBlock.ForegroundProperty, countText.GetResourceObservable("SukiLowText"));

            var info = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1
            };
            Grid.SetColumn(info, 0);
            info.Children.Add(nameText);
            info.Children.Add(countText);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actions, 1);
            actions.Children.Add(CreateTemplateActionButton(GrepoBot.Lang.Resources.Building_Tooltip_EditTemplate,
                "EditBuildingTemplateCommand", MaterialIconKind.Pencil, null));
            actions.Children.Add(CreateTemplateActionButton(GrepoBot.Lang.Resources.Building_Tooltip_DuplicateTemplate,
                "DuplicateBuildingTemplateCommand", MaterialIconKind.ContentCopy, null));
            actions.Children.Add(CreateTemplateActionButton(GrepoBot.Lang.Resources.Building_Tooltip_ExportTemplate,
                "ExportBuildingTemplateCommand", MaterialIconKind.Export, null));
            actions.Children.Add(CreateTemplateActionButton(GrepoBot.Lang.Resources.Building_Tooltip_DeleteTemplate,
                "DeleteBuildingTemplateCommand", MaterialIconKind.Delete, Brushes.Red));

            // Column 0 takes the remaining width, so a long name is trimmed with an ellipsis while
            // the buttons keep their natural width in column 1.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(info);
            grid.Children.Add(actions);

            card.Content = grid;
            return card;
        }

        /// <summary>
        /// The command is found by name on the enclosing UserControl's DataContext, because the
        /// button's own DataContext is the template. For example, "DeleteBuildingTemplateCommand"
        /// binds to the path DataContext.DeleteBuildingTemplateCommand.
        /// </summary>
        private static Button CreateTemplateActionButton(string toolTip, string commandName, MaterialIconKind iconKind, IBrush? iconForeground)
        {
            var icon = new MaterialIcon
            {
                Kind = iconKind,
                Width = 14,
                Height = 14
            };
            // A null brush means the icon uses the theme accent through a dynamic resource, so it
            // follows theme changes.
            if (iconForeground != null)
                icon.Foreground = iconForeground;
            else
                icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("GrepoAccentText"));

            var button = new Button
            {
                Padding = new Thickness(4),
                Content = icon
            };
            button.Classes.Add("Basic");
            button.Classes.Add("TemplateAction");
            ToolTip.SetTip(button, toolTip);
            AutomationProperties.SetName(button, toolTip);
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // An empty Binding yields the button's own DataContext, which makes the card's
            // template the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        /// <summary>
        /// The menu item is enabled only when at least one context town has a non-empty bot queue.
        /// </summary>
        private void ClearBotQueueMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BuildingViewModel vm) return;

            e.Handled = true;
            vm.RequestClearBotOrders(_contextTowns.ToList());
        }

        /// <summary>
        /// Below 1200 pixels of width, the building area is hidden and disabled and a warning card
        /// is shown. For example, 1199.5 hides the area and 1200 shows it.
        /// </summary>
        private void Control_OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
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

        /// <summary>
        /// Edits only the template of the single town under the pointer, not those of the other
        /// context towns.
        /// </summary>
        private void EditTemplateMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var template = _contextTown?.BuildingTemplate;

            if (template is null) return;
            if (DataContext is not BuildingViewModel vm) return;

            e.Handled = true;
            // Execute returns an observable, and subscribing to it is what runs the command.
            vm.EditBuildingTemplateCommand.Execute(template).Subscribe();
        }

        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Catches building upgrade requests from BuildingButtonView children as they bubble up
            // to this view.
            AddHandler(BuildingButtonView.BuildingRequestedEvent, OnBuildingClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        /// <summary>
        /// Forwards the building and upgrade type, and marks the event handled only when a view
        /// model received it.
        /// </summary>
        private void OnBuildingClick(object sender, BuildingUpgradeRequestedEventArgs e)
        {
            if (DataContext is BuildingViewModel vm)
            {
                vm.OnUpgradeRequested(e.Building, e.UpgradeType);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The menu item is enabled only when at least one context town has a template.
        /// </summary>
        private void RemoveTemplateMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is not BuildingViewModel vm) return;

            e.Handled = true;
            vm.RequestRemoveTemplate(_contextTowns.ToList());
        }

        private void TemplateItem_OnDoubleTapped(object? sender, TappedEventArgs e)
        {
            // Leave action-button presses so the template action handlers can run first.
            if (e.Source is Avalonia.Visual visual && visual.FindAncestorOfType<Button>() != null)
                return;

            // The sender is the card, whose DataContext is the template it shows.
            if (sender is not Control { DataContext: BuildingTemplate template }) return;
            if (DataContext is not BuildingViewModel viewModel) return;

            viewModel.EditBuildingTemplateCommand.Execute(template).Subscribe();
            e.Handled = true;
        }

        private void TemplatesDropZone_OnDragLeave(object? sender, DragEventArgs e)
        {
            TemplatesDropOverlay.IsVisible = false;
        }

        /// <summary>
        /// Only drags carrying files are accepted, as a copy; anything else is refused and the
        /// overlay stays hidden.
        /// </summary>
        private void TemplatesDropZone_OnDragOver(object? sender, DragEventArgs e)
        {
            var hasFile = e.DataTransfer.Contains(DataFormat.File);
            e.DragEffects = hasFile ? DragDropEffects.Copy : DragDropEffects.None;
            TemplatesDropOverlay.IsVisible = hasFile;
            e.Handled = true;
        }

        /// <summary>
        /// The overlay is hidden and the event handled before any await, so the UI resets even if
        /// the import fails.
        /// </summary>
        private async void TemplatesDropZone_OnDrop(object? sender, DragEventArgs e)
        {
            TemplatesDropOverlay.IsVisible = false;
            e.Handled = true;

            try
            {
                if (DataContext is not BuildingViewModel vm) return;

                // A drop without files passes an empty list to the view model rather than
                // returning early.
                var files = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToList()
                            ?? new List<IStorageFile>();

                await vm.ImportBuildingTemplatesAsync(files);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Runs after TownsDataGrid_OnContextRequested has filled the context fields; a null town,
        /// such as a click on an empty grid area, cancels the menu.
        /// </summary>
        private void TownsContextMenu_OnOpening(object? sender, CancelEventArgs e)
        {
            if (_contextTown is null)
            {
                e.Cancel = true;
                return;
            }

            // Assignment is enabled whenever any template exists, whatever the clicked town
            // already has.
            var hasTemplatesToAssign = DataContext is BuildingViewModel { HasBuildingTemplates: true };
            AssignTemplateMenuItem.IsEnabled = hasTemplatesToAssign;
            EditTemplateMenuItem.IsEnabled = _contextTown.BuildingTemplate is not null;
            RemoveTemplateMenuItem.IsEnabled = _contextTowns.Any(town => town.BuildingTemplate is not null);
            ClearBotQueueMenuItem.IsEnabled = _contextTowns.Any(town => !town.BuildingQueue.IsBotQueueEmpty);
        }

        private void TownsDataGrid_OnContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            _contextTown = null;
            _contextTowns = [];

            // Finds the row that contains the event source, including the source itself, and takes
            // its town.
            var row = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true);
            var town = row?.DataContext as Town;

            // A request with no pointer position, as when it is raised from the keyboard on the
            // grid itself, falls back to the grid's selected town.
            if (town is null && e.Source == TownsDataGrid && !e.TryGetPosition(null, out _))
                town = TownsDataGrid.SelectedItem as Town;

            if (town is null) return;

            var towns = TownsDataGrid.SelectedItems?.OfType<Town>().ToList() ?? [];

            // With A and B selected, a right-click on A gives towns [A, B], while a right-click on
            // C makes C the only selection and gives [C].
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
