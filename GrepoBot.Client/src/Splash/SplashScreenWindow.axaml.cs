using Avalonia.Controls;

namespace GrepoBot.Client.Splash;

public partial class SplashScreenWindow : Window
{
    public SplashScreenWindow()
    {
        // Builds the window's controls and layout from its paired AXAML markup.
        InitializeComponent();
    }
}
