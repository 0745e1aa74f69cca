using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using GrepoBot.Client.Utils.Converters;

namespace GrepoBot.Client.Pages.BuildingPage;

public partial class BuildingView : UserControl
{
    #region Private Methods

    /// <summary>
    /// Each factory call builds a new converter, so no instance is shared between uses.
    /// </summary>
    private static class ViewResources
    {
        /// <summary>
        /// The provider argument is never read here or in the other factories.
        /// </summary>
        public static object CreateBuildingImageSourceConverter(IServiceProvider provider)
        {
            return new BuildingImageSourceConverter();
        }

        public static object CreateUpgradeTypeIconConverter(IServiceProvider provider)
        {
            return new UpgradeTypeIconConverter();
        }

        public static object CreateDateTimeToFormattedStringConverter(IServiceProvider provider)
        {
            return new DateTimeToFormattedStringConverter();
        }

        public static object CreateLocalizedBuildingStrategyConverter(IServiceProvider provider)
        {
            return new LocalizedBuildingStrategyConverter();
        }

        public static object CreateDateTimeOrRunningConverter(IServiceProvider provider)
        {
            return new DateTimeOrRunningConverter();
        }

        public static object CreateLocalizedBuildingNameConverter(IServiceProvider provider)
        {
            return new LocalizedBuildingNameConverter();
        }

        public static object CreateBuildingOrderTimeConverter(IServiceProvider provider)
        {
            return new BuildingOrderTimeConverter();
        }

        public static object CreateStringFormatConverter(IServiceProvider provider)
        {
            return new StringFormatConverter();
        }

        public static TextBlock CreateTrimmedTextBlock(string propertyPath)
        {
            // Trimming only applies once the text would exceed the 260-unit maximum width; shorter
            // text shows in full.
            var textBlock = new TextBlock
            {
                MaxWidth = 260d,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The path resolves against the text block's data context at runtime, so a mistyped
            // path fails only then, never at compile time.
            textBlock.Bind(TextBlock.TextProperty, new Binding(propertyPath));
            return textBlock;
        }
    }

    #endregion
}
