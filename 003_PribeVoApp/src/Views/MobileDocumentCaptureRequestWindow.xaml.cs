/*
 * Lets the operator pick one of the given phone targets and a document count, then closes with
 * true and exposes the choice through SelectedTarget and DocumentCount; Cancel or Escape closes
 * with false. All labels are set in code, in Arabic when the language is right-to-left and in
 * French otherwise. Confirm stays disabled whenever no phone is selected, and a double-click on a
 * phone confirms the same way the button does.
 */
using System.Windows;
using System.Windows.Input;
using PribeVo.App.Services;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

/// <summary>
/// Asks which authorized phone should take the photos and how many (1 to 12). The first phone in
/// discovery order, the preferred one, starts selected.
/// </summary>
public partial class MobileDocumentCaptureRequestWindow : Window
{
    internal MobileDocumentCaptureRequestWindow(
        IReadOnlyList<MobileCommunicationTarget> targets,
        ILanguageService language)
    {
        InitializeComponent();
        var arabic = language.IsRightToLeft;
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        HeaderTitle.Text = arabic ? "مسح وثائق بالهاتف" : "Numériser avec le téléphone";
        HeaderSubtitle.Text = arabic
            ? "سيتلقى الهاتف المختار طلباً لالتقاط الصور وإرسالها بأمان."
            : "Le téléphone choisi recevra une demande pour photographier les documents et les envoyer en sécurité.";
        PhoneLabel.Text = arabic ? "الهاتف" : "Téléphone";
        CountLabel.Text = arabic ? "عدد الوثائق" : "Nombre de documents";
        CancelButton.Content = arabic ? "إلغاء" : "Annuler";
        ConfirmButton.Content = arabic ? "إرسال الطلب" : "Envoyer la demande";
        PhoneList.ItemsSource = targets;
        // With an empty target list nothing is selected, so Confirm starts disabled a few lines
        // below.
        PhoneList.SelectedIndex = targets.Count > 0 ? 0 : -1;
        // The count picker offers the values 1 through 12 and starts at 1.
        CountPicker.ItemsSource = Enumerable.Range(1, 12).ToArray();
        CountPicker.SelectedItem = 1;
        ConfirmButton.IsEnabled = PhoneList.SelectedItem is not null;
    }

    internal MobileCommunicationTarget? SelectedTarget { get; private set; }

    /// <summary>
    /// Stays 1 unless a confirmation sets it.
    /// </summary>
    internal int DocumentCount { get; private set; } = 1;

    private void PhoneList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => ConfirmButton.IsEnabled = PhoneList.SelectedItem is not null;

    /// <summary>
    /// A double-click confirms at once, but only when a phone is selected.
    /// </summary>
    private void PhoneList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PhoneList.SelectedItem is not null)
            Confirm_Click(sender, e);
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here because the double-click path calls this handler directly.
        if (PhoneList.SelectedItem is not MobileCommunicationTarget target)
            return;
        SelectedTarget = target;
        // Falls back to 1 when the picker holds no int.
        DocumentCount = CountPicker.SelectedItem is int count ? count : 1;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button to be down, so the move starts only from a press.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Setting DialogResult on a modal window closes it, so Escape acts like Cancel.
        if (e.Key == Key.Escape)
            DialogResult = false;
    }
}
