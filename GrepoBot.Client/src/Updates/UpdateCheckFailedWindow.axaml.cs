using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace GrepoBot.Client.Updates;

/// <summary>
///     Shown when the client cannot verify whether an update is available.
/// </summary>
public partial class UpdateCheckFailedWindow : Window {
    public UpdateCheckFailedWindow() {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e) {
        base.OnDataContextChanged(e);

        // Lets the view model close this window.
        if (DataContext is UpdateCheckFailedViewModel viewModel) viewModel.QuitRequested += Close;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        base.OnPointerPressed(e);
        // The window has no title bar, so a press anywhere starts dragging it.
        BeginMoveDrag(e);
    }
}
