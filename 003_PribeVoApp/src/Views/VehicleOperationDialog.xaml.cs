/*
 * Code-behind for a modal form bound to a VehicleOperationEditViewModel; it lets the user pick a
 * document file and closes with a result on save or cancel.
 */
using System.Windows;
using PribeVo.App.ViewModels;

namespace PribeVo.App.Views;

public partial class VehicleOperationDialog : Window
{
    public VehicleOperationDialog(VehicleOperationEditViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        base.FlowDirection = viewModel.Language.IsRightToLeft
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Documents|*.pdf;*.png;*.jpg;*.jpeg;*.webp|All files|*.*"
        };
        // The chosen path is stored only when the file picker was confirmed and the view model is
        // present.
        if (dlg.ShowDialog(this) == true && DataContext is VehicleOperationEditViewModel vm)
            vm.FilePath = dlg.FileName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // An invalid form leaves DialogResult unset, so the dialog stays open.
        if (DataContext is VehicleOperationEditViewModel { IsValid: true })
            DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
