using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using GrepoBot.Client.Common;

namespace GrepoBot.Client;

/// <summary>
/// Shows a view model as its view: FooViewModel becomes a new FooView of the same namespace.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null)
            return null;

        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = data.GetType().Assembly.GetType(name);

        return type is null
            ? new TextBlock { Text = "No view: " + name }
            : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
