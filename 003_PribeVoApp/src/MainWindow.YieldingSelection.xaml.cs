/*
 * Selects every item in a ListBox, or clears its selection, then yields once so the selection
 * change can settle before the caller continues.
 */
using System.Windows;
using System.Windows.Controls;

namespace PribeVo.App;

public partial class MainWindow : Window
{
    private static async Task SelectAllAsync(ListBox list)
    {
        list.SelectedItems.Clear();
        foreach (object item in list.Items)
            list.SelectedItems.Add(item);
        // Task.Yield lets the caller's await resume later, after the selection changes above have
        // been applied.
        await Task.Yield();
    }

    private static async Task ClearSelectionAsync(ListBox list)
    {
        list.SelectedItems.Clear();
        await Task.Yield();
    }
}
