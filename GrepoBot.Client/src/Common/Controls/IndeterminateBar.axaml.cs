using Avalonia.Controls;

namespace GrepoBot.Client.Common.Controls;

/// <summary>
/// Indeterminate progress bar. A pill sweeps repeatedly across a rounded track
/// while work is ongoing.
/// </summary>
public partial class IndeterminateBar : UserControl
{
    public IndeterminateBar()
    {
        // The sweep animation is declared entirely in the markup, with no code.
        InitializeComponent();
    }
}
