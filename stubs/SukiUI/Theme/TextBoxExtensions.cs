// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace SukiUI.Theme;

public static class TextBoxExtensions
{
    /// <summary>When true, the TextBox gets a button at its right end that clears its text.</summary>
    public static readonly AttachedProperty<bool> AddDeleteButtonProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("AddDeleteButton", typeof(TextBoxExtensions));

    static TextBoxExtensions()
    {
        AddDeleteButtonProperty.Changed.AddClassHandler<TextBox>((textBox, e) =>
            textBox.InnerRightContent = e.NewValue is true ? CreateDeleteButton(textBox) : null);
    }

    public static bool GetAddDeleteButton(TextBox textBox) => textBox.GetValue(AddDeleteButtonProperty);

    public static void SetAddDeleteButton(TextBox textBox, bool value) => textBox.SetValue(AddDeleteButtonProperty, value);

    private static Button CreateDeleteButton(TextBox textBox)
    {
        var button = new Button
        {
            Content = "✕",
            Classes = { "Basic" },
            Padding = new Thickness(8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = !string.IsNullOrEmpty(textBox.Text)
        };
        button.Click += (_, _) => textBox.Clear();
        textBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
                button.IsVisible = !string.IsNullOrEmpty(textBox.Text);
        };
        return button;
    }
}
