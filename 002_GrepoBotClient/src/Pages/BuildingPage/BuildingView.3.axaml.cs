using Avalonia.Controls;
using Avalonia.Media;
using GrepoBot.Dal.Models;
using GrepoBot.Engine;
using GrepoBot.Lang;
using Microsoft.Extensions.DependencyInjection;
using Models;

namespace GrepoBot.Client.Pages.BuildingPage
{
    public partial class BuildingView : UserControl
    {
        public BuildingView()
        {
            // Loads the markup, whose bindings expect a DataContext exposing Data and the queue
            // commands.
            InitializeComponent();
        }
    }
}
