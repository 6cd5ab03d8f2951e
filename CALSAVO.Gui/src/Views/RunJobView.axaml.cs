using System.Collections;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using CALSAVO.Gui.Models;
using CALSAVO.Gui.ViewModels;

namespace CALSAVO.Gui.Views;

public partial class RunJobView : UserControl
{
    private RunJobViewModel? _viewModel;

    public RunJobView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel = DataContext as RunJobViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            ShowResults(_viewModel.ResultTable);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RunJobViewModel.ResultTable))
            ShowResults(_viewModel?.ResultTable);
    }

    /// <summary>
    /// Builds one text column per result column. Rows are object[] and are
    /// read through the binding path [i], so no per-row view objects are
    /// needed.
    /// </summary>
    private void ShowResults(ResultTable? table)
    {
        ResultsGrid.ItemsSource = null;
        ResultsGrid.Columns.Clear();

        if (table is null)
            return;

        for (var i = 0; i < table.Columns.Count; i++)
        {
            ResultsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = table.Columns[i],
                Binding = new Binding($"[{i}]", BindingMode.OneWay),
                IsReadOnly = true,
                CustomSortComparer = new RowValueComparer(i),
                CanUserSort = true
            });
        }

        ResultsGrid.ItemsSource = table.Rows;
    }

    /// <summary>Orders rows by the value they hold in one result column.</summary>
    private sealed class RowValueComparer(int index) : IComparer
    {
        public int Compare(object? x, object? y)
        {
            var a = (x as object[])?[index];
            var b = (y as object[])?[index];

            if (a is null || b is null)
                return a is null ? (b is null ? 0 : -1) : 1;

            // Same type: compare naturally (numbers as numbers, dates as
            // dates). Mixed types fall back to text.
            if (a.GetType() == b.GetType() && a is IComparable cmp)
                return cmp.CompareTo(b);

            return string.Compare(
                Convert.ToString(a, System.Globalization.CultureInfo.CurrentCulture),
                Convert.ToString(b, System.Globalization.CultureInfo.CurrentCulture),
                StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
