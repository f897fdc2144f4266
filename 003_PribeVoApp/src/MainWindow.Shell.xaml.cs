/*
 * Switches the main window between a borderless login surface and a maximized, resizable shell,
 * and keeps the window's minimum size in step with the shell's display scale. It rearranges the
 * permissions workspace into stacked or side-by-side columns, and drives the settings hub:
 * searching it, moving between detail sections and animating them in. It tracks one ShellViewModel
 * at a time through _observedShell, moving its event subscriptions when the shell changes and
 * removing them in OnClosed. It also runs a dispatcher timer that reloads the dashboard and shows
 * a popup of failed or pending alerts, with _isCheckingUrgentAlerts guarding against overlapping
 * checks.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.App.Views;
using PribeVo.Core;

namespace PribeVo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resetting to Normal first starts both branches from a known state, so the later Maximized
    /// assignment or the explicit work-area bounds are applied to a restored window rather than to
    /// one that is still maximized or minimized.
    /// </summary>
    private void ApplyWindowMode(bool authenticated)
    {
        WindowState = WindowState.Normal;
        if (authenticated && DataContext is MainViewModel { Shell: { } shell })
        {
            // The scale is refreshed before ApplyAdaptiveMinimumSize, which reads
            // EffectiveDisplayScale to size the minimum bounds.
            shell.RefreshAutomaticDisplayScale();
        }
        ApplyAdaptiveMinimumSize(authenticated);

        if (authenticated)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = WindowState.Maximized;
            return;
        }

        // The login surface has no chrome and cannot be resized. It covers the work area, which
        // excludes the taskbar, instead of the whole screen.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Left;
        Top = workArea.Top;
        Width = workArea.Width;
        Height = workArea.Height;
    }

    /// <summary>
    /// Minimum size is the preferred size for the current mode multiplied by the content scale,
    /// then capped at the work area. For example, a preferred width of 1000 at scale 1.25 asks for
    /// 1250, but a 1200-wide work area limits MinWidth to 1200.
    /// </summary>
    private void ApplyAdaptiveMinimumSize(bool authenticated)
    {
        var workArea = SystemParameters.WorkArea;
        var preferredWidth = authenticated
            ? PreferredShellMinimumWidth
            : PreferredLoginMinimumWidth;
        var preferredHeight = authenticated
            ? PreferredShellMinimumHeight
            : PreferredLoginMinimumHeight;
        // The login surface is never scaled, so its minimums use a factor of 1.
        var contentScale = authenticated && DataContext is MainViewModel { Shell: { } shell }
            ? shell.EffectiveDisplayScale
            : 1d;

        MinWidth = Math.Min(preferredWidth * contentScale, workArea.Width);
        MinHeight = Math.Min(preferredHeight * contentScale, workArea.Height);
    }

    /// <summary>
    /// The column and row layout is rebuilt only when the width crosses
    /// PermissionsCompactWorkspaceWidth, which _isPermissionsCompactLayout tracks. The compact
    /// accounts-row height is recomputed on every size change, because it depends on the current
    /// height.
    /// </summary>
    private void PermissionsWorkspaceGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var compactLayout = e.NewSize.Width < PermissionsCompactWorkspaceWidth;
        if (_isPermissionsCompactLayout != compactLayout)
        {
            _isPermissionsCompactLayout = compactLayout;
            if (compactLayout)
            {
                // Compact mode stacks the accounts panel in row 0 above the details panel in row
                // 2, all in column 0, and collapses the gap and details columns to zero width.
                PermissionsAccountsColumn.MinWidth = 0;
                PermissionsAccountsColumn.Width = new GridLength(1, GridUnitType.Star);
                PermissionsColumnGap.Width = new GridLength(0);
                PermissionsDetailsColumn.MinWidth = 0;
                PermissionsDetailsColumn.Width = new GridLength(0);
                Grid.SetRow(PermissionsAccountsPanel, 0);
                Grid.SetColumn(PermissionsAccountsPanel, 0);
                Grid.SetRow(PermissionsDetailsPanel, 2);
                Grid.SetColumn(PermissionsDetailsPanel, 0);
                PermissionsVerticalGapRow.Height = new GridLength(12);
                PermissionsDetailsRow.Height = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                // Wide mode puts accounts and details side by side in a 2:3 star ratio with an 18
                // px gap, and sets minimum widths of 240 and 340.
                PermissionsAccountsColumn.MinWidth = 240;
                PermissionsAccountsColumn.Width = new GridLength(2, GridUnitType.Star);
                PermissionsColumnGap.Width = new GridLength(18);
                PermissionsDetailsColumn.MinWidth = 340;
                PermissionsDetailsColumn.Width = new GridLength(3, GridUnitType.Star);
                Grid.SetRow(PermissionsAccountsPanel, 0);
                Grid.SetColumn(PermissionsAccountsPanel, 0);
                Grid.SetRow(PermissionsDetailsPanel, 0);
                Grid.SetColumn(PermissionsDetailsPanel, 2);
                // The accounts row is returned to star height because compact mode sets it to a
                // fixed pixel height.
                PermissionsAccountsRow.Height = new GridLength(1, GridUnitType.Star);
                PermissionsVerticalGapRow.Height = new GridLength(0);
                PermissionsDetailsRow.Height = new GridLength(0);
            }
        }

        if (compactLayout)
        {
            // The directory takes 32% of the height, kept between 132 and 190 px. A height of 500
            // gives 160, 300 gives 96 raised to 132, and 800 gives 256 lowered to 190.
            var directoryHeight = Math.Clamp(e.NewSize.Height * 0.32, 132, 190);
            PermissionsAccountsRow.Height = new GridLength(directoryHeight);
        }
    }

    private void LoginWindow_Minimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void LoginWindow_Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Reads the system client-area animation setting on each call, so a change to that setting
    /// applies to the next animation.
    /// </summary>
    private static bool AnimationsEnabled => SystemParameters.ClientAreaAnimation;

    private void SettingsSection_Click(object sender, RoutedEventArgs e)
    {
        // The section key comes from the button's CommandParameter. A button whose parameter is
        // not a string is ignored.
        if (sender is Button { CommandParameter: string sectionKey })
        {
            ShowSettingsSection(sectionKey, true);
        }
    }

    private void SettingsBack_Click(object sender, RoutedEventArgs e)
    {
        ShowSettingsSection("hub", true);
    }

    private void SettingsSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards against the handler running before these named elements are connected.
        if (SettingsSearchWatermark is null || SettingsHubChoices is null)
        {
            return;
        }

        var query = SettingsSearchBox.Text.Trim();
        SettingsSearchWatermark.Visibility = query.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        var visibleCount = 0;
        var choices = new[]
        {
            SettingsInterfaceHubButton,
            SettingsOcrHubButton,
            SettingsMobileHubButton,
            SettingsNotificationsHubButton,
            SettingsDataHubButton,
            SettingsAdvancedHubButton
        };
        foreach (Button choice in choices)
        {
            // Each hub button is matched on its Tag and its automation name together, as a
            // case-insensitive substring under the current culture, so a word found in either one
            // keeps the button visible.
            var text = string.Concat(choice.Tag, " ", AutomationProperties.GetName(choice));
            var visible = query.Length == 0 || text.Contains(query, StringComparison.CurrentCultureIgnoreCase);
            choice.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible)
            {
                visibleCount++;
            }
        }
        // The empty-state message appears only when the query hides every hub button.
        SettingsSearchEmptyState.Visibility = visibleCount == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Records the active section, which OnLanguageChanged reads later. It then hides every detail
    /// surface before revealing only the ones this key needs, so nothing from the previous section
    /// stays visible.
    /// </summary>
    private void ShowSettingsSection(string sectionKey, bool animate)
    {
        if (SettingsHubPanel is null || SettingsDetailHeader is null)
        {
            return;
        }

        _activeSettingsSection = sectionKey;
        // Only "hub" is compared case-insensitively. The switch below matches the other keys
        // exactly.
        var showHub = string.Equals(sectionKey, "hub", StringComparison.OrdinalIgnoreCase);
        SettingsHubPanel.Visibility = showHub ? Visibility.Visible : Visibility.Collapsed;
        SettingsDetailHeader.Visibility = showHub ? Visibility.Collapsed : Visibility.Visible;
        SettingsMobileSection.Visibility = Visibility.Collapsed;
        SettingsPreferenceGrid.Visibility = Visibility.Collapsed;
        SettingsDataSeparator.Visibility = Visibility.Collapsed;
        SettingsDatabaseSection.Visibility = Visibility.Collapsed;

        if (showHub)
        {
            // Moves focus to the search box when the hub is shown, so the user can type a filter
            // straight away.
            SettingsSearchBox.Focus();
            if (animate)
            {
                AnimateSettingsSurface(SettingsHubPanel);
            }
            return;
        }

        // The header is updated before the switch, so its title and description match the section
        // being opened.
        UpdateSettingsDetailHeader(sectionKey);
        // Defaults to the header. Each case replaces it with the surface that animates in
        // alongside the header.
        FrameworkElement sectionElement = SettingsDetailHeader;
        switch (sectionKey)
        {
            case "interface":
                ConfigurePreferenceLayout(showInterface: true, showOcr: false, showNotifications: false);
                sectionElement = SettingsPreferenceGrid;
                break;
            case "ocr":
                ConfigurePreferenceLayout(showInterface: false, showOcr: true, showNotifications: false);
                sectionElement = SettingsPreferenceGrid;
                break;
            case "mobile":
                SettingsMobileSection.Visibility = Visibility.Visible;
                sectionElement = SettingsMobileSection;
                break;
            case "notifications":
                ConfigurePreferenceLayout(showInterface: false, showOcr: false, showNotifications: true);
                sectionElement = SettingsPreferenceGrid;
                break;
            case "data":
                ConfigureDatabaseLayout(isAdvanced: false);
                sectionElement = SettingsDatabaseSection;
                break;
            case "advanced":
                ConfigureDatabaseLayout(isAdvanced: true);
                sectionElement = SettingsDatabaseSection;
                break;
            default:
                // Any unrecognized key reopens the hub. That call returns through the hub branch,
                // so the recursion goes only one level deep.
                ShowSettingsSection("hub", animate);
                return;
        }

        if (animate)
        {
            AnimateSettingsSurface(SettingsDetailHeader);
            AnimateSettingsSurface(sectionElement);
        }
    }

    /// <summary>
    /// Interface, OCR and notifications share SettingsPreferenceGrid. Both panels are set to column
    /// 0 with a span of 3, so whichever one is visible fills the full width. The display-scale
    /// container is always visible, but its header, picker and shortcut appear only for the
    /// interface section.
    /// </summary>
    private void ConfigurePreferenceLayout(bool showInterface, bool showOcr, bool showNotifications)
    {
        SettingsPreferenceGrid.Visibility = Visibility.Visible;
        SettingsPrimaryColumn.Visibility = showInterface || showOcr ? Visibility.Visible : Visibility.Collapsed;
        SettingsNotificationsSection.Visibility = showNotifications ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(SettingsPrimaryColumn, 0);
        Grid.SetColumnSpan(SettingsPrimaryColumn, 3);
        Grid.SetColumn(SettingsNotificationsSection, 0);
        Grid.SetColumnSpan(SettingsNotificationsSection, 3);

        SettingsLanguageHeading.Visibility = showInterface ? Visibility.Visible : Visibility.Collapsed;
        SettingsLanguageButtons.Visibility = showInterface ? Visibility.Visible : Visibility.Collapsed;
        SettingsDisplayScaleSection.Visibility = Visibility.Visible;
        SettingsDisplayHeader.Visibility = showInterface ? Visibility.Visible : Visibility.Collapsed;
        SettingsDisplayScalePicker.Visibility = showInterface ? Visibility.Visible : Visibility.Collapsed;
        SettingsDisplayScaleShortcut.Visibility = showInterface ? Visibility.Visible : Visibility.Collapsed;

        // The OCR separator appears only when both interface and OCR are shown. The callers in
        // this file pass a single true flag, so the separator stays collapsed for them.
        SettingsOcrSeparator.Visibility = showInterface && showOcr ? Visibility.Visible : Visibility.Collapsed;
        SettingsOcrSection.Visibility = showOcr ? Visibility.Visible : Visibility.Collapsed;
        SettingsOcrModePicker.Visibility = showOcr ? Visibility.Visible : Visibility.Collapsed;
        SettingsOcrActions.Visibility = showOcr ? Visibility.Visible : Visibility.Collapsed;
        SettingsOcrPrivacy.Visibility = showOcr ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// "data" shows auto-backup and the backup button, while "advanced" shows the database location
    /// and the restore button. Health and actions are visible in both. Each button spans all three
    /// columns, so the one that is visible fills the row.
    /// </summary>
    private void ConfigureDatabaseLayout(bool isAdvanced)
    {
        SettingsDataSeparator.Visibility = Visibility.Visible;
        SettingsDatabaseSection.Visibility = Visibility.Visible;
        SettingsDatabaseLocation.Visibility = isAdvanced ? Visibility.Visible : Visibility.Collapsed;
        SettingsAutoBackup.Visibility = isAdvanced ? Visibility.Collapsed : Visibility.Visible;
        SettingsDatabaseHealth.Visibility = Visibility.Visible;
        SettingsDatabaseActions.Visibility = Visibility.Visible;
        SettingsBackupButton.Visibility = isAdvanced ? Visibility.Collapsed : Visibility.Visible;
        SettingsRestoreButton.Visibility = isAdvanced ? Visibility.Visible : Visibility.Collapsed;

        Grid.SetColumn(SettingsBackupButton, 0);
        Grid.SetColumnSpan(SettingsBackupButton, 3);
        Grid.SetColumn(SettingsRestoreButton, 0);
        Grid.SetColumnSpan(SettingsRestoreButton, 3);
    }

    /// <summary>
    /// Maps the section key to a pair of localization keys, with a generic settings title and
    /// description as the fallback. Without a MainViewModel the header is left unchanged.
    /// </summary>
    private void UpdateSettingsDetailHeader(string sectionKey)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        var language = viewModel.Language;
        var (groupKey, descriptionKey) = sectionKey switch
        {
            "interface" => ("SettingsInterfaceGroup", "SettingsInterfaceDescription"),
            "ocr" => ("SettingsDocumentsGroup", "SettingsDocumentsDescription"),
            "mobile" => ("SettingsMobileGroup", "SettingsMobileDescription"),
            "notifications" => ("SettingsNotificationsGroup", "SettingsNotificationsDescription"),
            "data" => ("SettingsBackupsGroup", "SettingsBackupsDescription"),
            "advanced" => ("SettingsAdvancedGroup", "SettingsAdvancedDescription"),
            _ => ("SettingsTitle", "SettingsDescription")
        };
        SettingsDetailTitle.Text = language[groupKey];
        SettingsDetailDescription.Text = language[descriptionKey];
        // In right-to-left languages the back arrow points forward, so it still points toward the
        // start of the reading direction.
        SettingsBackIcon.Kind = language.IsRightToLeft ? PackIconKind.ArrowForward : PackIconKind.ArrowBack;
    }

    /// <summary>
    /// Fades the element in over 170 ms while sliding it up 10 px over 210 ms, both with ease-out.
    /// When system animations are off, the element is set straight to full opacity and an identity
    /// transform.
    /// </summary>
    private static void AnimateSettingsSurface(FrameworkElement element)
    {
        if (!AnimationsEnabled)
        {
            element.Opacity = 1;
            element.RenderTransform = Transform.Identity;
            return;
        }

        // A new transform is created on each call, so a slide still running on an earlier
        // transform does not carry into this one.
        var translate = new TranslateTransform(0, 10);
        element.RenderTransform = translate;
        element.Opacity = 0;
        element.BeginAnimation(
            OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        translate.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(210))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
    }

    /// <summary>
    /// Transfers are observed before anything else, even when the shell is unchanged. A null shell
    /// tears down the popup state and the subscriptions. A different shell moves all three
    /// subscriptions from the old shell to the new one and seeds the mobile-capture state.
    /// </summary>
    private void ObserveShell(ShellViewModel? shell)
    {
        ObserveTransfers(shell);
        if (shell is null)
        {
            CloseActiveEntityContextMenu();
            StopUrgentAlertTimer();
            if (_observedShell is not null)
            {
                _observedShell.PropertyChanged -= OnShellPropertyChanged;
                _observedShell.MobileDocumentCaptureService.InboxChanged -= OnMobileDocumentCaptureInboxChanged;
                _observedShell.TemporaryCredentialIssued -= OnTemporaryCredentialIssued;
            }

            _observedShell = null;
            _lastMobileDocumentCaptureCount = 0;
            HideMobileDocumentCaptureToast();
            return;
        }

        // Returning for the same instance prevents attaching each handler a second time.
        if (ReferenceEquals(shell, _observedShell))
        {
            return;
        }

        if (_observedShell is not null)
        {
            _observedShell.PropertyChanged -= OnShellPropertyChanged;
            _observedShell.MobileDocumentCaptureService.InboxChanged -= OnMobileDocumentCaptureInboxChanged;
            _observedShell.TemporaryCredentialIssued -= OnTemporaryCredentialIssued;
        }

        _observedShell = shell;
        _observedShell.PropertyChanged += OnShellPropertyChanged;
        _observedShell.MobileDocumentCaptureService.InboxChanged += OnMobileDocumentCaptureInboxChanged;
        _observedShell.TemporaryCredentialIssued += OnTemporaryCredentialIssued;
        ApplyStudentFinancialColumnAccess(shell);

        // The current pending count becomes the baseline and is mirrored into the action center,
        // and the toast appears at once if documents are already waiting.
        _lastMobileDocumentCaptureCount = shell.MobileDocumentCaptureService.PendingCount;
        shell.ActionCenter.PendingPhoneDocumentCount = _lastMobileDocumentCaptureCount;
        if (_lastMobileDocumentCaptureCount > 0)
        {
            ShowMobileDocumentCaptureToast();
        }
        StartUrgentAlertTimer(shell);

        // Queued on the dispatcher instead of being awaited, so ObserveShell returns at once.
        // isStartup adds a 1.8 s delay before the check.
        _ = Dispatcher.InvokeAsync(() => CheckUrgentAlertsAndShowToastAsync(isStartup: true));
    }

    /// <summary>
    /// Marshals to the UI thread with a blocking Invoke and re-enters itself. The
    /// temporary-password toggle is cleared before the modal credential dialog opens, and the
    /// dialog is owned by this window.
    /// </summary>
    private void OnTemporaryCredentialIssued(object? sender, TemporaryCredentialIssuedEventArgs credential)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => OnTemporaryCredentialIssued(sender, credential));
            return;
        }

        TemporaryPasswordVisibilityToggle.IsChecked = false;
        if (sender is not ShellViewModel shell)
        {
            return;
        }

        var window = new TemporaryCredentialWindow(shell.Language, credential)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void OnShellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A module change closes any context menu, syncs navigation and resizes the table.
        // Settings and administration content is shown at Loaded priority, so it runs after the
        // new module has been laid out.
        if (e.PropertyName is nameof(ShellViewModel.CurrentModuleKey) or nameof(ShellViewModel.SelectedModule))
        {
            if (sender is ShellViewModel shell)
            {
                CloseActiveEntityContextMenu();
                SyncNavigationSelection(shell);
                ResizeVisibleTableAfterLayout();
                if (shell.IsSettingsSelected)
                {
                    _ = Dispatcher.InvokeAsync(
                        () => ShowSettingsSection("hub", animate: false),
                        System.Windows.Threading.DispatcherPriority.Loaded);
                }
                else if (shell.IsAdministrationSelected)
                {
                    _ = Dispatcher.InvokeAsync(
                        () => AnimateSettingsSurface(AdministrationHubContent),
                        System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }

            return;
        }

        // Either setting change rebuilds the timer, because the enabled flag and the interval are
        // read only when the timer starts.
        if (e.PropertyName is nameof(ShellViewModel.UrgentAlertPopupEnabled)
            or nameof(ShellViewModel.UrgentAlertCheckIntervalMinutes))
        {
            if (sender is ShellViewModel shell)
            {
                StartUrgentAlertTimer(shell);
            }

            return;
        }

        // The minimum size is updated at once, while the table resize waits for layout at the new
        // scale.
        if (e.PropertyName == nameof(ShellViewModel.EffectiveDisplayScale))
        {
            ApplyAdaptiveMinimumSize(authenticated: true);
            _ = Dispatcher.InvokeAsync(
                ResizeVisibleTableAfterLayout,
                System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        // This branch does not return. SelectedUserAccount matches none of the permission names
        // below, so nothing more happens for it.
        if (e.PropertyName == nameof(ShellViewModel.SelectedUserAccount))
        {
            TemporaryPasswordVisibilityToggle.IsChecked = false;
        }

        // When any access right changes, every owned window is closed, so no dialog stays open
        // under the old rights. The list is copied with ToArray first, because closing a window
        // removes it from OwnedWindows.
        if (e.PropertyName is nameof(ShellViewModel.IsAdmin)
            or nameof(ShellViewModel.CanAccessApplication)
            or nameof(ShellViewModel.CanEditRecords)
            or nameof(ShellViewModel.CanViewBackups)
            or nameof(ShellViewModel.CanExportRecords)
            or nameof(ShellViewModel.CanDeleteRecords)
            or nameof(ShellViewModel.CanManageBackups)
            or nameof(ShellViewModel.CanManagePayments)
            or nameof(ShellViewModel.CanManageExpenses)
            or nameof(ShellViewModel.CanManageAdministration)
            or nameof(ShellViewModel.CanViewAuditLog))
        {
            CloseActiveEntityContextMenu();
            foreach (var window in OwnedWindows.Cast<Window>().ToArray())
            {
                window.Close();
            }

            if (sender is ShellViewModel accessChangedShell)
            {
                ApplyStudentFinancialColumnAccess(accessChangedShell);
            }
        }
    }

    /// <summary>
    /// Any existing timer is always stopped first. When popups are disabled, no timer remains.
    /// </summary>
    private void StartUrgentAlertTimer(ShellViewModel shell)
    {
        StopUrgentAlertTimer();

        if (!shell.UrgentAlertPopupEnabled)
        {
            return;
        }

        _urgentAlertTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(Math.Clamp(shell.UrgentAlertCheckIntervalMinutes, 1, 1440))
        };
        _urgentAlertTimer.Tick += async (_, _) => await CheckUrgentAlertsAndShowToastAsync();
        _urgentAlertTimer.Start();
    }

    private void StopUrgentAlertTimer()
    {
        if (_urgentAlertTimer is null)
        {
            return;
        }

        _urgentAlertTimer.Stop();
        _urgentAlertTimer = null;
    }

    /// <summary>
    /// Returns early when a check is already running, when there is no shell, when popups are off,
    /// or when the preference service suppresses alerts. The shell is read from _observedShell at
    /// call time, so a timer tick after a shell swap uses the new shell.
    /// </summary>
    private async Task CheckUrgentAlertsAndShowToastAsync(bool isStartup = false)
    {
        if (_isCheckingUrgentAlerts)
        {
            return;
        }

        var shell = _observedShell;
        if (shell is null || !shell.UrgentAlertPopupEnabled)
        {
            return;
        }

        if (StartupAlertPreferenceService.IsSuppressed())
        {
            return;
        }

        if (isStartup)
        {
            await Task.Delay(1800);
        }

        _isCheckingUrgentAlerts = true;
        try
        {
            await shell.Dashboard.LoadAsync();

            // Only alerts whose status is "Echoue" or "En attente" count, and at most the first
            // five are shown.
            var urgentAlerts = shell.Dashboard.AlertItems
                .Where(alert => alert.Status is "Echoue" or "En attente")
                .Take(5)
                .ToList();

            if (urgentAlerts.Count == 0)
            {
                return;
            }

            // Any popup already open is closed first, so only one popup is shown at a time. Its
            // Closed handler clears the field, and the new popup is assigned after that.
            _activeAlertPopup?.Close();
            _activeAlertPopup = new AlertPopupWindow(shell.Language, urgentAlerts)
            {
                Owner = this,
                AlertSelectedCallback = async alert => await OpenAlertItemFromPopupAsync(shell, alert),
                ViewAllCallback = async () =>
                {
                    await NavigateToModuleAndSelectIdAsync(shell, ShellViewModel.DashboardModuleKey, "unknown");
                },
                RemindLaterCallback = () =>
                {
                    StartupAlertPreferenceService.RemindLater();
                    return Task.CompletedTask;
                },
                HideTodayCallback = () =>
                {
                    StartupAlertPreferenceService.HideForToday();
                    return Task.CompletedTask;
                }
            };
            // Clearing the field on close means the next check does not try to close a window that
            // is already gone.
            _activeAlertPopup.Closed += (_, _) => _activeAlertPopup = null;
            _activeAlertPopup.Show();
        }
        finally
        {
            // Resetting in finally keeps a failed dashboard load from blocking every later check.
            _isCheckingUrgentAlerts = false;
        }
    }

    /// <summary>
    /// Opens the clicked alert's target and then syncs navigation. Scrolling waits for Background
    /// priority, so the target's view has been laid out first. The event is marked handled only
    /// when both the item and the shell are available.
    /// </summary>
    private async void DashboardAlert_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DashboardAlertItem alert }
            && DataContext is MainViewModel { Shell: { } shell })
        {
            await shell.OpenAlertItemAsync(alert);
            SyncNavigationSelection(shell);
            await Dispatcher.InvokeAsync(() => ScrollSelectedAlertTargetIntoView(shell), System.Windows.Threading.DispatcherPriority.Background);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Removes every subscription this window made, including the process-wide PreProcessInput
    /// hook, which would otherwise keep a reference to the closed window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        ObserveTransfers(null);
        CloseActiveEntityContextMenu();
        _sessionLockTimer.Stop();
        _sessionLockTimer.Tick -= SessionLockTimer_Tick;
        InputManager.Current.PreProcessInput -= OnPreProcessInput;
        StopUrgentAlertTimer();
        if (_observedLogin is not null)
        {
            _observedLogin.RecoveryWindowRequested -= OpenAdminRecoveryWindow;
            _observedLogin.SignInFailed -= OnSignInFailed;
        }
        if (_observedShell is not null)
        {
            _observedShell.PropertyChanged -= OnShellPropertyChanged;
            _observedShell.MobileDocumentCaptureService.InboxChanged -= OnMobileDocumentCaptureInboxChanged;
            _observedShell.TemporaryCredentialIssued -= OnTemporaryCredentialIssued;
        }
        base.OnClosed(e);
    }

    /// <summary>
    /// The hub has no detail header, so only a detail section needs its title and description
    /// reloaded in the new language.
    /// </summary>
    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (DataContext is MainViewModel && !string.Equals(_activeSettingsSection, "hub", StringComparison.OrdinalIgnoreCase))
        {
            UpdateSettingsDetailHeader(_activeSettingsSection);
        }
    }

    /// <summary>
    /// Loads the scale saved for this user and form key, converts it with ToScale, and attaches a
    /// scale controller to the dialog with that value.
    /// </summary>
    private static void ApplySavedFormDisplayScale(
        Window dialog,
        ShellViewModel shell,
        string formKey)
    {
        var persistedScale = FormDisplayScalePreferenceService.Load(
            shell.CurrentUser.Id,
            formKey);
        FormDisplayScaleController.Attach(
            dialog,
            FormDisplayScalePreferenceService.ToScale(persistedScale));
    }
}
