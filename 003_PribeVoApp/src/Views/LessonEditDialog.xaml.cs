using System.Windows;
using PribeVo.App.ViewModels;

namespace PribeVo.App.Views;

/// <summary>
/// Opened by the lessons list's EditDialogHost. It closes with true only once the editor's own
/// checks, schedule conflicts included, find nothing to refuse.
/// </summary>
public partial class LessonEditDialog : Window
{
    public LessonEditDialog(LessonEditViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        FlowDirection = viewModel.Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LessonEditViewModel viewModel && await viewModel.ValidateAsync() is null)
            DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
