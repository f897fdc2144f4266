/*
 * Shows a student's payments and builds a right-click menu for each payment row on demand. A
 * right-click anywhere walks up from the clicked element to the enclosing ListBoxItem and selects
 * its payment in the view model. It then adds edit, print and cancel entries only for commands
 * whose CanExecute is true. The menu opens only if at least one entry was added. Otherwise the
 * row's context menu is cleared and the click goes on normally.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using PribeVo.App.ViewModels;

namespace PribeVo.App.Views;

public partial class StudentPaymentsWindow : Window
{
    public StudentPaymentsWindow(StudentPaymentsViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        FlowDirection = viewModel.Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    /// <summary>
    /// Setting DialogResult closes a window shown with ShowDialog and returns true to the caller.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void StudentPaymentsWindow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks outside a ListBoxItem bound to a PaymentListItem keep the default behaviour.
        if (DataContext is not StudentPaymentsViewModel viewModel ||
            e.OriginalSource is not DependencyObject source ||
            FindAncestor<ListBoxItem>(source) is not { DataContext: PaymentListItem payment } item)
            return;

        // The selection is set before the menu is built, so the commands are checked with the
        // clicked payment selected.
        viewModel.SelectedPayment = payment;

        var menu = new ContextMenu
        {
            Style = (Style)FindResource("EntityContextMenuStyle"),
            FlowDirection = viewModel.Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            PlacementTarget = item,
            Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint
        };
        AddAction(menu, viewModel.Language["Edit"], PackIconKind.Pencil, () => viewModel.EditCommand.ExecuteAsync(null), viewModel.EditCommand.CanExecute(null));
        AddAction(menu, viewModel.Language["Print"], PackIconKind.Printer, () => viewModel.PrintCommand.ExecuteAsync(null), viewModel.PrintCommand.CanExecute(null));
        AddAction(menu, viewModel.Language["CancelPayment"], PackIconKind.DeleteOutline, () => viewModel.DeleteCommand.ExecuteAsync(null), viewModel.DeleteCommand.CanExecute(null), destructive: true);

        // With no available command, any menu left on the row from an earlier click is removed.
        if (menu.Items.Count == 0)
        {
            item.ClearValue(FrameworkElement.ContextMenuProperty);
            return;
        }

        // Marking the preview event handled stops the normal right-click processing, so only this
        // freshly built menu opens.
        e.Handled = true;
        item.ContextMenu = menu;
        menu.IsOpen = true;
    }

    private void AddAction(ContextMenu menu, string label, PackIconKind icon, Func<Task> action, bool isAvailable, bool destructive = false)
    {
        // Unavailable actions are left out rather than shown disabled.
        if (!isAvailable)
            return;

        // Destructive entries use fixed red brushes, and others use the theme's brand and text
        // brushes.
        var item = new MenuItem
        {
            Header = label,
            Icon = new PackIcon { Kind = icon, Width = 17, Height = 17, Foreground = destructive ? (Brush)new BrushConverter().ConvertFromString("#DC2626")! : (Brush)FindResource("Brand.PrimaryBrush") },
            Style = (Style)FindResource("EntityContextMenuItemStyle"),
            Foreground = destructive ? (Brush)new BrushConverter().ConvertFromString("#B91C1C")! : (Brush)FindResource("Text.PrimaryBrush")
        };
        item.Click += async (_, _) => await action();
        menu.Items.Add(item);
    }

    private static T? FindAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        // Checks the source itself first, then each parent up to the root, and returns null if no
        // match is found.
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is T match)
                return match;
        }

        return null;
    }

    /// <summary>
    /// Visuals use the visual tree. Content elements such as text runs are not in it, so their
    /// logical or templated parent is used, and the logical tree is the last resort.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject current) =>
        current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) :
        current is FrameworkContentElement fce ? fce.Parent ?? fce.TemplatedParent :
        current is ContentElement content ? ContentOperations.GetParent(content) :
        LogicalTreeHelper.GetParent(current);
}
