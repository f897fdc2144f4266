/*
 * Shows a pairing QR and code, then polls the service every two seconds until the phone redeems
 * the challenge, the challenge ends, or the window closes. Each tick first checks expiry against
 * the local clock, then fetches the status; a redeemed status triggers a member list fetch to find
 * the new device, after which the window closes with true. Expiry, a terminal status or a status
 * for another member stops the polling but leaves the window open with a message. A cancellation
 * source tied to the window ends any pending request on close.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PribeVo.App.Services;
using PribeVo.Core.Services;
using QRCoder;

namespace PribeVo.App.Views;

/// <summary>
/// Shows the one-time pairing QR and waits for the phone to scan it. The pairing status is read
/// every two seconds; once redeemed, the new phone is looked up in the member's list and the
/// window closes with true and ConnectedDeviceId. Expiry, a refusal on the server or closing the
/// window ends it with false.
/// </summary>
public partial class MobilePairingWindow : Window
{
    private readonly MobilePairingChallenge _challenge;
    private readonly IReadOnlyList<string> _knownDeviceIds;
    private readonly PribeVoMobileTeamAccessService _service;
    private readonly ILanguageService _language;
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so the handler may touch controls directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Cancelled when the window closes, ending any request still running.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Set while a check is awaiting, so a slow request does not overlap the next tick.
    /// </summary>
    private bool _checking;

    internal MobilePairingWindow(
        MobilePairingChallenge challenge,
        string accountName,
        IEnumerable<string> knownDeviceIds,
        PribeVoMobileTeamAccessService service,
        ILanguageService language)
    {
        InitializeComponent();
        _challenge = challenge;
        // Copied once so the completion check sees the devices known before pairing.
        _knownDeviceIds = knownDeviceIds.ToArray();
        _service = service;
        _language = language;
        FlowDirection = IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        HeaderTitle.Text = IsArabic ? "ربط هاتف" : "Associer un téléphone";
        HeaderSubtitle.Text = accountName.Trim();
        InstructionText.Text = IsArabic
            ? "افتح PribeVo Mobile على هاتف هذا المستخدم وامسح رمز QR. الرمز صالح لمرة واحدة."
            : "Ouvrez PribeVo Mobile sur le téléphone de cet utilisateur et scannez le QR. Il n’est valable qu’une fois.";
        CodeLabel.Text = IsArabic ? "أو أدخل الرمز" : "Ou saisissez le code";
        CodeText.Text = challenge.PairingCode;
        CloseButton.Content = IsArabic ? "إغلاق" : "Fermer";
        StatusText.Text = IsArabic ? "بانتظار مسح الرمز…" : "En attente du scan…";
        // The QR encodes PairingUri at error-correction level M, rendered as a PNG with 10 pixels
        // per module.
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(challenge.PairingUri, QRCodeGenerator.ECCLevel.M);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit; Freeze then makes the bitmap immutable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(new PngByteQRCode(data).GetGraphic(10));
        image.EndInit();
        image.Freeze();
        QrImage.Source = image;
        _timer.Tick += Timer_Tick;
        // Fills the countdown before the first tick, two seconds later.
        UpdateExpiry();
    }

    /// <summary>
    /// The phone that redeemed the QR, when the list confirms it as a new active phone of this
    /// member; null when it could not be told apart.
    /// </summary>
    internal string? ConnectedDeviceId { get; private set; }

    private bool IsArabic => _language.IsRightToLeft;

    /// <summary>
    /// Polling starts only once the window is shown.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e) => _timer.Start();

    private void Window_Closed(object? sender, EventArgs e)
    {
        _timer.Stop();
        // A request cut short here throws OperationCanceledException, which the tick handler
        // swallows.
        _lifetime.Cancel();
    }

    private async void Timer_Tick(object? sender, EventArgs e)
    {
        // Skips the tick while a check is in flight; an expired QR stops here before any request.
        if (_checking || !UpdateExpiry())
            return;
        _checking = true;
        try
        {
            var status = await _service.GetPairingStatusAsync(_challenge.PairingId, _lifetime.Token);
            // Trimmed, case-insensitive comparison of member ids; a mismatch ends the wait.
            if (!string.Equals(status.MemberId.Trim(), _challenge.Member.Id.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Stop(IsArabic ? "أعاد الخادم حالة ربط لحساب آخر. أنشئ رمزاً جديداً." : "Le serveur a renvoyé l’état d’un autre compte. Créez un nouveau QR.");
                return;
            }
            if (status.IsRedeemed)
            {
                StatusText.Text = IsArabic ? "تم مسح الرمز. جارٍ التحقق من الهاتف…" : "QR scanné. Vérification du téléphone…";
                // When the list endpoint is unavailable, ConnectedDeviceId stays null yet the
                // window still closes with true.
                var snapshot = await _service.ListAsync(_lifetime.Token);
                ConnectedDeviceId = snapshot.EndpointAvailable
                    ? MobilePairingCompletionPolicy.ResolveAuthorizedDevice(_challenge.Member.Id, status.DeviceId,
                        _knownDeviceIds, snapshot.Members)?.Id.Trim()
                    : null;
                _timer.Stop();
                DialogResult = true;
                return;
            }
            // A status that is terminal but not redeemed ends the wait.
            if (status.IsTerminal)
                Stop(IsArabic ? "انتهى هذا الرمز دون ربط. أنشئ رمزاً جديداً." : "Ce QR a pris fin sans association. Créez un nouveau QR.");
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Errors leave the timer running, so the next tick retries; only the message differs.
            StatusText.Text = exception is MobileTeamAccessException { Code: "not_connected" }
                ? IsArabic ? "أعد ربط الترخيص بالحساب الآمن، ثم أنشئ رمزاً جديداً." : "Reconnectez la licence au compte sécurisé, puis créez un nouveau QR."
                : IsArabic ? "تعذر التحقق من الربط. ستتم إعادة المحاولة…" : "Vérification impossible pour le moment. Nouvel essai…";
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>
    /// False once the QR has expired by this computer's clock; the waiting then stops.
    /// </summary>
    private bool UpdateExpiry()
    {
        // For example, 90 seconds remaining shows as 01:30.
        var remaining = _challenge.ExpiresAtUtc - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            Stop(IsArabic ? "انتهت صلاحية الرمز. أنشئ رمزاً جديداً." : "Le QR a expiré. Créez un nouveau QR.");
            return false;
        }
        ExpiryText.Text = (IsArabic ? "ينتهي خلال " : "Expire dans ") + remaining.ToString(@"mm\:ss");
        return true;
    }

    /// <summary>
    /// Stops polling but keeps the window open; the QR is dimmed to show it no longer works.
    /// </summary>
    private void Stop(string message)
    {
        _timer.Stop();
        ExpiryText.Text = string.Empty;
        StatusText.Text = message;
        QrImage.Opacity = 0.25;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Closes without a DialogResult, so ShowDialog returns false.
        if (e.Key == Key.Escape)
            Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
