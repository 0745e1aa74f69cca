/*
 * Code-behind for the login view; the constructor loads its XAML markup.
 */
using Avalonia.Controls;

namespace GrepoBot.Client.Login;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
