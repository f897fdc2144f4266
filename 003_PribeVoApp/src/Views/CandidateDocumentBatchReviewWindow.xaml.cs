/*
 * Code-behind for a modal dialog in which the user confirms or cancels a batch document review
 * held by its view model. Confirming asks the view model for a result and closes. If the view
 * model rejects the review with an InvalidOperationException, its message is shown and the dialog
 * stays open.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;

namespace PribeVo.App.Views;

public partial class CandidateDocumentBatchReviewWindow : Window
{
    public CandidateDocumentBatchReviewWindow(CandidateDocumentBatchReviewViewModel viewModel)
    {
        InitializeComponent();

        // A null view model throws here, after InitializeComponent has already run.
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
    }

    public CandidateDocumentBatchReviewViewModel ViewModel { get; }

    public CandidateDocumentBatchReviewResult? ConfirmedResult { get; private set; }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ConfirmedResult = ViewModel.BuildConfirmedResult();
            // In WPF, setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return this value.
            DialogResult = true;
        }
        catch (InvalidOperationException exception)
        {
            PribeVoMessageBox.Show(
                this,
                exception.Message,
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cleared so that callers reading ConfirmedResult after a cancel never see an earlier
        // result.
        ConfirmedResult = null;
        DialogResult = false;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Cancel_Click(sender, e);
            return;
        }

        // Only Ctrl+Enter confirms, so a plain Enter can still reach the focused control.
        if (e.Key == Key.Enter &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            Confirm_Click(sender, e);
        }
    }
}
