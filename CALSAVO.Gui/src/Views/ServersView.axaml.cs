/*
 * Code-behind for the servers view. It forwards double-taps on the server grid and the
 * discovered-server list to view-model commands. It also builds, in code, the row template for the
 * secrets list. Each secret row binds its labels and value box to its own item, while the row's
 * visibility and save command come from the view's view model through an ancestor binding. The row
 * item is passed as the save command's parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CALSAVO.Gui.ViewModels;

namespace CALSAVO.Gui.Views;

public partial class ServersView : UserControl
{
    public ServersView()
    {
        InitializeComponent();
        // The template is assigned after InitializeComponent because SecretsList only exists once
        // the markup has been loaded.
        SecretsList.ItemTemplate = CreateSecretRowTemplate();
    }

    private void OnGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // CanExecute is checked first, so a double-tap while editing is disabled does nothing
        // rather than running a disabled command; both commands are called with a null parameter.
        if (DataContext is ServersViewModel vm && vm.EditServerCommand.CanExecute(null))
        {
            vm.EditServerCommand.Execute(null);
        }
    }

    private void OnDiscoveredServerDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is ServersViewModel vm && vm.UseDiscoveredServerCommand.CanExecute(null))
        {
            vm.UseDiscoveredServerCommand.Execute(null);
        }
    }

    private static IDataTemplate CreateSecretRowTemplate()
    {
        // A FuncDataTemplate over object matches any item type and builds a fresh row control for
        // each item it is asked to display.
        return new FuncDataTemplate<object>((_, _) => BuildSecretRow());
    }

    private static Control BuildSecretRow()
    {
        // The columns are a fixed 140 units for the name and status labels, the rest for the value
        // box, and the button's own width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,*,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var labels = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(labels);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        nameText.Classes.Add("code");
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        labels.Children.Add(nameText);

        var statusText = new TextBlock
        {
            FontSize = 11
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        // Because they are bound to IsSet and its negation, exactly one of the success and danger
        // classes is set on the status line at a time.
        statusText.BindClass("success", new Binding("IsSet"), null);
        statusText.BindClass("danger", new Binding("!IsSet"), null);
        labels.Children.Add(statusText);

        var valueBox = new TextBox
        {
            PasswordChar = '●',
            Margin = new Thickness(8, 0, 8, 0),
            Watermark = "New value"
        };
        Grid.SetColumn(valueBox, 1);
        valueBox.Bind(TextBox.TextProperty, new Binding("NewValue"));
        // Visibility follows the view model's CanStoreSecrets and not the item, so every row's
        // input and button appear or hide together.
        valueBox.Bind(Visual.IsVisibleProperty, ViewModelBinding("CanStoreSecrets"));
        grid.Children.Add(valueBox);

        var saveButton = new Button
        {
            Content = "Save secret"
        };
        Grid.SetColumn(saveButton, 2);
        saveButton.Bind(Button.CommandProperty, ViewModelBinding("SaveSecretCommand"));
        // An empty Binding yields the row's own data item, so SaveSecretCommand receives the
        // secret whose button was pressed.
        saveButton.Bind(Button.CommandParameterProperty, new Binding());
        saveButton.Bind(Visual.IsVisibleProperty, ViewModelBinding("CanStoreSecrets"));
        grid.Children.Add(saveButton);

        return grid;
    }

    /// <summary>
    /// This walks up to the nearest enclosing UserControl and reads from its DataContext, because
    /// inside the template the row's own DataContext is the list item.
    /// </summary>
    private static Binding ViewModelBinding(string property)
    {
        return new Binding("DataContext." + property)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
    }
}
