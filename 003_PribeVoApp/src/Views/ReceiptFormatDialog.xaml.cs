/*
 * Shows a modal choice between A4 and compact receipt formats. Clicking a card stores the format
 * in SelectedFormat and closes with true, while cancel closes with false. Labels are replaced in
 * code only for the Arabic culture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PribeVo.App.Services.Pdf;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

public partial class ReceiptFormatDialog : Window
{
    /// <summary>
    /// Compact is the default, and it is still the value after a cancel.
    /// </summary>
    public ReceiptFormat SelectedFormat { get; private set; } = ReceiptFormat.Compact;

    public ReceiptFormatDialog(ILanguageService language)
    {
        InitializeComponent();
        ApplyLanguage(language.CurrentCulture);
    }

    private void ApplyLanguage(string culture)
    {
        // Only the exact culture "ar" matches; e.g. "fr" keeps the labels from the markup.
        if (culture != "ar")
        {
            return;
        }

        FlowDirection = FlowDirection.RightToLeft;
        TitleText.Text = "اختر شكل الوصل";
        SubtitleText.Text = "اختر نوع الورق قبل إنشاء الوصل.";
        A4TitleText.Text = "صفحة A4";
        A4BodyText.Text = "وصل احترافي كامل للارشيف أو الطباعة المكتبية.";
        CompactTitleText.Text = "وصل صغير";
        CompactBodyText.Text = "وصل 80 مم مناسب لطابعات الوصولات.";
        CancelButton.Content = "إلغاء";
    }

    private void A4_Click(object sender, MouseButtonEventArgs e)
    {
        SelectedFormat = ReceiptFormat.A4;
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    private void Compact_Click(object sender, MouseButtonEventArgs e)
    {
        SelectedFormat = ReceiptFormat.Compact;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
