/*
 * Builds the world-data page's whole visual tree in code. InitializeComponent installs the page
 * styles, fills a root grid with a loading card and a scrolling content stack, then attaches the
 * name scope that every builder filled. The two root children bind visibility to opposite values
 * of IsLoaded, so the loading card and the content swap when that flag flips. The static builders
 * share only the NameScope passed down, and each names its elements through Register. Value texts
 * bind by path to the DataContext, headers come from the localized resource class, and colours are
 * dynamic resources. The styles select on class names that the builders add, so both sides must
 * use the same spelling.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using SukiUI.Controls;
using LangRes = GrepoBot.Lang.Resources;

namespace GrepoBot.Client.Pages.WorldPage
{
    public partial class WorldDataView : UserControl
    {
        /// <summary>
        /// Each builder takes its icon kind from these constants. WorldIconKind is used twice, on
        /// the loading card and in the header tile.
        /// </summary>
        private const MaterialIconKind WorldIconKind = MaterialIconKind.Island;
        private const MaterialIconKind WorldIdBadgeIconKind = MaterialIconKind.Earth;
        private const MaterialIconKind RecommendedBadgeIconKind = MaterialIconKind.Star;
        private const MaterialIconKind WorldMastersBadgeIconKind = MaterialIconKind.Crown;
        private const MaterialIconKind EndedBadgeIconKind = MaterialIconKind.FlagCheckered;
        private const MaterialIconKind WorldStartIconKind = MaterialIconKind.CalendarClock;
        private const MaterialIconKind WorldAgeIconKind = MaterialIconKind.TimerSand;
        private const MaterialIconKind GameSpeedIconKind = MaterialIconKind.Speedometer;
        private const MaterialIconKind UnitSpeedIconKind = MaterialIconKind.RunFast;
        private const MaterialIconKind SystemIconKind = MaterialIconKind.Castle;
        private const MaterialIconKind EndgameIconKind = MaterialIconKind.Trophy;
        private const MaterialIconKind EndgameSpeedIconKind = MaterialIconKind.FastForward;
        private const MaterialIconKind MoraleIconKind = MaterialIconKind.EmoticonHappyOutline;
        private const MaterialIconKind ProtectionIconKind = MaterialIconKind.ShieldAccount;
        private const MaterialIconKind NightBonusIconKind = MaterialIconKind.WeatherNight;
        private const MaterialIconKind AllianceIconKind = MaterialIconKind.AccountGroup;
        private const MaterialIconKind StartingTownsIconKind = MaterialIconKind.HomeGroup;

        /// <summary>
        /// The order matters here. Styles go in before any child is built. Every builder registers
        /// names into the one scope, and only then is the scope attached to this control and
        /// completed. Avalonia refuses registrations on a completed scope, so any element added
        /// later would have to be looked up another way.
        /// </summary>
        private void InitializeComponent()
        {
            var scope = new NameScope();

            AddPageStyles();

            var mainRootGrid = Register(scope, new Grid(), "MainRootGrid");
            mainRootGrid.Classes.Add("PageRoot");
            Content = mainRootGrid;

            mainRootGrid.Children.Add(BuildLoadingCard(scope));
            mainRootGrid.Children.Add(BuildMainScrollViewer(scope));

            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// These styles sit on this control, so they reach every descendant. When two matching
        /// styles set the same property, the one added later wins, which is why the detail-row tile
        /// styles follow the generic IconTile ones. A value set directly on an element beats any of
        /// these setters.
        /// </summary>
        private void AddPageStyles()
        {
            // The generic icon tile is a 56 by 56 rounded square. Stat cards use it unchanged,
            // detail rows shrink it, and the header overrides it with local values.
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("IconTile"),
                new Setter(Layoutable.WidthProperty, 56d),
                new Setter(Layoutable.HeightProperty, 56d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SukiControlBackground")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SukiBorderBrush"))));

            // Child() matches only an icon that is the tile's direct child, and every tile built
            // here holds its icon directly.
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("IconTile").Child().OfType<MaterialIcon>(),
                new Setter(Layoutable.WidthProperty, 28d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("GrepoAccentText"))));

            // The minimum height of 150 keeps the four stat cards at least equally tall when their
            // values are short.
            Styles.Add(CreateStyle(x => x.OfType<GlassCard>().Class("Stat"),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(24)),
                new Setter(Layoutable.MinHeightProperty, 150d)));

            // Each stat column is a quarter of the width minus the gutters, so a long value is cut
            // with an ellipsis instead of widening the card.
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("StatValue"),
                new Setter(TextBlock.FontSizeProperty, 26d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)));

            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("StatLabel"),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SukiLowText"))));

            // A badge is a small bordered pill, vertically centred so badges of different content
            // line up in the wrap panel.
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("Badge"),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 4, 10, 4)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SukiControlBackground")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SukiBorderBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

            // Descendant() is needed rather than Child() because the badge icon sits inside a
            // StackPanel, not directly in the Border.
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("Badge").Descendant().OfType<MaterialIcon>(),
                new Setter(Layoutable.WidthProperty, 14d),
                new Setter(Layoutable.HeightProperty, 14d),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("GrepoAccentText"))));

            // The badge text sits inside the same StackPanel as the icon, so this style also uses
            // Descendant().
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("Badge").Descendant().OfType<TextBlock>(),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

            // Every detail row is at least 60 pixels tall, even when its icon tile is smaller.
            Styles.Add(CreateStyle(x => x.OfType<Grid>().Class("DetailRow"),
                new Setter(Layoutable.MinHeightProperty, 60d)));

            // This style follows the generic IconTile style, so in detail rows the tile shrinks
            // from 56 to 40 with a 10 radius. Moved above it, the rows would get 56-pixel tiles.
            Styles.Add(CreateStyle(x => x.OfType<Grid>().Class("DetailRow").Child().OfType<Border>().Class("IconTile"),
                new Setter(Layoutable.WidthProperty, 40d),
                new Setter(Layoutable.HeightProperty, 40d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

            // The icon shrinks from 28 to 20 to fit the smaller tile.
            Styles.Add(CreateStyle(x => x.OfType<Grid>().Class("DetailRow").Child().OfType<Border>().Class("IconTile").Child().OfType<MaterialIcon>(),
                new Setter(Layoutable.WidthProperty, 20d),
                new Setter(Layoutable.HeightProperty, 20d)));

            // The style sets the grid column, so BuildDetailRow never calls Grid.SetColumn for the
            // label. Without this class the label would fall into column 0 on top of the icon.
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("DetailLabel"),
                new Setter(Grid.ColumnProperty, 1),
                new Setter(Layoutable.MarginProperty, new Thickness(16, 0, 16, 0)),
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SukiLowText")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

            // This style places the value in the row's last column. That column is Auto, so the
            // value's width sets the column's width, and the label column takes the rest.
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("DetailValue"),
                new Setter(Grid.ColumnProperty, 2),
                new Setter(TextBlock.FontSizeProperty, 16d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("GrepoAccentText")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right)));

            // A separator is a 1-pixel Border whose background uses the border brush, with 6
            // pixels of space above and below.
            Styles.Add(CreateStyle(x => x.OfType<Border>().Class("RowSeparator"),
                new Setter(Layoutable.HeightProperty, 1d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 6, 0, 6)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SukiBorderBrush"))));

            // The 12-pixel bottom margin separates a card's title from its first detail row.
            Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("SectionHeader"),
                new Setter(TextBlock.FontSizeProperty, 17d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 12))));
        }

        /// <summary>
        /// The card is visible only while IsLoaded is false. The loading header and hint are
        /// fixed resource strings and are not bound.
        /// </summary>
        private static Control BuildLoadingCard(NameScope scope)
        {
            // The root grid has no row or column definitions, so this card and the scroll viewer
            // share one cell and overlay each other. Centring keeps the card in the middle of the
            // page.
            var card = Register(scope, new GlassCard
            {
                Padding = new Thickness(48),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }, "LoadingGlassCard");
            // The "!" prefix negates the bound value, so the card shows exactly while IsLoaded is
            // false.
            card.Bind(Visual.IsVisibleProperty, new Binding("!IsLoaded"));

            var panel = Register(scope, new StackPanel
            {
                Spacing = 18,
                HorizontalAlignment = HorizontalAlignment.Center
            }, "LoadingStackPanel");
            card.Content = panel;

            // This icon is not inside an IconTile, so no style colours it, and it gets the accent
            // brush through BindResource below.
            var icon = Register(scope, new MaterialIcon
            {
                Kind = WorldIconKind,
                Width = 64,
                Height = 64,
                HorizontalAlignment = HorizontalAlignment.Center
            }, "IconLoading");
            BindResource(icon, TemplatedControl.ForegroundProperty, "GrepoAccentText");
            panel.Children.Add(icon);

            panel.Children.Add(Register(scope, new TextBlock
            {
                Text = LangRes.World_Header_Loading,
                FontSize = 20,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            }, "LabelLoadingHeader"));

            // Indeterminate mode animates without a value, since the loading step reports no
            // progress.
            panel.Children.Add(Register(scope, new ProgressBar
            {
                IsIndeterminate = true,
                Width = 260,
                Height = 6,
                CornerRadius = new CornerRadius(3)
            }, "LoadingProgressBar"));

            // The hint wraps and is centred within 380 pixels instead of stretching the card.
            var hint = Register(scope, new TextBlock
            {
                Text = LangRes.World_Lbl_LoadingHint,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 380
            }, "LabelLoadingHint");
            BindResource(hint, TextBlock.ForegroundProperty, "SukiLowText");
            panel.Children.Add(hint);

            return card;
        }

        /// <summary>
        /// Wraps the header, stats and details in a scroll viewer, so a small window can scroll the
        /// content.
        /// </summary>
        private static Control BuildMainScrollViewer(NameScope scope)
        {
            var scrollViewer = Register(scope, new ScrollViewer(), "MainScrollViewer");
            // Bound to IsLoaded without negation, the opposite of the loading card's binding.
            scrollViewer.Bind(Visual.IsVisibleProperty, new Binding("IsLoaded"));

            var mainStack = Register(scope, new StackPanel(), "MainStackPanel");
            mainStack.Classes.Add("PageStack");
            scrollViewer.Content = mainStack;

            // The order of these calls is the vertical order on screen: header, then stats, then
            // details.
            mainStack.Children.Add(BuildHeaderCard(scope));
            mainStack.Children.Add(BuildStatsGrid(scope));
            mainStack.Children.Add(BuildDetailsGrid(scope));

            return scrollViewer;
        }

        /// <summary>
        /// Builds the header card with a large icon tile on the left and, on the right, the world
        /// name, badges, description and last-login text.
        /// </summary>
        private static Control BuildHeaderCard(NameScope scope)
        {
            var card = Register(scope, new GlassCard { Padding = new Thickness(32, 28, 32, 28) }, "HeaderGlassCard");

            // The Auto column fits the 96-pixel tile, and the star column gives the text panel the
            // remaining width.
            var grid = Register(scope, new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") }, "GridHeader");
            card.Content = grid;

            // These local values override the IconTile style's 56-pixel size and 14 radius. The
            // icon's own 48-pixel size likewise beats the style's 28.
            var iconBorder = Register(scope, new Border
            {
                Width = 96,
                Height = 96,
                CornerRadius = new CornerRadius(24),
                VerticalAlignment = VerticalAlignment.Top
            }, "BorderHeaderIcon");
            iconBorder.Classes.Add("IconTile");
            iconBorder.Child = Register(scope, new MaterialIcon
            {
                Kind = WorldIconKind,
                Width = 48,
                Height = 48
            }, "IconHeader");
            grid.Children.Add(iconBorder);

            var textPanel = Register(scope, new StackPanel
            {
                Margin = new Thickness(28, 0, 0, 0),
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            }, "PanelHeaderText");
            // The text panel goes into the star column. The icon tile stays in column 0 by
            // default.
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var worldName = Register(scope, new TextBlock
            {
                FontSize = 34,
                FontWeight = FontWeight.Bold
            }, "LabelWorldName");
            worldName.Bind(TextBlock.TextProperty, new Binding("WorldName"));
            textPanel.Children.Add(worldName);

            // The badges wrap onto new lines when the header is narrow, with 8 pixels between
            // items and between lines.
            var badges = Register(scope, new WrapPanel
            {
                ItemSpacing = 8,
                LineSpacing = 8
            }, "PanelBadges");
            textPanel.Children.Add(badges);

            // Text-bound labels are created here, unnamed, so each can carry its own binding.
            // BuildBadge then names and registers it.
            var worldIdLabel = new TextBlock();
            worldIdLabel.Bind(TextBlock.TextProperty, new Binding("WorldId"));
            // With a null visibility path the badge gets no visibility binding and stays visible.
            badges.Children.Add(BuildBadge(scope, "WorldId", WorldIdBadgeIconKind, worldIdLabel, null));

            // These two badges show fixed text and appear only when their boolean flag is true.
            badges.Children.Add(BuildBadge(scope, "Recommended", RecommendedBadgeIconKind,
                new TextBlock { Text = LangRes.World_Badge_Recommended }, "IsRecommended"));

            badges.Children.Add(BuildBadge(scope, "WorldMasters", WorldMastersBadgeIconKind,
                new TextBlock { Text = LangRes.World_Badge_WorldMasters }, "IsWorldMasters"));

            // The badge text comes from EndedAt, while the separate HasEnded flag decides whether
            // the badge shows at all.
            var endedLabel = new TextBlock();
            endedLabel.Bind(TextBlock.TextProperty, new Binding("EndedAt"));
            badges.Children.Add(BuildBadge(scope, "Ended", EndedBadgeIconKind, endedLabel, "HasEnded"));

            // The description is capped at 900 pixels wide and wraps, so long text reads as a
            // block. It is hidden when HasDescription is false.
            var description = Register(scope, new TextBlock
            {
                FontSize = 14,
                LineHeight = 22,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 900,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 0)
            }, "LabelDescription");
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
            BindResource(description, TextBlock.ForegroundProperty, "SukiLowText");
            textPanel.Children.Add(description);

            // The last-login line is hidden when HasLastLogin is false.
            var lastLogin = Register(scope, new TextBlock
            {
                FontSize = 12,
                FontStyle = FontStyle.Italic
            }, "LabelLastLogin");
            lastLogin.Bind(TextBlock.TextProperty, new Binding("LastLogin"));
            lastLogin.Bind(Visual.IsVisibleProperty, new Binding("HasLastLogin"));
            BindResource(lastLogin, TextBlock.ForegroundProperty, "SukiLowText");
            textPanel.Children.Add(lastLogin);

            return card;
        }

        /// <summary>
        /// Derives four element names from the key. For example, "Ended" gives BadgeEnded,
        /// PanelBadgeEnded, IconBadgeEnded and LabelBadgeEnded. The caller passes the label
        /// unregistered, and it is named and registered here.
        /// </summary>
        private static Border BuildBadge(NameScope scope, string key, MaterialIconKind kind, TextBlock label, string? isVisiblePath)
        {
            var badge = Register(scope, new Border(), $"Badge{key}");
            badge.Classes.Add("Badge");
            // Without a binding, IsVisible keeps its default of true.
            if (isVisiblePath != null)
                badge.Bind(Visual.IsVisibleProperty, new Binding(isVisiblePath));

            var panel = Register(scope, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            }, $"PanelBadge{key}");
            badge.Child = panel;

            // The icon has no size or colour set here, because the Badge descendant styles give it
            // 14 pixels and the accent brush.
            panel.Children.Add(Register(scope, new MaterialIcon { Kind = kind }, $"IconBadge{key}"));
            panel.Children.Add(Register(scope, label, $"LabelBadge{key}"));

            return badge;
        }

        /// <summary>
        /// The seven columns hold cards at indices 0, 2, 4 and 6, with 20-pixel gutters between
        /// them. The four star columns split the width minus 60 pixels equally.
        /// </summary>
        private static Control BuildStatsGrid(NameScope scope)
        {
            var grid = Register(scope, new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,*,20,*,20,*") }, "StatsGrid");

            // Here the key and the value path are the same string. Only the key feeds element
            // names, and only the path feeds the binding.
            grid.Children.Add(BuildStatCard(scope, "WorldStart", 0, WorldStartIconKind, "WorldStart", LangRes.World_Lbl_WorldStart));
            grid.Children.Add(BuildStatCard(scope, "WorldAge", 2, WorldAgeIconKind, "WorldAge", LangRes.World_Lbl_WorldAge));
            grid.Children.Add(BuildStatCard(scope, "GameSpeed", 4, GameSpeedIconKind, "GameSpeed", LangRes.World_Lbl_GameSpeed));
            grid.Children.Add(BuildStatCard(scope, "UnitSpeed", 6, UnitSpeedIconKind, "UnitSpeed", LangRes.World_Lbl_UnitSpeed));

            return grid;
        }

        /// <summary>
        /// Names every part after the key. For example, "GameSpeed" yields GameSpeedGlassCard,
        /// PanelGameSpeed, BorderGameSpeedIcon, IconGameSpeed, PanelGameSpeedText,
        /// LabelGameSpeedValue and LabelGameSpeedHeader. The column must be one of the even
        /// indices, or a card lands in a gutter.
        /// </summary>
        private static GlassCard BuildStatCard(NameScope scope, string key, int column, MaterialIconKind kind, string valuePath, string header)
        {
            var card = Register(scope, new GlassCard(), $"{key}GlassCard");
            Grid.SetColumn(card, column);
            card.Classes.Add("Stat");

            var panel = Register(scope, new StackPanel { Spacing = 16 }, $"Panel{key}");
            card.Content = panel;

            // The tile's width comes from the style. With the default stretch a fixed-width
            // element is centred, so Left is what pins it to the card's left edge.
            var iconBorder = Register(scope, new Border { HorizontalAlignment = HorizontalAlignment.Left }, $"Border{key}Icon");
            iconBorder.Classes.Add("IconTile");
            iconBorder.Child = Register(scope, new MaterialIcon { Kind = kind }, $"Icon{key}");
            panel.Children.Add(iconBorder);

            var textPanel = Register(scope, new StackPanel { Spacing = 4 }, $"Panel{key}Text");
            panel.Children.Add(textPanel);

            // Only the value is bound, while the header below is a fixed resource string.
            var value = Register(scope, new TextBlock(), $"Label{key}Value");
            value.Classes.Add("StatValue");
            value.Bind(TextBlock.TextProperty, new Binding(valuePath));
            textPanel.Children.Add(value);

            var label = Register(scope, new TextBlock { Text = header }, $"Label{key}Header");
            label.Classes.Add("StatLabel");
            textPanel.Children.Add(label);

            return card;
        }

        /// <summary>
        /// Two equal cards sit in columns 0 and 2 with a 24-pixel gutter. Each holds a section
        /// header followed by detail rows separated by thin lines.
        /// </summary>
        private static Control BuildDetailsGrid(NameScope scope)
        {
            var grid = Register(scope, new Grid { ColumnDefinitions = new ColumnDefinitions("*,24,*") }, "DetailsGrid");

            var conquestCard = Register(scope, new GlassCard { Padding = new Thickness(28, 24, 28, 24) }, "ConquestGlassCard");
            Grid.SetColumn(conquestCard, 0);
            grid.Children.Add(conquestCard);

            var conquestPanel = Register(scope, new StackPanel(), "PanelConquest");
            conquestCard.Content = conquestPanel;

            var conquestHeader = Register(scope, new TextBlock { Text = LangRes.World_Header_ConquestEndgame }, "LabelConquestHeader");
            conquestHeader.Classes.Add("SectionHeader");
            conquestPanel.Children.Add(conquestHeader);

            // Stat cards and detail rows name elements with the same patterns, such as Icon{key}
            // and Label{key}Value. Their keys must therefore differ across both sets, or the
            // shared scope rejects a duplicate name.
            conquestPanel.Children.Add(BuildDetailRow(scope, "System", SystemIconKind, LangRes.World_Lbl_SystemType, "SystemType"));
            // A separator goes between rows only, never after the last one, and it reuses the key
            // of the row above it.
            conquestPanel.Children.Add(BuildSeparator(scope, "System"));
            conquestPanel.Children.Add(BuildDetailRow(scope, "Endgame", EndgameIconKind, LangRes.World_Lbl_EndgameType, "EndgameType"));
            conquestPanel.Children.Add(BuildSeparator(scope, "Endgame"));
            conquestPanel.Children.Add(BuildDetailRow(scope, "EndgameSpeed", EndgameSpeedIconKind, LangRes.World_Lbl_EndgameSpeed, "EndgameSpeed"));
            conquestPanel.Children.Add(BuildSeparator(scope, "EndgameSpeed"));
            conquestPanel.Children.Add(BuildDetailRow(scope, "Morale", MoraleIconKind, LangRes.World_Lbl_Morale, "Morale"));

            var playersCard = Register(scope, new GlassCard { Padding = new Thickness(28, 24, 28, 24) }, "PlayersGlassCard");
            Grid.SetColumn(playersCard, 2);
            grid.Children.Add(playersCard);

            var playersPanel = Register(scope, new StackPanel(), "PanelPlayers");
            playersCard.Content = playersPanel;

            var playersHeader = Register(scope, new TextBlock { Text = LangRes.World_Header_Players }, "LabelPlayersHeader");
            playersHeader.Classes.Add("SectionHeader");
            playersPanel.Children.Add(playersHeader);

            // The key "Protection" only names elements, while the binding path stays
            // "BeginnerProtection".
            playersPanel.Children.Add(BuildDetailRow(scope, "Protection", ProtectionIconKind, LangRes.World_Lbl_BeginnerProtection, "BeginnerProtection"));
            playersPanel.Children.Add(BuildSeparator(scope, "Protection"));
            playersPanel.Children.Add(BuildDetailRow(scope, "NightBonus", NightBonusIconKind, LangRes.World_Lbl_NightBonus, "NightBonus"));
            playersPanel.Children.Add(BuildSeparator(scope, "NightBonus"));
            playersPanel.Children.Add(BuildDetailRow(scope, "Alliance", AllianceIconKind, LangRes.World_Lbl_AllianceCap, "AllianceCap"));
            playersPanel.Children.Add(BuildSeparator(scope, "Alliance"));
            playersPanel.Children.Add(BuildDetailRow(scope, "StartingTowns", StartingTownsIconKind, LangRes.World_Lbl_StartingTowns, "StartingTowns"));

            return grid;
        }

        /// <summary>
        /// Builds a row with the icon in column 0 by default, and the label and value in columns 1
        /// and 2. Those two column numbers come from the DetailLabel and DetailValue styles, so
        /// dropping a class collapses the layout.
        /// </summary>
        private static Grid BuildDetailRow(NameScope scope, string key, MaterialIconKind kind, string header, string valuePath)
        {
            var row = Register(scope, new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") }, $"Row{key}");
            row.Classes.Add("DetailRow");

            var iconBorder = Register(scope, new Border(), $"Border{key}Icon");
            iconBorder.Classes.Add("IconTile");
            iconBorder.Child = Register(scope, new MaterialIcon { Kind = kind }, $"Icon{key}");
            row.Children.Add(iconBorder);

            var label = Register(scope, new TextBlock { Text = header }, $"Label{key}Header");
            label.Classes.Add("DetailLabel");
            row.Children.Add(label);

            var value = Register(scope, new TextBlock(), $"Label{key}Value");
            value.Classes.Add("DetailValue");
            value.Bind(TextBlock.TextProperty, new Binding(valuePath));
            row.Children.Add(value);

            return row;
        }

        /// <summary>
        /// Only the RowSeparator style gives this empty Border its height, margin and colour.
        /// </summary>
        private static Border BuildSeparator(NameScope scope, string key)
        {
            var separator = Register(scope, new Border(), $"Separator{key}");
            separator.Classes.Add("RowSeparator");
            return separator;
        }

        /// <summary>
        /// Avalonia calls the selector function with the preceding selector, null at the root, and
        /// it returns the extended chain. The setters are added in the order given.
        /// </summary>
        private static Style CreateStyle(Func<Selector?, Selector> selector, params SetterBase[] setters)
        {
            var style = new Style(selector);
            foreach (var setter in setters)
                style.Add(setter);
            return style;
        }

        /// <summary>
        /// Sets the element's Name and registers it under the same name in the scope, then returns
        /// it with its own type so calls can nest inline. Avalonia's scope rejects a second,
        /// different element under an existing name, so names must be unique across the page.
        /// </summary>
        private static T Register<T>(NameScope scope, T element, string name) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        /// <summary>
        /// Used for elements that no page style colours, such as the loading icon and hint, the
        /// description and the last-login text.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // Looks the key up from this control's place in the tree and follows later changes, for
            // example on a theme switch. A Color resource is converted to the brush the property
            // takes.
            control.Bind(property, new DynamicResourceExtension(key));
        }
    }
}
