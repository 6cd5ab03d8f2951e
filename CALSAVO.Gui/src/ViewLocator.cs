/*
 * Maps view-model types to view factories for Avalonia data templating. Match accepts any
 * ViewModelBase, while Build looks up the exact runtime type. A subclass of a registered view
 * model, or an unregistered one, is therefore shown as a placeholder TextBlock instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CALSAVO.Gui.Views;
using CALSAVO.Gui.ViewModels;

namespace CALSAVO.Gui;

public class ViewLocator : IDataTemplate
{

    /// <summary>
    /// Keyed by exact view-model type. Each factory creates a fresh view every time Build calls it.
    /// </summary>
    private readonly Dictionary<Type, Func<Control>> _locator = new();

    public ViewLocator()
    {
        // Register your VM -> V pairs here
        Register<WorkSpaceViewModel, WorkSpaceView>();
        Register<ServersViewModel, ServersView>();
        Register<DatabaseListsViewModel, ListsView>();
        Register<JobsViewModel, JobsView>();
        Register<TargetsViewModel, TargetsView>();
        Register<PluginsViewModel, PluginsView>();
        Register<RunJobViewModel, RunJobView>();
        Register<LicenseViewModel, LicenseView>();
        Register<HelpViewModel, HelpView>();
        Register<AboutViewModel, AboutView>();
    }

    public Control Build(object? data)
    {
        if (data is null) return new TextBlock { Text = "No VM provided" };

        return _locator.TryGetValue(data.GetType(), out var factory)
            ? factory()
            : new TextBlock { Text = $"VM Not Registered: {data.GetType()}" };
    }


    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
    void Register<TViewModel, TView>() where TViewModel : ViewModelBase where TView : Control, new()
    {
        // Dictionary.Add throws ArgumentException if the same view-model type is registered twice.
        _locator.Add(typeof(TViewModel), () => new TView());
    }

}
