/*
 * Closes the window when its view model raises QuitRequested, and lets any pointer press drag the
 * window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GrepoBot.Lang;
using System;

namespace GrepoBot.Client.Updates;

public partial class UpdateRequiredWindow : Window
{
    public UpdateRequiredWindow() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is UpdateRequiredViewModel viewModel)
            viewModel.QuitRequested += Close;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Each press anywhere on the window, not just a title bar, starts a move drag.
        BeginMoveDrag(e);
    }
}
