/*
 * Draws a custom title bar for the main window and lets the user drag or maximize the window from
 * it. The layout is recalculated at construction and each time the window's extended-decoration
 * setting changes. The pointer handlers act only while content is extended into the decorations,
 * and they ignore input that lands on buttons.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.VisualTree;
using CALSAVO.Gui.ViewModels;

namespace CALSAVO.Gui.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Left inset that leaves room for the macOS window controls when content extends into the
    /// title bar.
    /// </summary>
    private const double MAC_TRAFFIC_LIGHTS_WIDTH = 78;
    /// <summary>
    /// Right inset that leaves room for the system caption buttons on other platforms.
    /// </summary>
    private const double WINDOWS_CAPTION_BUTTONS_WIDTH = 140;

    public MainWindow()
    {
        InitializeComponent();
        ConfigureTitleBar();
    }

    public MainWindow(MainWindowViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == IsExtendedIntoWindowDecorationsProperty)
        {
            ConfigureTitleBar();
        }
    }

    private void ConfigureTitleBar()
    {
        // When not extended, the system draws its own title bar, so the custom title is hidden.
        if (!IsExtendedIntoWindowDecorations)
        {
            TitlePanel.IsVisible = false;
            TitleBar.Height = 36;
            TitleButtons.Margin = new Thickness(0, 0, 10, 0);
            return;
        }

        TitlePanel.IsVisible = true;
        TitleBar.Height = 40;

        if (OperatingSystem.IsMacOS())
        {
            TitlePanel.Margin = new Thickness(MAC_TRAFFIC_LIGHTS_WIDTH, 0, 0, 0);
            TitleButtons.Margin = new Thickness(0, 0, 10, 0);
        }
        else
        {
            TitlePanel.Margin = new Thickness(10, 0, 0, 0);
            TitleButtons.Margin = new Thickness(0, 0, WINDOWS_CAPTION_BUTTONS_WIDTH, 0);
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!IsExtendedIntoWindowDecorations ||
            IsFromButton(e.Source))
        {
            return;
        }

        var point = e.GetCurrentPoint(this);
        // Skipping repeated clicks keeps the second click of a double-click from starting a drag,
        // so OnTitleBarDoubleTapped can toggle maximize.
        if (!point.Properties.IsLeftButtonPressed || e.ClickCount > 1)
        {
            return;
        }

        BeginMoveDrag(e);
    }

    private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (!IsExtendedIntoWindowDecorations || IsFromButton(e.Source))
        {
            return;
        }

        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private static bool IsFromButton(object? source)
    {
        // Ancestors are checked too, so a press on content nested inside a button counts as the
        // button.
        return source is Visual visual && (visual is Button || visual.FindAncestorOfType<Button>() is not null);
    }
}
