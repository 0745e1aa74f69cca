using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using GrepoBot.Models.Models;
using Material.Icons;
using Material.Icons.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using SukiUI.Controls;
using SukiUI.Toasts;

namespace GrepoBot.Client.Pages.BuildingPage;

public partial class BuildingView : UserControl
{
    /// <summary>
    /// Bindings resolve against the item DataContext, which must expose Name and BuildingsCount.
    /// </summary>
    private Control BuildTemplateItem()
    {
        var card = new GlassCard
        {
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0)
        };
        // Bubble routing lets double-taps on the name or count text reach the card as well as taps
        // on the card itself.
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
        // The localized label is the format passed to the shared StringFormatConverter resource.
        countText.Bind(TextBlock.TextProperty, new Binding("BuildingsCount")
        {
            Converter = this.FindResource("StringFormatConverter") as IValueConverter,
            ConverterParameter = GrepoBot.Lang.Resources.Building_Lbl_TemplateBuildingsCount
        });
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
            "EditTemplateCommand", MaterialIconKind.Pencil, null));
        actions.Children.Add(CreateTemplateActionButton(GrepoBot.Lang.Resources.Building_Tooltip_DuplicateTemplate,
            "DuplicateTemplateCommand", MaterialIconKind.ContentCopy, null));
        actions.Children.Add(CreateTemplateActionButton(GrepoBot.Lang.Resources.Building_Tooltip_ExportTemplate,
            "ExportTemplateCommand", MaterialIconKind.Export, null));
        actions.Children.Add(CreateTemplateActionButton(GrepoBot.Lang.Resources.Building_Tooltip_DeleteTemplate,
            "DeleteTemplateCommand", MaterialIconKind.Delete, Brushes.Red));

        // The star column gives the name the remaining width, so long names trim while the buttons
        // keep their size.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(info);
        grid.Children.Add(actions);

        card.Content = grid;
        return card;
    }

    private static Button CreateTemplateActionButton(string toolTip, string commandName, MaterialIconKind iconKind, IBrush? iconForeground)
    {
        var icon = new MaterialIcon
        {
            Kind = iconKind,
            Width = 14,
            Height = 14
        };
        // Without an explicit brush the icon follows the theme's accent resource.
        if (iconForeground != null)
            icon.Foreground = iconForeground;
        else
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("GrepoAccentText"));

        var button = new Button
        {
            Padding = new Thickness(4),
            Content = icon
        };
        button.Classes.Add("Basic");
        button.Classes.Add("TemplateAction");
        ToolTip.SetTip(button, toolTip);
        // The button holds only an icon, so the tooltip text doubles as its accessible name.
        AutomationProperties.SetName(button, toolTip);
        // The card's DataContext is the template, so commands come from the view model of the
        // nearest enclosing UserControl.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty binding passes the card's own template as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private void TemplateItem_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Leave action-button presses so the template action handlers can run first.
        if (e.Source is Avalonia.Visual visual && visual.FindAncestorOfType<Button>() != null)
            return;

        if (DataContext is not BuildingViewModel vm)
            return;

        // The template comes from the nearest card's DataContext; taps outside a card or on a
        // non-template item do nothing.
        if (e.Source is not Avalonia.Visual source ||
            source.FindAncestorOfType<GlassCard>() is not { DataContext: BuildingTypeModel template })
            return;

        if (template.IsEnabled)
            vm.ApplyTemplateCommand.Execute(template);
        else
            vm.EditTemplateCommand.Execute(template);
        // The event is marked handled only after a command ran, so ignored taps keep bubbling.
        e.Handled = true;
    }
}
