using System.Windows;
using PribeVo.App.ViewModels;
using PribeVo.Core.PaymentIntelligence;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

/// <summary>
/// Review of a payment proof read on this computer: the operator corrects the detected values and
/// picks the candidate. Nothing is saved here; the caller commits the confirmed result.
/// </summary>
public partial class PaymentProofReviewWindow : Window
{
    private readonly PaymentProofReviewViewModel _viewModel;

    public PaymentProofReviewWindow(
        ILanguageService language,
        string imagePath,
        PaymentProofFacts facts,
        PaymentProofMatchResult matchResult,
        PaymentProofDuplicateAssessment duplicateAssessment,
        IEnumerable<PaymentCandidateProfile> studentChoices)
    {
        _viewModel = new PaymentProofReviewViewModel(language, imagePath, facts, matchResult, duplicateAssessment, studentChoices);
        DataContext = _viewModel;
        InitializeComponent();
        FlowDirection = _viewModel.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    /// <summary>Set only when the dialog closes with true.</summary>
    public PaymentProofConfirmedReviewResult? ConfirmedResult { get; private set; }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // The view model checks the confirm rules again; a blocked review keeps the window open.
        if (!_viewModel.TryCreateConfirmedResult(out var result))
            return;

        ConfirmedResult = result;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
