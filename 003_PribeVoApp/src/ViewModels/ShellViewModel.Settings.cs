/*
 * Loads and saves the shell's local settings and runs the settings-page commands. Small plain-text
 * files hold the urgent-alert popup flag and interval and the automatic-backup options, a JSON
 * file holds the school details, and a PNG holds the resized logo. Each loader raises an
 * _isLoading flag while it assigns observable properties, and the matching Save method returns
 * early while that flag is set, so values being read are not written back. Saves behind a
 * permission check call TryDemandOperation, and some reload on denial to undo the edit. The other
 * commands refresh paid-extension state and communication templates, load user accounts from the
 * database, and merge the mobile team-access snapshot into those accounts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Wellalia.Licensing;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

public sealed partial class ShellViewModel
    : ObservableObject,
        INavigationService,
        IDisposable
{
    /// <summary>
    /// Reads the popup flag from its file and defaults to on: a missing file, an unreadable file,
    /// or any trimmed text other than "false" in any case yields true. For example, "FALSE " gives
    /// false, while "no" or an empty file gives true.
    /// </summary>
    private static bool LoadUrgentAlertPopupEnabled()
    {
        try
        {
            if (!File.Exists(UrgentAlertPopupSettingPath))
            {
                return true;
            }

            var value = File.ReadAllText(UrgentAlertPopupSettingPath).Trim();
            return !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Writes the literal "true" or "false", the form the loader compares against. The settings
    /// directory is created first so that the first save on a fresh machine can succeed.
    /// </summary>
    private static void SaveUrgentAlertPopupEnabled(bool value)
    {
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllText(UrgentAlertPopupSettingPath, value ? "true" : "false");
        }
        catch
        {
            // Keep the UI responsive even if local settings cannot be written.
        }
    }

    /// <summary>
    /// Returns the stored interval clamped to 1–1440 minutes, which is one day. For example, 0
    /// becomes 1 and 5000 becomes 1440. A missing, non-numeric or unreadable value falls back to
    /// 15.
    /// </summary>
    private static int LoadUrgentAlertIntervalMinutes()
    {
        try
        {
            if (File.Exists(UrgentAlertIntervalSettingPath) &&
                int.TryParse(File.ReadAllText(UrgentAlertIntervalSettingPath).Trim(), out var value))
            {
                return Math.Clamp(value, 1, 1440);
            }
        }
        catch
        {
            // Keep the default interval if local settings cannot be read.
        }

        return 15;
    }

    private static void SaveUrgentAlertIntervalMinutes(int value)
    {
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            // Clamps with the same 1–1440 range as the loader, so this method never writes an
            // out-of-range number.
            File.WriteAllText(UrgentAlertIntervalSettingPath, Math.Clamp(value, 1, 1440).ToString());
        }
        catch
        {
            // Keep the UI responsive even if local settings cannot be written.
        }
    }


    /// <summary>
    /// Restores the automatic-backup properties from separate files. The loading flag covers the
    /// whole body and is cleared in finally, so SaveAutoBackupSettings returns without writing if
    /// it is reached while these properties are assigned.
    /// </summary>
    private void LoadAutoBackupSettings()
    {
        _isLoadingAutoBackupSettings = true;
        try
        {
            // The marker file makes this a one-time migration. On the first run without it, backup
            // is forced on and the marker is written, and later runs read the saved choice
            // instead.
            if (!File.Exists(AutoBackupDefaultMigrationPath))
            {
                AutoBackupEnabled = true;
                File.WriteAllText(AutoBackupDefaultMigrationPath, "done");
            }
            else
            {
                // After the migration, a missing enabled file means on; otherwise only the trimmed
                // text "true", in any case, means on.
                AutoBackupEnabled = !File.Exists(AutoBackupEnabledSettingPath) ||
                    string.Equals(File.ReadAllText(AutoBackupEnabledSettingPath).Trim(), "true", StringComparison.OrdinalIgnoreCase);
            }

            if (File.Exists(AutoBackupFolderSettingPath))
            {
                var folder = File.ReadAllText(AutoBackupFolderSettingPath).Trim();
                // A blank folder file leaves AutoBackupFolder at the value it already had.
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    AutoBackupFolder = folder;
                }
            }

            if (File.Exists(AutoBackupRetentionSettingPath) &&
                int.TryParse(File.ReadAllText(AutoBackupRetentionSettingPath).Trim(), out var retention))
            {
                // Retention is clamped to 1–99 backups, so a stored 0 becomes 1 and 150 becomes
                // 99.
                AutoBackupRetentionCount = Math.Clamp(retention, 1, 99);
            }

            // If the file is missing or its text does not parse as a date, LastAutoBackupAt keeps
            // its current value.
            if (File.Exists(LastAutoBackupSettingPath) &&
                DateTime.TryParse(File.ReadAllText(LastAutoBackupSettingPath).Trim(), out var lastBackup))
            {
                LastAutoBackupAt = lastBackup;
            }
        }
        catch
        {
            // Any read failure turns automatic backup off and restores the default folder and a
            // retention of 7, while LastAutoBackupAt is left as it was.
            AutoBackupEnabled = false;
            AutoBackupFolder = DefaultAutoBackupFolder;
            AutoBackupRetentionCount = 7;
        }
        finally
        {
            _isLoadingAutoBackupSettings = false;
        }
    }

    private void SaveAutoBackupSettings()
    {
        // Returning here while LoadAutoBackupSettings runs keeps a call made mid-load from writing
        // back values that are only partly restored.
        if (_isLoadingAutoBackupSettings)
        {
            return;
        }

        // Without backup permission, the saved files are reloaded into the properties, which
        // reverts the change shown in the UI. The reload runs under the loading flag, so it does
        // not come back into this method.
        if (!TryDemandOperation(AppOperation.Backup))
        {
            LoadAutoBackupSettings();
            return;
        }


        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            // All four files are rewritten on every save, whichever property changed.
            File.WriteAllText(AutoBackupEnabledSettingPath, AutoBackupEnabled ? "true" : "false");
            File.WriteAllText(AutoBackupFolderSettingPath, AutoBackupFolder.Trim());
            File.WriteAllText(AutoBackupRetentionSettingPath, Math.Clamp(AutoBackupRetentionCount, 1, 99).ToString());
            // A null LastAutoBackupAt is written as an empty file; the loader's TryParse rejects
            // it and leaves the property unchanged.
            File.WriteAllText(LastAutoBackupSettingPath, LastAutoBackupAt?.ToString("O") ?? string.Empty);
        }
        catch
        {
            // Keep the UI responsive even if local settings cannot be written.
        }
    }

    /// <summary>
    /// Fills the school properties from the JSON file. A missing file, a null deserialization
    /// result or a parse error leaves the current values in place.
    /// </summary>
    private void LoadSchoolInfo()
    {
        if (!File.Exists(SchoolInfoSettingPath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(SchoolInfoSettingPath);
            var info = JsonSerializer.Deserialize<Services.Pdf.SchoolInfo>(json);
            if (info is null)
            {
                return;
            }

            // The flag is raised only after deserialization succeeds and is lowered on both the
            // normal and the exception path, so SaveSchoolInfo skips the writes that the
            // field-by-field assignments could trigger.
            _isLoadingSchoolInfo = true;
            SchoolName = info.Name ?? string.Empty;
            SchoolNameAr = info.NameAr ?? string.Empty;
            SchoolSubTitle = info.SubTitle ?? string.Empty;
            SchoolSubTitleAr = info.SubTitleAr ?? string.Empty;
            SchoolAddressLine1 = info.AddressLine1 ?? string.Empty;
            SchoolAddressLine2 = info.AddressLine2 ?? string.Empty;
            SchoolAddressAr = info.AddressAr ?? string.Empty;
            SchoolPhone = info.Phone ?? string.Empty;
            SchoolMobile = info.Mobile ?? string.Empty;
            SchoolEmail = info.Email ?? string.Empty;
            SchoolAgreementNumber = info.AgreementNumber ?? string.Empty;
            SchoolTaxNumber = info.TaxNumber ?? string.Empty;
            SchoolRib = info.Rib ?? string.Empty;
            SchoolDirector = info.Director ?? string.Empty;
            // Uses the stored logo path if that file still exists, otherwise the app's own logo
            // copy, and an empty string when neither exists.
            SchoolLogoPath = File.Exists(info.LogoPath)
                ? info.LogoPath
                : File.Exists(SchoolLogoFilePath) ? SchoolLogoFilePath : string.Empty;
            _isLoadingSchoolInfo = false;
        }
        catch
        {
            // Keep defaults if the local settings file is missing or invalid.
            _isLoadingSchoolInfo = false;
        }
    }

    [RelayCommand]
    private void SelectSchoolLogo()
    {
        // Permission is demanded before the dialog opens.
        DemandOperation(AppOperation.ManageAdministration);

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Language["SelectLogo"],
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The permission is demanded again after the modal dialog returns, before any file is
            // written.
            DemandOperation(AppOperation.ManageAdministration);
            Directory.CreateDirectory(SettingsDirectory);
            ResizeLogo(dialog.FileName, SchoolLogoFilePath, 320);
            // Clearing the path before setting it back makes the property change twice, so
            // bindings reload the image even when the path string equals the old one and only the
            // file contents were replaced.
            SchoolLogoPath = string.Empty;
            SchoolLogoPath = SchoolLogoFilePath;
        }
        catch (Exception ex)
        {
            PribeVoMessageBox.Show(
                Language["LogoImportFailed"] + ": " + ex.Message,
                Language["SelectLogo"],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void RemoveSchoolLogo()
    {
        // The logo property is cleared before the stored copy is deleted. A failed delete is
        // reported with the same message and title as a failed import.
        DemandOperation(AppOperation.ManageAdministration);
        try
        {
            SchoolLogoPath = string.Empty;
            if (File.Exists(SchoolLogoFilePath))
            {
                File.Delete(SchoolLogoFilePath);
            }
        }
        catch (Exception ex)
        {
            PribeVoMessageBox.Show(
                Language["LogoImportFailed"] + ": " + ex.Message,
                Language["SelectLogo"],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Decodes the source, scales it so that its longer side is at most maxPixelSize, and writes
    /// the result as PNG over destinationPath.
    /// </summary>
    private static void ResizeLogo(string sourcePath, string destinationPath, int maxPixelSize)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole image during EndInit, so the source file is not needed after this
        // block, and Freeze makes the bitmap immutable.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(sourcePath, UriKind.Absolute);
        image.EndInit();
        image.Freeze();

        // The scale is capped at 1, so smaller images are never enlarged. A 1280×640 image with
        // maxPixelSize 320 gets scale 0.25 and becomes 320×160, while a 200×100 image keeps scale
        // 1 and is written unchanged in size.
        var scale = Math.Min(1.0, maxPixelSize / (double)Math.Max(image.PixelWidth, image.PixelHeight));
        System.Windows.Media.Imaging.BitmapSource frame = image;
        if (scale < 1.0)
        {
            frame = new System.Windows.Media.Imaging.TransformedBitmap(
                image,
                new System.Windows.Media.ScaleTransform(scale, scale));
            frame.Freeze();
        }

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(frame));
        // File.Create truncates an existing logo, and the using declaration closes the stream when
        // the method returns.
        using var output = File.Create(destinationPath);
        encoder.Save(output);
    }

    /// <summary>
    /// Serializes the current school info as indented JSON, then asks the snapshot publisher to
    /// schedule an update when one is set.
    /// </summary>
    private void SaveSchoolInfo()
    {
        if (_isLoadingSchoolInfo)
        {
            return;
        }

        // Unlike the backup and template saves, a denied check returns without reloading, so the
        // edited values stay in the properties without being saved.
        if (!TryDemandOperation(AppOperation.ManageAdministration))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            File.WriteAllText(SchoolInfoSettingPath, JsonSerializer.Serialize(CreateSchoolInfo(), new JsonSerializerOptions { WriteIndented = true }));
            _operationalSnapshotPublisher?.Schedule();
        }
        catch
        {
            // Keep the UI responsive even if local settings cannot be written.
        }
    }

    [RelayCommand]
    private async Task RefreshCommunicationTemplatesAsync()
    {
        // forceRefresh asks for a fresh catalog. The list is then cleared and rebuilt, and a null
        // body in either language is replaced by a fixed placeholder text.
        var catalog = await CommunicationTemplateService.GetCatalogAsync(forceRefresh: true).ConfigureAwait(true);
        CommunicationTemplates.Clear();
        foreach (var template in catalog.Templates)
        {
            CommunicationTemplates.Add(new CommunicationTemplatePreviewViewModel(
                template.Code,
                template.NameFrench,
                template.NameArabic,
                template.BodyFrench ?? "Contenu réservé au service Premium Communications.",
                template.BodyArabic ?? "المحتوى متاح ضمن خدمة Premium Communications.",
                template.IsPremium,
                template.IsLocked));
        }

        PremiumCommunicationsEnabled = catalog.PremiumEnabled;
        PremiumCommunicationEntitlementResolved = catalog.IsResolved;
        // When the entitlement is resolved, the text shows active until the expiry date converted
        // with AlgeriaBusinessTime.FromUtc and formatted dd/MM/yyyy, active without a date, or not
        // active. When it is unresolved, the text tells an included-but-unavailable state apart
        // from a failed verification.
        PremiumCommunicationEntitlementText = catalog.IsResolved
            ? catalog.PremiumEnabled
                ? catalog.PremiumExpiresOnUtc is { } expires
                    ? $"{Language["PaidExtensionActiveUntil"]} {AlgeriaBusinessTime.FromUtc(expires):dd/MM/yyyy}"
                    : Language["PaidExtensionActive"]
                : Language["PaidExtensionNotActive"]
            : catalog.PremiumEnabled
                ? Language["PaidExtensionIncludedUnavailable"]
                : Language["PaidExtensionVerificationUnavailable"];
        CommunicationTemplatesOffline = catalog.IsOffline;
    }

    [RelayCommand]
    private async Task RefreshPaidExtensionsAsync()
    {
        // The busy flag makes an overlapping invocation return at once, and finally clears it on
        // every path.
        if (IsPaidExtensionsBusy)
        {
            return;
        }

        IsPaidExtensionsBusy = true;
        PaidExtensionsStatus = Language["PaidExtensionsChecking"];
        try
        {
            var installedLicenseKey = await _licenseService.ReadInstalledActivationKeyAsync().ConfigureAwait(true);
            // A session token is requested only when an activation key is installed.
            var sessionToken = string.IsNullOrWhiteSpace(installedLicenseKey)
                ? null
                : await _licenseService.GetDeviceSessionTokenAsync(true).ConfigureAwait(true);
            // Reconnect is required only when a key exists, no session token came back, and no
            // stored device credential is found.
            var reconnectRequired = !string.IsNullOrWhiteSpace(installedLicenseKey) && string.IsNullOrWhiteSpace(sessionToken);
            if (reconnectRequired)
            {
                reconnectRequired = !await _licenseService.HasStoredDeviceCredentialAsync().ConfigureAwait(true);
            }

            IsCloudSecureReconnectRequired = reconnectRequired;
            // Both refreshes run even when reconnect is required; the reconnect message then
            // overrides the entitlement text they set.
            await RefreshCommunicationTemplatesAsync().ConfigureAwait(true);
            await RefreshCloudBackupsAsync().ConfigureAwait(true);
            if (IsCloudSecureReconnectRequired)
            {
                PremiumCommunicationEntitlementResolved = false;
                PremiumCommunicationEntitlementText = Language["PaidExtensionReconnectRequired"];
                PaidExtensionsStatus = Language["CloudBackupSecureReconnectHint"];
                return;
            }

            // An unresolved entitlement, for either templates or cloud backup, takes precedence
            // over the offline message, which takes precedence over the success message.
            PaidExtensionsStatus = !PremiumCommunicationEntitlementResolved || !CloudBackupEntitlementResolved
                ? Language["PaidExtensionsTemporarilyUnavailable"]
                : CommunicationTemplatesOffline
                    ? Language["PaidExtensionsOffline"]
                    : Language["PaidExtensionsUpdated"];
        }
        catch
        {
            // An exception from any step shows a generic unavailable status.
            PaidExtensionsStatus = Language["PaidExtensionsUnavailable"];
        }
        finally
        {
            IsPaidExtensionsBusy = false;
        }
    }

    private string FormatLicenseEdition(string edition, DateTime? expiresOnUtc)
    {
        // Returns the localized permanent label only when there is no expiry and the edition is
        // Forever, Lifetime or Permanent in any case. "Forever" with an expiry date is shown
        // trimmed as-is, and a blank edition is shown as "-".
        if (expiresOnUtc is null &&
            (string.Equals(edition, "Forever", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(edition, "Lifetime", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(edition, "Permanent", StringComparison.OrdinalIgnoreCase)))
        {
            return Language.IsRightToLeft ? "ترخيص دائم" : "Licence permanente";
        }

        return string.IsNullOrWhiteSpace(edition) ? "-" : edition.Trim();
    }

    [RelayCommand]
    private async Task SuggestCommunicationTemplateAsync()
    {
        // The current UI direction is passed with the suggestion. Only a successful send clears
        // the form and resets the subject to "feature", so a failed send keeps the text for
        // another attempt.
        var result = await CommunicationTemplateService.SuggestAsync(
            SelectedSuggestionSubject,
            CommunicationTemplateSuggestionTitle,
            CommunicationTemplateSuggestionText,
            Language.IsRightToLeft).ConfigureAwait(true);
        CommunicationTemplateSuggestionStatus = result.Message;
        if (result.Success)
        {
            CommunicationTemplateSuggestionTitle = string.Empty;
            CommunicationTemplateSuggestionText = string.Empty;
            SelectedSuggestionSubject = "feature";
        }
    }

    private void LoadWhatsAppTemplates()
    {
        try
        {
            // The flag is cleared in finally even if Load throws, but such an exception still
            // reaches the caller.
            _isLoadingWhatsAppTemplates = true;
            var templates = WhatsAppMessageTemplateSettings.Load();
            WhatsAppGeneralTemplateFr = templates.GeneralFr;
            WhatsAppGeneralTemplateAr = templates.GeneralAr;
            WhatsAppDocumentsTemplateFr = templates.DocumentsFr;
            WhatsAppDocumentsTemplateAr = templates.DocumentsAr;
            WhatsAppPaymentTemplateFr = templates.PaymentFr;
            WhatsAppPaymentTemplateAr = templates.PaymentAr;
            WhatsAppExamAppointmentTemplateFr = templates.ExamAppointmentFr;
            WhatsAppExamAppointmentTemplateAr = templates.ExamAppointmentAr;
            WhatsAppUrgentTemplateFr = templates.UrgentFr;
            WhatsAppUrgentTemplateAr = templates.UrgentAr;
        }
        finally
        {
            _isLoadingWhatsAppTemplates = false;
        }
    }

    private void SaveWhatsAppTemplates()
    {
        if (_isLoadingWhatsAppTemplates)
        {
            return;
        }

        // A denied save reloads the stored templates, which discards the edit.
        if (!TryDemandOperation(AppOperation.ManageAdministration))
        {
            LoadWhatsAppTemplates();
            return;
        }

        WhatsAppMessageTemplateSettings.Save(new WhatsAppMessageTemplates
        {
            GeneralFr = WhatsAppGeneralTemplateFr.Trim(),
            GeneralAr = WhatsAppGeneralTemplateAr.Trim(),
            DocumentsFr = WhatsAppDocumentsTemplateFr.Trim(),
            DocumentsAr = WhatsAppDocumentsTemplateAr.Trim(),
            PaymentFr = WhatsAppPaymentTemplateFr.Trim(),
            PaymentAr = WhatsAppPaymentTemplateAr.Trim(),
            ExamAppointmentFr = WhatsAppExamAppointmentTemplateFr.Trim(),
            ExamAppointmentAr = WhatsAppExamAppointmentTemplateAr.Trim(),
            UrgentFr = WhatsAppUrgentTemplateFr.Trim(),
            UrgentAr = WhatsAppUrgentTemplateAr.Trim()
        });
    }

    [RelayCommand]
    private void ResetWhatsAppTemplates()
    {
        // The permission is demanded before any template property changes. The flag then
        // suppresses a save for each of the ten assignments, and a single explicit save at the end
        // writes them all.
        DemandOperation(AppOperation.ManageAdministration);
        _isLoadingWhatsAppTemplates = true;
        WhatsAppGeneralTemplateFr = "Bonjour {candidate}, c'est {school}. Merci de nous contacter concernant votre dossier {dossier}.";
        WhatsAppGeneralTemplateAr = "السلام عليكم {candidate}، معكم {school}. يرجى التواصل معنا بخصوص ملفكم {dossier}.";
        WhatsAppDocumentsTemplateFr = "Bonjour {candidate}, merci de completer les pieces manquantes de votre dossier: {missingDocuments}.";
        WhatsAppDocumentsTemplateAr = "السلام عليكم {candidate}، يرجى إكمال الوثائق الناقصة: {missingDocuments}.";
        WhatsAppPaymentTemplateFr = "Bonjour {candidate}, merci de passer a {school} pour regulariser votre paiement. Reste a payer: {remainingAmount}.";
        WhatsAppPaymentTemplateAr = "السلام عليكم {candidate}، يرجى التقدم إلى {school} لتسوية الدفع. الباقي: {remainingAmount}.";
        WhatsAppExamAppointmentTemplateFr = "Bonjour {candidate}, votre examen de {examType} est prévu le {examDate} à {examTime}, au centre {examCenter}, {examWilaya}.\nLocalisation Google Maps : {examMapLink}\nMerci de vous présenter en avance avec votre convocation et une pièce d’identité. — {school}";
        WhatsAppExamAppointmentTemplateAr = "السلام عليكم {candidate}، نعلمكم أن امتحان {examType} مبرمج يوم {examDate} على الساعة {examTime}، في مركز {examCenter}، {examWilaya}.\nرابط الموقع على خرائط Google: {examMapLink}\nيرجى الحضور مسبقاً مع الاستدعاء ووثيقة الهوية. — {school}";
        WhatsAppUrgentTemplateFr = "Bonjour {candidate}, c'est {school}. Merci de nous contacter rapidement concernant votre dossier {dossier}.";
        WhatsAppUrgentTemplateAr = "السلام عليكم {candidate}، معكم {school}. يرجى التواصل معنا في أقرب وقت بخصوص ملفكم {dossier}.";
        _isLoadingWhatsAppTemplates = false;
        SaveWhatsAppTemplates();
    }

    [RelayCommand]
    private async Task LoadUserAccountsAsync()
    {
        // Without administrator read access, the list and selection are cleared and a denial
        // status is shown instead of querying.
        if (!TryDemandAdministratorReadAccess())
        {
            UserAccounts = [];
            SelectedUserAccount = null;
            UserPermissionsStatus = Language["PermissionDenied"];
            return;
        }

        IsUserPermissionsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // Administrators sort first because the descending key puts true before false, and
            // ties are ordered by full name; AsNoTracking fits a read-only list.
            var users = await db.Users
                .AsNoTracking()
                .OrderByDescending(user => user.Role == Role.Admin)
                .ThenBy(user => user.FullName)
                .ToListAsync()
                .ConfigureAwait(true);
            UserAccounts = new ObservableCollection<UserPermissionItem>(
                users.Select(user => UserPermissionItem.FromUser(user, CurrentUser.Id)));
            // SelectedUserAccount is read here before it is reassigned, so the old selection's Id
            // is looked up in the new list. If it is gone, the first account is selected, and an
            // empty list gives null.
            SelectedUserAccount = UserAccounts.FirstOrDefault(user => user.Id == SelectedUserAccount?.Id)
                ?? UserAccounts.FirstOrDefault();
            UserPermissionsStatus = $"{UserAccounts.Count} {Language["UserAccounts"].ToLowerInvariant()}";
        }
        finally
        {
            IsUserPermissionsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshPhoneManagementAsync()
    {
        // Each early exit records a refresh state and updates the status text.
        if (!TryDemandAdministratorReadAccess())
        {
            ClearPhoneManagementData();
            _phoneManagementRefreshState = PhoneManagementRefreshState.PermissionDenied;
            UpdatePhoneManagementStatusText();
            return;
        }

        // When CanReplaceUserAccountList is false, the refresh stops before LoadUserAccountsAsync
        // can replace UserAccounts and records PendingUserChanges.
        if (!CanReplaceUserAccountList)
        {
            _phoneManagementRefreshState = PhoneManagementRefreshState.PendingUserChanges;
            UpdatePhoneManagementStatusText();
            return;
        }

        // WaitAsync(0) tries the gate without waiting, so a call made during a running refresh
        // returns silently. Release in finally runs only for calls that took the gate, because all
        // earlier returns happen before the try.
        if (!await _phoneManagementRefreshGate.WaitAsync(0).ConfigureAwait(true))
        {
            return;
        }

        IsPhoneManagementBusy = true;
        _phoneManagementRefreshState = PhoneManagementRefreshState.Loading;
        UpdatePhoneManagementStatusText();
        try
        {
            await LoadUserAccountsAsync().ConfigureAwait(true);
            // Rebuilding here gives the newly loaded account items phone counts from the member
            // data already held, before the service call completes.
            RebuildPhoneManagementProjection();
            var snapshot = await MobileTeamAccessService.ListAsync().ConfigureAwait(true);
            // An unavailable endpoint leaves the previous members and
            // HasSuccessfulPhoneManagementSnapshot unchanged.
            if (!snapshot.EndpointAvailable)
            {
                IsPhoneManagementEndpointAvailable = false;
                _phoneManagementRefreshState = PhoneManagementRefreshState.Unavailable;
                UpdatePhoneManagementStatusText();
                return;
            }

            _phoneManagementMembers = snapshot.Members.ToArray();
            HasSuccessfulPhoneManagementSnapshot = true;
            IsPhoneManagementEndpointAvailable = true;
            _phoneManagementRefreshState = PhoneManagementRefreshState.Ready;
            // Rebuilding again applies the new members to the accounts.
            RebuildPhoneManagementProjection();
            UpdatePhoneManagementStatusText();
        }
        catch
        {
            // Any exception, including one from LoadUserAccountsAsync or the service call, marks
            // the endpoint unavailable.
            IsPhoneManagementEndpointAvailable = false;
            _phoneManagementRefreshState = PhoneManagementRefreshState.Unavailable;
            UpdatePhoneManagementStatusText();
        }
        finally
        {
            IsPhoneManagementBusy = false;
            _phoneManagementRefreshGate.Release();
        }
    }

    /// <summary>
    /// For each account, counts the devices of its resolved member. The authorized count includes
    /// only Active devices, and the associated count includes every device that is not Revoked. For
    /// example, devices Active, Active, Revoked and one in any other state give 2 authorized and 3
    /// associated; an account with no member gets 0 for both. The selected-account projection is
    /// rebuilt afterwards.
    /// </summary>
    private void RebuildPhoneManagementProjection()
    {
        foreach (var user in UserAccounts)
        {
            var member = ResolvePhoneManagementMember(user);
            // This flag reflects whether any snapshot has succeeded, not whether this particular
            // user was found in it.
            user.IsPhoneAssociationKnown = HasSuccessfulPhoneManagementSnapshot;
            user.AuthorizedPhoneCount = member?.Devices.Count(device => MobileAccessPresentationPolicy.ResolveLifecycle(device) == MobileAccessDeviceLifecycle.Active) ?? 0;
            user.AssociatedPhoneCount = member?.Devices.Count(device => MobileAccessPresentationPolicy.ResolveLifecycle(device) != MobileAccessDeviceLifecycle.Revoked) ?? 0;
        }

        RebuildSelectedPhoneProjection();
    }
}
