using System.Windows;
using PribeVo.App.ViewModels;

namespace PribeVo.App.Views;

/// <summary>
/// Opened by the exams list's EditDialogHost; an invalid form keeps it open.
/// </summary>
public partial class ExamEditDialog : Window
{
    public ExamEditDialog(ExamEditViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        FlowDirection = viewModel.Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is ExamEditViewModel { IsValid: true })
            DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
