/*
 * Modal search dialog driven by a view model the caller supplies. On load the window takes the
 * view model's text direction and focuses the search box. A result can be opened with the Open
 * button, Enter, or a left click on a list item. Each route copies the view model's SelectedResult
 * to the window's SelectedResult and sets DialogResult, which closes a window shown with
 * ShowDialog. The Up and Down arrows move the selection with wrap-around, and Escape closes
 * without a result.
 */
using PribeVo.App.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PribeVo.App.Views;

public partial class GlobalSearchWindow : Window
{
    public GlobalSearchWindow(GlobalSearchViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        FlowDirection = viewModel.Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Loaded += (_, _) => SearchBox.Focus();
    }

    public GlobalSearchResult? SelectedResult { get; private set; }

    private void OpenSelected()
    {
        // With nothing selected the dialog stays open and the window's SelectedResult keeps its
        // previous value.
        if (DataContext is not GlobalSearchViewModel { SelectedResult: { } result })
            return;

        SelectedResult = result;
        DialogResult = true;
    }

    private void OpenSelected_Click(object sender, RoutedEventArgs e)
        => OpenSelected();

    private void ResultsList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the scroll bar or on empty space below the items find no ListBoxItem
        // container, so only a click that lands on an item opens it.
        if (e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(ResultsList, source) is not ListBoxItem)
        {
            return;
        }

        OpenSelected();
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
        => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so the state is checked again before calling
        // it.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            OpenSelected();
            e.Handled = true;
            return;
        }

        if ((e.Key == Key.Up || e.Key == Key.Down) &&
            DataContext is GlobalSearchViewModel viewModel &&
            viewModel.Results?.Count > 0)
        {
            // A selection missing from Results also gives -1 and counts as none. With 3 results
            // and none selected, Down gives (-1+1)%3 = 0 and Up gives 3-1 = 2. From index 2, Down
            // wraps to 0; from index 0, Up wraps to 2.
            var currentIndex = viewModel.SelectedResult is null
                ? -1
                : viewModel.Results.IndexOf(viewModel.SelectedResult);
            var nextIndex = e.Key == Key.Down
                ? (currentIndex + 1) % viewModel.Results.Count
                : (currentIndex <= 0 ? viewModel.Results.Count : currentIndex) - 1;

            viewModel.SelectedResult = viewModel.Results[nextIndex];
            ResultsList.ScrollIntoView(viewModel.SelectedResult);
            e.Handled = true;
        }
    }
}
