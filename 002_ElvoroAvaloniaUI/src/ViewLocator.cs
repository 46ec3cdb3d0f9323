/*
 * Maps view models to views by name: any ViewModelBase matches, the type is found by name
 * rewriting, and it is created through a parameterless constructor; an unresolved name yields a
 * "Not Found" text block.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI;

public class ViewLocator : IDataTemplate
{

    public Control? Build(object? param)
    {
        if (param is null)
            return null;
        
        // Every occurrence of "ViewModel" is replaced, so "A.ViewModels.MainViewModel" becomes
        // "A.Views.MainView".
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
