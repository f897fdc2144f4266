/*
 * Code-behind for a dialog that reviews one candidate document. The constructors either accept a
 * view model or build one from OCR, analysis and match data. Confirm and Cancel store the outcome
 * in ConfirmedResult and close the window, and keyboard shortcuts route into those same handlers.
 * When the window closes it detaches the view model's language listener. Closing falls back to a
 * plain Close when WPF refuses to set DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using PribeVo.App.Services;
using PribeVo.App.Services.Ocr;
using PribeVo.App.ViewModels;
using PribeVo.Core.Intelligence.Documents;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

public partial class CandidateDocumentReviewWindow : Window
{
    public CandidateDocumentReviewWindow(CandidateDocumentReviewViewModel viewModel)
    {
        // Checked before InitializeComponent, so no XAML is loaded for a null view model.
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();

        ViewModel = viewModel;
        DataContext = viewModel;
    }

    /// <summary>
    /// Builds the view model from CandidateDocumentProfile candidates. The overload below does the
    /// same from Student records. Both default the image source to a local file.
    /// </summary>
    public CandidateDocumentReviewWindow(
        string? imagePath,
        LocalOcrReadResult? ocrResult,
        DocumentAnalysisResult analysis,
        CandidateDocumentMatchResult matchResult,
        IEnumerable<CandidateDocumentProfile> candidates,
        ILanguageService language,
        CandidateDocumentImageSource imageSource = CandidateDocumentImageSource.LocalFile)
        : this(new CandidateDocumentReviewViewModel(
            imagePath,
            ocrResult,
            analysis,
            matchResult,
            candidates,
            language,
            imageSource))
    {
    }

    public CandidateDocumentReviewWindow(
        string? imagePath,
        LocalOcrReadResult? ocrResult,
        DocumentAnalysisResult analysis,
        CandidateDocumentMatchResult matchResult,
        IEnumerable<Student> candidates,
        ILanguageService language,
        CandidateDocumentImageSource imageSource = CandidateDocumentImageSource.LocalFile)
        : this(new CandidateDocumentReviewViewModel(
            imagePath,
            ocrResult,
            analysis,
            matchResult,
            candidates,
            language,
            imageSource))
    {
    }

    public CandidateDocumentReviewViewModel ViewModel { get; }

    public CandidateDocumentReviewResult? ConfirmedResult { get; private set; }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // BuildConfirmedResult throws InvalidOperationException when the review cannot be
            // confirmed. The catch then keeps the window open and shows the message under the view
            // model's title.
            ConfirmedResult = ViewModel.BuildConfirmedResult();
            CloseWithResult(true);
        }
        catch (InvalidOperationException exception)
        {
            PribeVoMessageBox.Show(
                this,
                exception.Message,
                ViewModel.WindowTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ConfirmedResult = null;
        CloseWithResult(false);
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
            // Marked handled so the Escape key does not also reach the focused control.
            e.Handled = true;
            Cancel_Click(sender, e);
            return;
        }

        if (e.Key == Key.Enter &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
            ViewModel.CanConfirm)
        {
            e.Handled = true;
            Confirm_Click(sender, e);
        }
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        // Runs on every close path, including the fallback Close, so the subscription is always
        // released.
        ViewModel.DetachLanguageListener();
    }

    private void CloseWithResult(bool result)
    {
        try
        {
            // WPF throws InvalidOperationException when DialogResult is set on a window not shown
            // through ShowDialog. The catch then closes the window directly.
            DialogResult = result;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }
}
