/*
 * Manages the phones linked to one local user account: QR pairing, per-device permissions, a
 * preferred phone, revoking one device or all access, and deleting the history of disconnected
 * devices. A refresh reads the user row from the database and lists remote members through the
 * access service. It then reconciles the user's stored member and preferred-session ids and
 * rebuilds the bound device rows. Each management action rereads the user and rechecks
 * administrator access before every remote call, then refreshes again. The fields _user, _member,
 * _devices, _busy and _endpointAvailable are shared by all handlers and drive which buttons are
 * enabled. Identity mismatches surface as MobileTeamAccessException with code identity_conflict,
 * which clears the member and device list.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.Views;

public partial class MobileAccessWindow : Window
{
    /// <summary>
    /// Passed as the pairing-only scope set to both CreateAsync and RenewPairingAsync, so every QR
    /// challenge carries this single scope in that slot; the device's real rights are chosen
    /// afterwards in the permission dialog.
    /// </summary>
    private static readonly IReadOnlyList<string> PairingOnlyScopes = ["device.setup.pending"];
    /// <summary>
    /// Primary key of the local user row. Every database read filters on it, while PublicId is the
    /// value matched against a remote member's LocalUserReference.
    /// </summary>
    private readonly int _localUserId;
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly PribeVoMobileTeamAccessService _service;
    private readonly ILanguageService _language;
    /// <summary>
    /// Invoked first by DemandAdministratorManagementAccess. If it throws
    /// UnauthorizedAccessException the window treats the user as lacking rights; any other
    /// exception it throws reaches the caller's own catch block.
    /// </summary>
    private readonly Action _demandAdministratorAccess;
    /// <summary>
    /// Trimmed device id, or null when the argument was blank. When set, Window_Loaded opens that
    /// device's permission dialog once after the first refresh.
    /// </summary>
    private readonly string? _initialPermissionDeviceId;
    /// <summary>
    /// Admits at most one permission dialog per row and prompt key. TryBegin must succeed before a
    /// dialog opens, and End is paired with it in a finally block.
    /// </summary>
    private readonly MobilePermissionDialogCoordinator _permissionDialogs = new();
    /// <summary>
    /// Rows bound to DevicesList. RebuildDevices fills them from _member, and they are cleared
    /// whenever the member is dropped after a conflict, revocation or lost authorization.
    /// </summary>
    private readonly ObservableCollection<MobileDeviceRow> _devices = [];
    /// <summary>
    /// Untracked snapshot of the local user, replaced on every reload. PersistMappingAsync copies
    /// the saved mapping fields back into it so the snapshot matches the database without another
    /// read.
    /// </summary>
    private User? _user;
    /// <summary>
    /// Remote member currently matched to _user. Null means there is no active grant, the endpoint
    /// was unavailable, or state was cleared after a conflict or a failed administrator check.
    /// </summary>
    private MobileTeamMemberDescriptor? _member;
    /// <summary>
    /// Changed only through SetBusy. RefreshRemoteAsync and most click handlers return early while
    /// it is true, which keeps two remote operations from interleaving.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Last availability value given to UpdateState. SetBusy reuses it when re-enabling buttons,
    /// and the revoke and delete handlers read it after their refresh to decide whether to warn
    /// that the list could not be updated.
    /// </summary>
    private bool _endpointAvailable;
    /// <summary>
    /// Makes the initial permission prompt fire at most once, even if Loaded is raised again.
    /// </summary>
    private bool _initialPermissionPromptHandled;

    internal MobileAccessWindow(
        int localUserId,
        IAppDbContextFactory dbContextFactory,
        PribeVoMobileTeamAccessService service,
        ILanguageService language,
        Action demandAdministratorAccess,
        string? initialPermissionDeviceId = null)
    {
        InitializeComponent();
        _localUserId = localUserId;
        _dbContextFactory = dbContextFactory;
        _service = service;
        _language = language;
        _demandAdministratorAccess = demandAdministratorAccess;
        // A blank or whitespace id becomes null, so only a real id triggers the hidden-window
        // prompt path.
        _initialPermissionDeviceId = string.IsNullOrWhiteSpace(initialPermissionDeviceId)
            ? null
            : initialPermissionDeviceId.Trim();
        if (_initialPermissionDeviceId is not null)
        {
            // Keep the permission sheet as the visible confirmation rather
            // than flashing the background window first and then reopening it.
            Opacity = 0;
        }
        // The collection is bound once; later changes come from clearing and adding rows rather
        // than reassigning ItemsSource.
        DevicesList.ItemsSource = _devices;
        ApplyLanguage();
    }

    private bool IsArabic => _language.IsRightToLeft;
    private bool CanManagePhones => AppPermissionService.CanManageMobileAccess;

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The refresh has to finish first so that _devices contains the requested device before it
        // is looked up.
        await RefreshRemoteAsync();
        if (_initialPermissionDeviceId is null || _initialPermissionPromptHandled)
            return;

        _initialPermissionPromptHandled = true;
        // Device ids are compared case-insensitively here, as everywhere else in this window.
        var connectedDevice = _devices.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, _initialPermissionDeviceId, StringComparison.OrdinalIgnoreCase));

        // The device is absent if it is not linked to this member or the refresh failed; the
        // window is made visible and used normally.
        if (connectedDevice is null)
        {
            Opacity = 1;
            return;
        }

        // EditDevicePermissionsAsync returns true whenever the permission dialog was reached,
        // including when it was cancelled. In either case the window closes with DialogResult
        // true. False means a guard stopped the flow, so the hidden window is shown instead.
        if (await EditDevicePermissionsAsync(connectedDevice, $"initial:{_initialPermissionDeviceId}")
            && IsVisible)
        {
            DialogResult = true;
        }
        else if (IsVisible)
        {
            Opacity = 1;
        }
    }

    /// <summary>
    /// Returns false only when the user row no longer exists, after clearing the member and devices
    /// and disabling actions. Otherwise it fills the header and account texts from the fresh row
    /// and returns true.
    /// </summary>
    private async Task<bool> ReloadLocalIdentityAsync()
    {
        // Captured before the read. It is empty on the first load, so the identity-change check
        // below only applies to later reloads.
        var previousPublicId = _user?.PublicId.Trim() ?? string.Empty;
        await using var db = _dbContextFactory.CreateDbContext();
        _user = await db.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(candidate => candidate.Id == _localUserId);
        if (_user is null)
        {
            _member = null;
            _devices.Clear();
            UpdateState(false);
            SetStatus(IsArabic ? "تعذر العثور على الحساب المحلي." : "Le compte local est introuvable.", false);
            return false;
        }

        // A changed PublicId means the cached member and rows belonged to a different identity, so
        // they are dropped before anything is shown for the new one.
        if (!string.IsNullOrWhiteSpace(previousPublicId)
            && !string.Equals(previousPublicId, _user.PublicId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            _member = null;
            _devices.Clear();
        }

        UserNameText.Text = _user.FullName;
        UserInitials.Text = BuildInitials(_user.FullName);
        // Admin takes precedence over view-only; any other user gets the regular-user label.
        UserRoleText.Text = _user.Role == Role.Admin
            ? IsArabic ? "مسؤول التطبيق · وصول مخصص للهاتف" : "Administrateur PribeVo · accès mobile personnalisé"
            : _user.IsViewOnly
            ? IsArabic ? "مستخدم للعرض فقط · وصول آمن" : "Utilisateur en lecture seule · accès sécurisé"
            : IsArabic ? "مستخدم PribeVo · وصول مخصص" : "Utilisateur PribeVo · accès personnalisé";
        HeaderSubtitle.Text = IsArabic
            ? "الهواتف المرتبطة بحساب المستخدم: " + _user.FullName
            : "Téléphones rattachés au compte utilisateur : " + _user.FullName;
        PairingHint.Text = IsArabic
            ? "على هاتف " + _user.FullName + "، افتح PribeVo Mobile وامسح رمز QR للربط. بعد ذلك، اختر الهاتف من القائمة وحدد صلاحياته لتفعيل الوصول."
            : "Sur le téléphone de " + _user.FullName + ", scannez le QR dans PribeVo Mobile. Ensuite, choisissez ce téléphone dans la liste et définissez ses droits pour activer son accès.";
        AccountOwnershipText.Text = IsArabic
            ? "هذه الهواتف مرتبطة بحساب مستخدم PribeVo المحدد، وليست بملف مدرب السياقة."
            : "Ces téléphones appartiennent au compte PribeVo sélectionné, jamais à une fiche moniteur.";
        // The pairing panel follows CanManagePhones on every reload, so a change in rights is
        // reflected without reopening the window.
        AdminOnlyPairingPanel.Visibility = CanManagePhones ? Visibility.Visible : Visibility.Collapsed;
        UpdateScopePresentation();
        UpdateSummaryPresentation();
        return true;
    }

    /// <summary>
    /// Verifies both the local UI/session gate and the authenticated remote
    /// administrator package gate immediately before every management operation.
    /// </summary>
    private void DemandAdministratorManagementAccess()
    {
        // The callback runs before the local flag is read. EnsureAdministratorManagementAccess
        // turns the resulting exception into a false return, while PersistMappingAsync calls this
        // directly so a failure propagates and aborts the save.
        _demandAdministratorAccess();
        if (!CanManagePhones)
            throw new UnauthorizedAccessException(AdminManagementRequiredMessage());
    }

    /// <summary>
    /// Reloads the account, immediately verifies remote administrator access, and
    /// then (optionally) requires an active account. RefreshRemoteAsync uses the
    /// active=false mode to finish an unpair that was interrupted after the server
    /// revocation committed. Every create/update operation still requires an
    /// active account before it can issue a command.
    /// </summary>
    private async Task<User?> ReloadAuthorizedTargetAsync(bool requireActive)
    {
        // Access is checked before the database read and again after it, because the read is
        // awaited and rights can change in between. A failed check also clears remote state and
        // sets the status.
        try
        {
            if (!EnsureAdministratorManagementAccess())
                return null;

            if (!await ReloadLocalIdentityAsync())
                return null;
            if (!EnsureAdministratorManagementAccess())
                return null;
            // A null user compares as not active, so requireActive also rejects a user that
            // vanished.
            if (requireActive && _user?.IsActive != true)
            {
                SetStatus(IsArabic
                    ? "فعّل حساب المستخدم قبل إدارة وصول هاتفه."
                    : "Activez le compte utilisateur avant de gérer son accès mobile.", false);
                return null;
            }

            return _user;
        }
        catch (Exception exception)
        {
            // Any failure, including a database error, becomes a warning status and a null result,
            // so callers only need to test for null.
            SetStatus(FriendlyError(exception), false);
            return null;
        }
    }

    /// <summary>
    /// Loads and reconciles everything shown: it reloads the user, lists remote members, and
    /// revokes the member of an inactive user or resyncs the role and scopes of an active one. It
    /// then fixes the stored mapping and rebuilds the rows. Action handlers that already hold _busy
    /// must call it through RefreshRemoteAsyncAfterBusy.
    /// </summary>
    private async Task RefreshRemoteAsync()
    {
        // Skipped silently while busy, including when an action handler calls it directly without
        // releasing _busy.
        if (_busy) return;
        SetBusy(true);
        try
        {
            var user = await ReloadAuthorizedTargetAsync(requireActive: false);
            if (user is null)
                return;

            SetStatus(IsArabic ? "جارٍ التحقق من الوصول والأجهزة…" : "Vérification de l’accès et des appareils…");
            if (!EnsureAdministratorManagementAccess())
                return;
            // The snapshot carries both the endpoint availability flag and the member list used by
            // FindMember.
            var snapshot = await _service.ListAsync();
            // When the endpoint is unavailable only in-memory state is cleared and actions are
            // disabled; the database mapping is left as it is.
            if (!snapshot.EndpointAvailable)
            {
                _member = null;
                _devices.Clear();
                UpdateState(false);
                SetStatus(IsArabic ? "الوصول الجماعي للهاتف غير متاح حالياً. لم يتم تغيير أي إعداد محلي." : "L’accès mobile d’équipe est momentanément indisponible. Aucun réglage local n’a été modifié.", false);
                return;
            }

            // Re-read after the network round trip. Administrator rights, persisted
            // records, and ambiguous subject names can change while the request is in
            // flight; an action must not continue with the pre-request snapshot.
            user = await ReloadAuthorizedTargetAsync(requireActive: false);
            if (user is null)
                return;

            // FindMember throws identity_conflict when the user cannot be tied to exactly one
            // member; the catch below then clears the member and rows.
            _member = FindMember(snapshot.Members, user, out var grantDecision);
            if (_member is not null)
            {
                // A member that still exists for an inactive account is revoked remotely. Setting
                // grantDecision to NoActiveGrant then lets the mapping-cleanup step remove the
                // local ids.
                if (!user.IsActive)
                {
                    if (!EnsureAdministratorManagementAccess())
                        return;
                    await _service.RevokeMemberAsync(_member.Id);
                    _member = null;
                    grantDecision = MobileAccessRevocationDecision.NoActiveGrant;
                }
                else
                {
                    if (!EnsureAdministratorManagementAccess())
                        return;
                    // The member's role and scopes are recomputed from the freshly read user, so
                    // local role or payment-right changes reach the server on every refresh.
                    var permissionUpdate = await _service.SetMemberPermissionsAsync(
                        _member.Id,
                        MobileAccessScopePolicy.RoleForUser(user),
                        MobileAccessScopePolicy.ForUser(user));
                    _member = permissionUpdate.Member;
                }
            }

            // Missing and revoked desktop grants are both explicit terminal conditions:
            // remove the stale mapping even if inactive-account cleanup was interrupted
            // after the remote revocation committed.
            if (MobileAccessLifecyclePolicy.ShouldClearStaleLocalMapping(user, grantDecision))
            {
                // Both stored ids are cleared, including the preferred phone.
                await PersistMappingAsync(string.Empty, string.Empty);
            }
            else if (_member is not null &&
                !string.Equals(user.MobileTeamMemberId, _member.Id, StringComparison.OrdinalIgnoreCase))
            {
                // Adopt only the authoritative remote member mapping. Preserve the
                // selected phone.
                await PersistMappingAsync(_member.Id, user.PreferredMobileSessionId);
            }

            // Rows are rebuilt only after the mapping is settled, so the preferred marker reflects
            // the stored session id.
            RebuildDevices();
            UpdateState(true);
            // An inactive account still gets success styling because the refresh itself worked.
            if (!user.IsActive)
                SetStatus(IsArabic ? "الحساب غير نشط، وتم حظر وصول هواتفه." : "Le compte est inactif ; l’accès de ses téléphones est bloqué.", true);
            else
                SetStatus(_member is null
                    ? (IsArabic ? "الحساب غير مرتبط بعد. أنشئ رمز QR لبدء الربط." : "Ce compte n’est pas encore associé. Créez un QR pour commencer.")
                    : (IsArabic ? "الوصول مفعل. يمكنك إدارة الهواتف المصرح بها بأمان." : "Accès actif. Vous pouvez gérer les téléphones autorisés en toute sécurité."), true);
        }
        catch (Exception exception)
        {
            // Only an identity conflict drops the cached member and rows; other errors keep the
            // last rows visible but disable actions through UpdateState(false).
            if (exception is MobileTeamAccessException { Code: "identity_conflict" })
            {
                _member = null;
                _devices.Clear();
            }

            UpdateState(false);
            SetStatus(FriendlyError(exception), false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Creates or renews a QR pairing challenge for the selected user, shows the pairing dialog,
    /// and on success offers the permission dialog for the new phone. The user is reread before
    /// each remote step.
    /// </summary>
    private async void Pair_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        // Checked before SetBusy, so an inactive or unauthorized account leaves the buttons as
        // they were.
        var target = await ReloadAuthorizedTargetAsync(requireActive: true);
        if (target is null)
            return;

        SetBusy(true);
        SetStatus(IsArabic ? "جارٍ إنشاء رمز اقتران آمن…" : "Création d’un code d’association sécurisé…");
        try
        {
            // PublicId is the reference a member's LocalUserReference must match; without it no
            // returned member could be verified as this user's.
            if (string.IsNullOrWhiteSpace(target.PublicId))
                throw new MobileTeamAccessException("identity_conflict", IsArabic ? "لا يملك حساب المستخدم مرجعاً آمناً للوصول عبر الهاتف." : "Le compte utilisateur ne possède pas de référence mobile sûre.");
            // Device ids that existed before pairing. They are handed to the pairing dialog and
            // later used to spot the newly added device; the result is empty when there is no
            // member yet.
            var knownDeviceIds = _member?.Devices
                .Select(device => device.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToArray()
                ?? [];
            string? expectedMemberId = _member?.Id;
            // True when a member id was known at this point. It selects renewal of that member's
            // pairing instead of creating a new member.
            var expectedMemberMatchesTarget = !string.IsNullOrWhiteSpace(expectedMemberId);

            // Apply the safe administrator ceiling server-side before generating the
            // QR.
            if (expectedMemberMatchesTarget)
            {
                // Reread before changing the existing member, so the role and scopes pushed to the
                // server come from the current user row.
                target = await ReloadAuthorizedTargetAsync(requireActive: true);
                if (target is null)
                {
                    // The helper has already displayed the cross-account conflict state.
                    return;
                }

                // Throws identity_conflict if the cached member is disabled or no longer matches
                // this user's PublicId or stored member id.
                var member = RequireMemberForTarget(target);
                expectedMemberId = member.Id;
                var requestedScopes = MobileAccessScopePolicy.ForUser(target);
                if (!EnsureAdministratorManagementAccess())
                    return;
                var permissionUpdate = await _service.SetMemberPermissionsAsync(
                    member.Id,
                    MobileAccessScopePolicy.RoleForUser(target),
                    requestedScopes);
                _member = permissionUpdate.Member;
            }

            // Reread again after the permission update, because that round trip could overlap a
            // local change.
            target = await ReloadAuthorizedTargetAsync(requireActive: true);
            if (target is null)
                return;

            // Computed from the latest row; only the create path sends these scopes.
            var effectiveScopes = MobileAccessScopePolicy.ForUser(target);
            if (!EnsureAdministratorManagementAccess())
                return;

            MobilePairingChallenge challenge;
            // Renewal passes only the member id and the pairing-only scopes. Creation sends name,
            // PublicId, role, effective scopes and pairing-only scopes.
            if (expectedMemberMatchesTarget)
            {
                challenge = await _service.RenewPairingAsync(
                    RequireMemberForTarget(target).Id, PairingOnlyScopes);
            }
            else
            {
                challenge = await _service.CreateAsync(
                    target.FullName, target.PublicId,
                    MobileAccessScopePolicy.RoleForUser(target),
                    effectiveScopes, PairingOnlyScopes);
            }
            // The challenge is verified against the selected user before the mapping is saved or
            // any QR is shown; expectedMemberId is null on the create path.
            EnsurePairingMatchesSelectedUser(challenge, target, expectedMemberId);
            _member = challenge.Member;
            // The new member id is stored while the existing preferred phone is kept.
            await PersistMappingAsync(challenge.Member.Id, target.PreferredMobileSessionId);
            RebuildDevices();
            UpdateState(true);

            try
            {
                await AuditLogService.RecordAsync(_dbContextFactory,
                    "mobile_access_pairing_created", "system", target.FullName, target.Id);
            }
            catch
            {
                // Audit persistence must not turn a valid remote QR into an apparent
                // failed pairing.
            }

            // The dialog receives the pre-pairing device ids and the service, so it can tell when
            // a new phone has joined.
            var dialog = new MobilePairingWindow(challenge, target.FullName, knownDeviceIds, _service, _language)
            {
                Owner = this
            };
            // ShowDialog blocks until the dialog closes; only an explicit true counts as a
            // completed transfer.
            var transferCompleted = dialog.ShowDialog() == true;
            // This handler still holds _busy, so the refresh has to go through the helper that
            // releases and reacquires it.
            await RefreshRemoteAsyncAfterBusy();

            if (transferCompleted)
            {
                // Refresh the device summary immediately, but keep the action-specific
                // success acknowledgement visible after closing the pairing dialog.
                var connectedDevice = ResolveConnectedDeviceRow(
                    challenge.Member.Id,
                    knownDeviceIds,
                    dialog.ConnectedDeviceId);
                // The message depends on whether the new phone could be matched to a row; if not,
                // the user is told to pick it from the list.
                SetStatus(IsArabic
                    ? connectedDevice is null
                        ? "تم ربط الهاتف. اختره في قائمة الهواتف وحدد صلاحياته لتفعيل الوصول."
                        : "تم ربط الهاتف. حدد صلاحياته لتفعيل الوصول."
                    : connectedDevice is null
                        ? "Téléphone associé. Choisissez ses droits dans la liste des téléphones pour activer son accès."
                        : "Téléphone associé. Définissez maintenant ses droits pour activer son accès.", true);

                // The key uses the challenge's PairingId in D format (hyphenated GUID), so the
                // coordinator admits one automatic prompt per pairing.
                if (connectedDevice is not null)
                {
                    await EditDevicePermissionsAsync(
                        connectedDevice,
                        automaticPromptKey: $"pairing:{challenge.PairingId:D}");
                }
            }
            else
            {
                SetStatus(IsArabic ? "تم إغلاق نافذة الربط. أنشئ رمز QR جديداً عندما تكون مستعداً." : "La fenêtre d’association a été fermée. Créez un nouveau QR lorsque vous êtes prêt.");
            }
        }
        catch (Exception exception)
        {
            // Availability is kept as last recorded, so a failure in a later step does not mark
            // the endpoint as down.
            if (exception is MobileTeamAccessException { Code: "identity_conflict" })
            {
                _member = null;
                _devices.Clear();
            }

            UpdateState(_endpointAvailable);
            SetStatus(FriendlyError(exception), false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Refresh errors are reported inside RefreshRemoteAsync, so awaiting it in an async void
    /// handler does not leave an exception unhandled.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshRemoteAsync();

    /// <summary>
    /// The row comes from the clicked button's CommandParameter; any other sender, or a busy
    /// window, is ignored.
    /// </summary>
    private async void EditDevicePermissions_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy && sender is Button { CommandParameter: MobileDeviceRow row })
            await EditDevicePermissionsAsync(row);
    }

    /// <summary>
    /// Called off the UI thread, the work is marshalled through the Dispatcher. InvokeAsync yields
    /// a DispatcherOperation wrapping a Task&lt;bool&gt;, and Unwrap flattens it to one awaitable
    /// result.
    /// </summary>
    private Task<bool> EditDevicePermissionsAsync(MobileDeviceRow row, string? automaticPromptKey = null)
    {
        if (!Dispatcher.CheckAccess())
            return Dispatcher.InvokeAsync(() => EditDevicePermissionsOnUiThreadAsync(row, automaticPromptKey)).Task.Unwrap();

        return EditDevicePermissionsOnUiThreadAsync(row, automaticPromptKey);
    }

    /// <summary>
    /// Returns false when a guard stopped the flow before the dialog, and true once the dialog was
    /// shown, whatever happened after. Window_Loaded relies on this to decide whether to close.
    /// </summary>
    private async Task<bool> EditDevicePermissionsOnUiThreadAsync(
        MobileDeviceRow row,
        string? automaticPromptKey)
    {
        // The early return sits outside the try, so End runs only for rows whose TryBegin
        // succeeded.
        if (!IsLoaded
            || !IsVisible
            || !_permissionDialogs.TryBegin(row.Id, automaticPromptKey))
        {
            return false;
        }

        try
        {
            // With no member there is nothing to edit, so the flow stops before the dialog.
            var target = await ReloadAuthorizedTargetAsync(requireActive: true);
            if (target is null || _member is null)
                return false;
            // Confirms the row belongs to this user's member and is not revoked. On failure
            // TryRequireMemberForTarget has already cleared state and shown the error.
            var expectedMember = TryRequireMemberForTarget(target, row.Id);
            if (expectedMember is null)
                return false;

            // Checked again because the awaited reload may have let the window close.
            if (!IsLoaded || !IsVisible)
                return false;

            // The dialog starts from the row's current scopes.
            var dialog = new MobilePermissionWindow(target, row.Scopes, row.Label, _language)
            {
                Owner = this
            };
            // Cancelling changes nothing and still returns true, because the dialog was shown.
            if (dialog.ShowDialog() != true)
                return true;

            // The modal dialog can stay open indefinitely, so authority and ownership are
            // rechecked before anything is sent.
            target = await ReloadAuthorizedTargetAsync(requireActive: true);
            if (target is null || _member is null)
                return true;
            var memberBeforeUpdate = TryRequireMemberForTarget(target, row.Id);
            if (memberBeforeUpdate is null)
                return true;

            // Busy is set only after the modal dialog closes, covering just the remote writes.
            SetBusy(true);
            SetStatus(IsArabic
                ? $"جارٍ تحديث صلاحيات الهاتف «{row.Label}»…"
                : $"Mise à jour des droits de « {row.Label} »…");
            try
            {
                if (!EnsureAdministratorManagementAccess())
                    return true;
                // The member-level role and scopes are resynced first, so the device scopes below
                // are normalized against the ceiling the server now holds.
                var memberUpdate = await _service.SetMemberPermissionsAsync(
                    memberBeforeUpdate.Id,
                    MobileAccessScopePolicy.RoleForUser(target),
                    MobileAccessScopePolicy.ForUser(target));
                _member = memberUpdate.Member;
                target = await ReloadAuthorizedTargetAsync(requireActive: true);
                if (target is null || _member is null)
                    return true;
                var member = RequireMemberForTarget(target, row.Id);
                // The dialog's choice is clamped by Normalize to CeilingFor(target), so a device
                // cannot be given more than the account allows.
                var selectedScopes = MobileDevicePermissionPolicy.Normalize(
                    dialog.SelectedScopes,
                    MobileDevicePermissionPolicy.CeilingFor(target));
                if (!EnsureAdministratorManagementAccess())
                    return true;
                // update.Changed tells whether the server actually changed anything and selects
                // the final message.
                var update = await _service.SetDevicePermissionsAsync(member.Id, row.Id, selectedScopes);
                try
                {
                    await AuditLogService.RecordAsync(_dbContextFactory,
                        "mobile_device_permissions_updated", "system",
                        $"{row.Label} · {PermissionProfileName(selectedScopes, MobileDevicePermissionPolicy.CeilingFor(target))}",
                        target.Id);
                }
                catch
                {
                    // The authoritative server-side change is already complete.
                    // Avoid turning an audit write failure into a false permission failure.
                }
                // The refresh runs before the final SetStatus, so the action-specific message
                // replaces the generic one RefreshRemoteAsync sets.
                await RefreshRemoteAsyncAfterBusy();
                SetStatus(IsArabic
                    ? update.Changed ? $"تم حفظ صلاحيات «{row.Label}». سيطبقها الهاتف تلقائياً عند التحديث التالي." : $"صلاحيات «{row.Label}» محدثة بالفعل."
                    : update.Changed ? $"Droits de « {row.Label} » enregistrés. Le téléphone les appliquera automatiquement à sa prochaine actualisation." : $"Les droits de « {row.Label} » sont déjà à jour.", true);
            }
            catch (Exception exception)
            {
                SetStatus(FriendlyError(exception), false);
            }
            finally
            {
                SetBusy(false);
            }

            return true;
        }
        finally
        {
            _permissionDialogs.End(row.Id);
        }
    }

    /// <summary>
    /// Prefers the id reported by the pairing dialog. Otherwise FindNewAuthorizedDevice compares
    /// the current member's devices with the pre-pairing ids to find a new authorized one. The row
    /// is returned only if it is already in _devices, so the refresh must have rebuilt rows first;
    /// the result is null when no id resolves.
    /// </summary>
    private MobileDeviceRow? ResolveConnectedDeviceRow(
        string memberId,
        IEnumerable<string> baselineDeviceIds,
        string? reportedDeviceId)
    {
        var resolvedDeviceId = reportedDeviceId?.Trim() ?? string.Empty;
        if (resolvedDeviceId.Length == 0 && _member is not null)
        {
            resolvedDeviceId = MobilePairingCompletionPolicy.FindNewAuthorizedDevice(
                memberId,
                baselineDeviceIds,
                [_member])?.Id.Trim() ?? string.Empty;
        }

        if (resolvedDeviceId.Length == 0)
            return null;

        return _devices.FirstOrDefault(device =>
            string.Equals(device.Id, resolvedDeviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only the local preferred-session id changes; the server is not called.
    /// </summary>
    private async void PreferDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { CommandParameter: MobileDeviceRow row }) return;
        var target = await ReloadAuthorizedTargetAsync(requireActive: true);
        if (target is null)
            return;

        try
        {
            // With no member the stored member id is kept. Otherwise the row's device must still
            // belong to the member and not be revoked, or identity_conflict is raised.
            var memberId = _member is null
                ? target.MobileTeamMemberId
                : RequireMemberForTarget(target, row.Id).Id;
            // PersistMappingAsync rechecks administrator rights and identity before saving; rows
            // are then rebuilt to move the preferred marker.
            await PersistMappingAsync(memberId, row.Id);
            RebuildDevices();
            SetStatus(IsArabic
                ? $"تم اختيار {row.Label} كهاتف مفضل."
                : $"{row.Label} est maintenant le téléphone préféré.", true);
        }
        catch (Exception exception)
        {
            SetStatus(FriendlyError(exception), false);
        }
    }

    /// <summary>
    /// Revokes one device after confirmation. Once the server call succeeds, local follow-up
    /// failures only add a warning to the success message.
    /// </summary>
    private async void RevokeDevice_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || sender is not Button { CommandParameter: MobileDeviceRow row })
            return;

        // Re-read only to validate the current cached row against the live account
        // mapping before asking for destructive confirmation. The remote mutation
        // below rereads authority again immediately before issuing the request.
        var target = await ReloadAuthorizedTargetAsync(requireActive: false);
        // Without a member there is no device that could be revoked.
        if (target is null || _member is null)
            return;
        if (TryRequireMemberForTarget(target, row.Id) is null)
            return;

        // Any answer other than Yes cancels without changes.
        if (PribeVoMessageBox.Show(this,
            IsArabic
                ? $"هل تريد إلغاء ربط الهاتف «{row.Label}»؟ سيتم حظر وصوله إلى حساب {target.FullName} فوراً، ولن تُحذف بيانات المترشحين أو سجل التدقيق."
                : $"Dissocier « {row.Label} » ? Son accès au compte de {target.FullName} sera bloqué immédiatement. Les données des candidats et le journal d’audit restent intacts.",
            IsArabic ? "إلغاء ربط هذا الهاتف" : "Dissocier ce téléphone",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true);
        try
        {
            // Reread after the confirmation, which can take arbitrarily long.
            target = await ReloadAuthorizedTargetAsync(requireActive: false);
            if (target is null || _member is null)
                return;
            var member = RequireMemberForTarget(target, row.Id);
            if (!EnsureAdministratorManagementAccess())
                return;
            // From here on the revocation is committed remotely, so later failures are downgraded
            // to warnings.
            await _service.RevokeDeviceAsync(member.Id, row.Id);
            var localFollowUpWarning = false;
            try
            {
                // The preferred session is cleared only when it pointed at this device; the member
                // mapping stays.
                if (string.Equals(target.PreferredMobileSessionId, row.Id, StringComparison.OrdinalIgnoreCase))
                    await PersistMappingAsync(member.Id, string.Empty);
            }
            catch
            {
                localFollowUpWarning = true;
            }

            try
            {
                await AuditLogService.RecordAsync(_dbContextFactory,
                    "mobile_device_revoked", "system", row.Label, target.Id);
            }
            catch
            {
                // The active device has already been revoked and retained as history.
                // Avoid reporting that optional local audit persistence failed as an
                // access-control failure.
                localFollowUpWarning = true;
            }

            // _endpointAvailable after this call reflects the refresh, not the earlier request.
            await RefreshRemoteAsyncAfterBusy();
            var summaryUpdateFailed = !_endpointAvailable;
            var actionText = IsArabic
                ? $"تمت إزالة الهاتف «{row.Label}» وحُظر وصوله فوراً."
                : $"Téléphone « {row.Label} » retiré : son accès est bloqué immédiatement.";
            // Only one suffix is appended; a failed list refresh takes precedence over a local
            // warning.
            if (summaryUpdateFailed)
            {
                actionText += IsArabic
                    ? " تعذر تحديث القائمة الآن؛ استخدم زر التحديث عند عودة الاتصال."
                    : " La liste n’a pas pu être actualisée ; utilisez Actualiser lorsque la connexion revient.";
            }
            else if (localFollowUpWarning)
            {
                actionText += IsArabic
                    ? " تم الحظر بنجاح، لكن تعذر حفظ أحد التفاصيل المحلية."
                    : " Le blocage a réussi, mais un détail local n’a pas pu être enregistré.";
            }
            SetStatus(actionText, true);
        }
        catch (Exception exception)
        {
            SetStatus(FriendlyError(exception), false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Permanently deletes the history of a device whose lifecycle allows it. It confirms with
    /// localized resources and updates the list right away.
    /// </summary>
    private async void DeleteDeviceHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || sender is not Button { CommandParameter: MobileDeviceRow row })
            return;

        // Re-read before prompting and again inside the destructive request:
        // the displayed row is only affirmatively validated against live authority.
        var target = await ReloadAuthorizedTargetAsync(requireActive: false);
        if (target is null || _member is null)
            return;
        try
        {
            // Exactly one device with this id must exist, and its lifecycle must allow deletion. A
            // failure is shown before any confirmation is asked.
            RequireDisconnectedDeviceForTarget(target, row.Id);
        }
        catch (Exception exception)
        {
            SetStatus(FriendlyError(exception), false);
            return;
        }

        // The confirmation resource is formatted with the row label first and the user's name
        // second.
        if (PribeVoMessageBox.Show(
            this,
            string.Format(_language["PhoneDeviceDeleteHistoryConfirm"], row.Label, target.FullName),
            _language["PhoneDeviceDeleteHistoryTitle"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true);
        try
        {
            target = await ReloadAuthorizedTargetAsync(requireActive: false);
            if (target is null || _member is null)
                return;
            // The same check is repeated after confirmation against the freshly read user.
            var member = RequireDisconnectedDeviceForTarget(target, row.Id);
            if (!EnsureAdministratorManagementAccess())
                return;
            await _service.DeleteDeviceHistoryAsync(member.Id, row.Id);

            // Once the server has destructively removed the selected history row, reflect
            // it immediately even if reconciliation later fails to refresh the endpoint.
            _devices.Remove(row);
            // Repeats the visibility rule at the end of RebuildDevices, so the empty panel appears
            // if the last row was removed.
            DevicesList.Visibility = _devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            NoDevicesPanel.Visibility = _devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var localAuditWarning = false;
            try
            {
                await AuditLogService.RecordAsync(
                    _dbContextFactory,
                    "mobile_device_history_deleted",
                    "system",
                    row.Label,
                    target.Id);
            }
            catch
            {
                localAuditWarning = true;
            }

            await RefreshRemoteAsyncAfterBusy();
            var actionText = string.Format(_language["PhoneDeviceDeleteHistorySuccess"], row.Label);
            // An unavailable endpoint after the refresh takes precedence over a local audit
            // warning.
            if (!_endpointAvailable)
            {
                actionText += IsArabic
                    ? " تعذر تحديث القائمة الآن؛ استخدم زر التحديث عند عودة الاتصال."
                    : " La liste n’a pas pu être actualisée ; utilisez Actualiser lorsque la connexion revient.";
            }
            else if (localAuditWarning)
            {
                actionText += IsArabic
                    ? " اكتمل الحذف، لكن تعذر حفظ نسخة التدقيق المحلية."
                    : " La suppression est terminée, mais la copie locale de l’audit n’a pas pu être enregistrée.";
            }

            SetStatus(actionText, true);
        }
        catch (Exception exception)
        {
            SetStatus(FriendlyError(exception), false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Revokes the whole member, blocking every phone of this user. Local state is then cleared
    /// without a refresh.
    /// </summary>
    private async void RevokeAccess_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        var target = await ReloadAuthorizedTargetAsync(requireActive: false);
        if (target is null || _member is null)
            return;
        // No device id is passed, so only member ownership is verified.
        if (TryRequireMemberForTarget(target) is null)
            return;

        if (PribeVoMessageBox.Show(this,
            IsArabic
            ? $"سيتم حظر وصول جميع هواتف {target.FullName} فوراً. لن تُحذف بيانات المترشحين أو سجل التدقيق. هل تريد المتابعة؟"
            : $"Tous les téléphones de {target.FullName} seront bloqués immédiatement. Les données des candidats et le journal d’audit restent intacts. Continuer ?",
            IsArabic ? "إلغاء الوصول" : "Révoquer l’accès mobile",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        SetBusy(true);
        try
        {
            target = await ReloadAuthorizedTargetAsync(requireActive: false);
            if (target is null || _member is null)
                return;
            var member = RequireMemberForTarget(target);
            if (!EnsureAdministratorManagementAccess())
                return;
            await _service.RevokeMemberAsync(member.Id);
            // The remote device list is the authoritative cross-account boundary. Clear the
            // local compatibility mapping only after server-side revocation succeeds.
            await PersistMappingAsync(string.Empty, string.Empty);
            // The audit write is not wrapped here; if it throws, the catch reports it after the
            // revocation and mapping clear have already happened.
            await AuditLogService.RecordAsync(_dbContextFactory, "mobile_access_revoked", "system", target.FullName, target.Id);
            // State is cleared directly. UpdateState(true) keeps the endpoint marked available, so
            // a new QR can be created at once.
            _member = null;
            _devices.Clear();
            UpdateState(true);
            SetStatus(IsArabic ? "تم إلغاء الوصول المحمول." : "L’accès mobile a été révoqué.", true);
        }
        catch (Exception exception)
        {
            SetStatus(FriendlyError(exception), false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task RefreshRemoteAsyncAfterBusy()
    {
        // Clearing _busy lets RefreshRemoteAsync pass its guard. Setting it again afterwards keeps
        // the caller's finally SetBusy(false) paired, although buttons are briefly re-enabled in
        // between.
        SetBusy(false);
        // RefreshRemoteAsync owns its user-facing error reporting and always restores its own _busy state.
        await RefreshRemoteAsync();
        SetBusy(true);
    }

    /// <summary>
    /// Rows are ordered Active first, Expired second, then every other lifecycle; within a group
    /// the most recently seen come first. A null LastSeenAtUtc sorts after all dates under the
    /// descending order.
    /// </summary>
    private void RebuildDevices()
    {
        _devices.Clear();
        if (_member is not null)
        {
            foreach (var device in _member.Devices
                .OrderBy(item => MobileAccessPresentationPolicy.ResolveLifecycle(item) switch
                {
                    MobileAccessDeviceLifecycle.Active => 0,
                    MobileAccessDeviceLifecycle.Expired => 1,
                    _ => 2
                })
                .ThenByDescending(item => item.LastSeenAtUtc))
            {
                // A blank label falls back to a fixed default name. The member's scopes are passed
                // as the ceiling for preset detection.
                _devices.Add(new MobileDeviceRow(
                    device.Id,
                    string.IsNullOrWhiteSpace(device.Label) ? "PribeVo Mobile" : device.Label,
                    FriendlyPlatform(device.Platform),
                    device.AppVersion,
                    device.PairedAtUtc,
                    device.LastSeenAtUtc,
                    MobileAccessPresentationPolicy.ResolveLifecycle(device),
                    MobileAccessPresentationPolicy.ShortReference(device),
                    device.EffectiveLinkSequence,
                    string.Equals(device.Id, _user?.PreferredMobileSessionId, StringComparison.OrdinalIgnoreCase),
                    MobileDevicePermissionPolicy.EffectiveScopes(device, _member.Scopes),
                    _member.Scopes,
                    _language,
                    CanManagePhones));
            }
        }
        // Exactly one of the list and the empty panel is visible.
        DevicesList.Visibility = _devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoDevicesPanel.Visibility = _devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Summarize accepts a null member, so counts and texts reset when there is no member.
        var accessSummary = MobileAccessPresentationPolicy.Summarize(_member);
        // The French count text is pluralized by count: 0 gives the none text, 1 the singular
        // form, and for example 3 gives the number with the plural word.
        DeviceCountText.Text = IsArabic
            ? accessSummary.ActiveCount == 0 ? "لا هاتف مصرح" : $"{accessSummary.ActiveCount} هاتف مصرح"
            : accessSummary.ActiveCount switch
            {
                0 => "Aucun autorisé",
                1 => "1 autorisé",
                _ => $"{accessSummary.ActiveCount} autorisés"
            };
        UpdateSummaryPresentation();
    }

    /// <summary>
    /// Records availability and sets every action button from it. Pairing needs rights, an
    /// available endpoint, an active user and an idle window; revoking all also needs a member. The
    /// panel and button are hidden when there is no member.
    /// </summary>
    private void UpdateState(bool endpointAvailable)
    {
        _endpointAvailable = endpointAvailable;
        var adminCanManage = CanManagePhones;
        AdminOnlyPairingPanel.Visibility = adminCanManage ? Visibility.Visible : Visibility.Collapsed;
        PairButton.IsEnabled = adminCanManage && endpointAvailable && _user?.IsActive == true && !_busy;
        // The button reads as creating a QR when no member exists yet, and as linking another
        // phone otherwise.
        PairButtonText.Text = _member is null
            ? (IsArabic ? "إنشاء رمز QR" : "Créer le QR")
            : (IsArabic ? "ربط هاتف" : "Associer un téléphone");
        RevokeAccessButton.IsEnabled = adminCanManage && endpointAvailable && _member is not null && !_busy;
        RevokeAccessButton.Visibility = _member is null ? Visibility.Collapsed : Visibility.Visible;
        RevokeAccessPanel.Visibility = adminCanManage && _member is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateScopePresentation();
        UpdateSummaryPresentation();
    }

    /// <summary>
    /// Recomputes the same enable rules as UpdateState using the stored _endpointAvailable. Refresh
    /// only needs rights and an idle window.
    /// </summary>
    private void SetBusy(bool value)
    {
        _busy = value;
        RefreshButton.IsEnabled = CanManagePhones && !value;
        PairButton.IsEnabled = CanManagePhones && _endpointAvailable && _user?.IsActive == true && !value;
        RevokeAccessButton.IsEnabled = CanManagePhones && _endpointAvailable && _member is not null && !value;
        Cursor = value ? Cursors.Wait : Cursors.Arrow;
    }

    /// <summary>
    /// Returns false after presenting the appropriate local state for an unauthorized
    /// remote response, allowing status reporting to be idempotent if the caller also
    /// reports its surrounding operation failure.
    /// </summary>
    private bool EnsureAdministratorManagementAccess()
    {
        // Only UnauthorizedAccessException is converted to false; any other exception from the
        // callback reaches the caller.
        try { DemandAdministratorManagementAccess(); }
        catch (UnauthorizedAccessException)
        {
            ClearUnauthorizedRemoteState();
            SetStatus(AdminManagementRequiredMessage(), false);
            return false;
        }
        return true;
    }

    private void ClearUnauthorizedRemoteState()
    {
        // A mixed Admin/read-only secure session can still receive the authoritative
        // administrator=false state. Prevent rendering or retaining management tokens.
        _member = null;
        // RebuildDevices runs with a null member, so list visibility and the summary texts also
        // reset.
        _devices.Clear();
        RebuildDevices();
        // UpdateState re-derives the panel visibility from CanManagePhones, so both panels are
        // hidden explicitly afterwards.
        UpdateState(false);
        AdminOnlyPairingPanel.Visibility = Visibility.Collapsed;
        RevokeAccessPanel.Visibility = Visibility.Collapsed;
    }

    private string AdminManagementRequiredMessage() => IsArabic
        ? "عرض فقط: يمكن لمسؤول PribeVo وحده ربط الهواتف أو تعديل صلاحياتها أو اختيار الهاتف المفضل أو إزالتها."
        : "Consultation uniquement : seul un administrateur PribeVo peut associer, configurer, choisir ou retirer des téléphones.";

    private void UpdateScopePresentation()
    {
        // Skipped until a user has been loaded.
        if (_user is null) return;
        ScopeSummaryText.Text = ScopeSummary(_user);
    }

    /// <summary>
    /// All three summary values come from Summarize(_member), so a null member shows the unlinked
    /// state, zero phones and no activity.
    /// </summary>
    private void UpdateSummaryPresentation()
    {
        var summary = MobileAccessPresentationPolicy.Summarize(_member);
        AccessStateValue.Text = summary.IsAccountAccessActive
            ? (IsArabic ? "مفعّل" : "Actif")
            : (IsArabic ? "غير مرتبط" : "Non associé");
        AccessStateValue.Foreground = Brush(summary.IsAccountAccessActive ? "#168567" : "#64748B");
        AuthorizedPhonesValue.Text = summary.ActiveCount.ToString();
        AuthorizedPhonesValue.Foreground = Brush(summary.ActiveCount > 0 ? "#168567" : "#64748B");
        // The latest activity is converted from UTC through AlgeriaBusinessTime before formatting
        // as day/month/year and hours:minutes.
        LastActivityValue.Text = summary.LatestActivityAtUtc is null
            ? (IsArabic ? "لا توجد بعد" : "Aucune")
            : AlgeriaBusinessTime.FromUtc(summary.LatestActivityAtUtc.Value).ToString("dd/MM/yyyy · HH:mm");
    }

    /// <summary>
    /// Null means informational, true success and false warning; the icon, banner background,
    /// border and text colours are all chosen from that one value.
    /// </summary>
    private void SetStatus(string text, bool? success = null)
    {
        StatusText.Text = text;
        StatusIcon.Kind = success is null ? PackIconKind.InformationOutline
            : success.Value ? PackIconKind.CheckCircleOutline : PackIconKind.AlertCircleOutline;
        StatusBanner.Background = Brush(success is null ? "#EEF6FB" : success.Value ? "#ECFDF3" : "#FFF7E8");
        StatusBanner.BorderBrush = Brush(success is null ? "#C9DCE8" : success.Value ? "#BBF7D0" : "#F5DDA8");
        StatusText.Foreground = Brush(success is null ? "#294E68" : success.Value ? "#176B55" : "#8A5B12");
        StatusIcon.Foreground = StatusText.Foreground;
    }

    /// <summary>
    /// Writes the member id and preferred session to the tracked user row. It does nothing without
    /// a loaded user. Rights are demanded before the read and again before saving. A missing row or
    /// changed PublicId throws identity_conflict. A non-empty member id needs an active user and
    /// must not be mapped to another user. An empty id, which clears the mapping, skips those two
    /// checks.
    /// </summary>
    private async Task PersistMappingAsync(string memberId, string preferredSessionId)
    {
        if (_user is null) return;
        DemandAdministratorManagementAccess();
        var expectedPublicId = _user.PublicId.Trim();
        var normalizedMemberId = memberId.Trim();
        await using var db = _dbContextFactory.CreateDbContext();
        var user = await db.Users.FirstOrDefaultAsync(item => item.Id == _localUserId);
        if (user is null || !string.Equals(user.PublicId.Trim(), expectedPublicId, StringComparison.OrdinalIgnoreCase))
            throw new MobileTeamAccessException("identity_conflict", "The selected local user account changed while mobile access was being updated.");
        if (!string.IsNullOrWhiteSpace(normalizedMemberId) && !user.IsActive)
        {
            throw new MobileTeamAccessException(
                "identity_conflict",
                "An inactive local user cannot retain a mobile-access mapping.");
        }

        // The duplicate check lowers both sides, so " ABC " is stored as "ABC" and conflicts with
        // another user already holding "abc".
        if (!string.IsNullOrWhiteSpace(normalizedMemberId))
        {
            var normalizedLower = normalizedMemberId.ToLowerInvariant();
            var conflictingMapping = await db.Users
                .AsNoTracking()
                .AnyAsync(item =>
                    item.Id != user.Id &&
                    item.MobileTeamMemberId.ToLower() == normalizedLower);
            if (conflictingMapping)
            {
                throw new MobileTeamAccessException(
                    "identity_conflict",
                    "This mobile member is already mapped to another local user account.");
            }
        }

        user.MobileTeamMemberId = normalizedMemberId;
        user.PreferredMobileSessionId = preferredSessionId.Trim();
        // Checked again right before saving, because the awaited queries may have taken time.
        DemandAdministratorManagementAccess();
        await db.SaveChangesAsync();
        // The saved values are copied into the cached snapshot, so later checks read the current
        // mapping.
        _user.MobileTeamMemberId = user.MobileTeamMemberId;
        _user.PreferredMobileSessionId = user.PreferredMobileSessionId;
    }

    private MobileTeamMemberDescriptor RequireMemberForTarget(
        User target,
        string? requiredDeviceId = null)
    {
        var member = _member;
        var storedMemberId = target.MobileTeamMemberId.Trim();
        // The member must exist, be enabled, and have a LocalUserReference equal to the user's
        // non-blank PublicId, ignoring case and surrounding spaces. A blank stored member id is
        // accepted, which lets a first mapping through; otherwise it must equal the member id.
        var belongsToTarget = member is not null
            && member.IsEnabled
            && !string.IsNullOrWhiteSpace(target.PublicId)
            && string.Equals(
                member.LocalUserReference?.Trim(),
                target.PublicId.Trim(),
                StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(storedMemberId)
                || string.Equals(
                    member.Id.Trim(),
                    storedMemberId,
                    StringComparison.OrdinalIgnoreCase));
        // With a device id, a device with that id must exist and not be Revoked; without one the
        // check passes.
        var containsRequiredDevice = string.IsNullOrWhiteSpace(requiredDeviceId)
            || (member?.Devices.Any(device =>
                string.Equals(device.Id.Trim(), requiredDeviceId.Trim(), StringComparison.OrdinalIgnoreCase)
                && MobileAccessPresentationPolicy.ResolveLifecycle(device) != MobileAccessDeviceLifecycle.Revoked) ?? false);

        // Both failures throw identity_conflict, which callers turn into cleared state and the
        // identity message.
        if (!belongsToTarget || !containsRequiredDevice)
        {
            throw new MobileTeamAccessException(
                "identity_conflict",
                "The selected mobile access no longer belongs to this local user account.");
        }

        return member!;
    }

    private MobileTeamMemberDescriptor RequireDisconnectedDeviceForTarget(
        User target,
        string requiredDeviceId)
    {
        // Member ownership is checked without a device, because this device may be revoked and the
        // device check rejects revoked devices.
        var member = RequireMemberForTarget(target);
        var devices = member.Devices
            .Where(device => string.Equals(device.Id.Trim(), requiredDeviceId.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Zero matches or duplicate ids both count as a conflict.
        if (devices.Length != 1)
        {
            throw new MobileTeamAccessException(
                "identity_conflict",
                "The selected phone history no longer belongs to this local user account.");
        }

        // A device whose lifecycle forbids permanent deletion raises
        // device_history_requires_unlink, which FriendlyError maps to a localized resource.
        if (!MobileAccessPresentationPolicy.CanPermanentlyDeleteHistory(
            MobileAccessPresentationPolicy.ResolveLifecycle(devices[0])))
        {
            throw new MobileTeamAccessException(
                "device_history_requires_unlink",
                "Disconnect this phone before permanently deleting its history.");
        }

        return member;
    }

    private MobileTeamMemberDescriptor? TryRequireMemberForTarget(
        User target,
        string? requiredDeviceId = null)
    {
        try
        {
            // Any exception clears the member and rows and disables actions until the next
            // refresh, then returns null after showing the error.
            return RequireMemberForTarget(target, requiredDeviceId);
        }
        catch (Exception exception)
        {
            _member = null;
            _devices.Clear();
            UpdateState(false);
            SetStatus(FriendlyError(exception), false);
            return null;
        }
    }

    private static MobileTeamMemberDescriptor? FindMember(
        IEnumerable<MobileTeamMemberDescriptor> members,
        User user,
        out MobileAccessRevocationDecision decision)
    {
        // Materialized once, so the decision and the lookup see the same members.
        var memberArray = members.ToArray();
        decision = MobileAccessLifecyclePolicy.ResolveRemoteGrant(user, memberArray);
        // A conflict carries the decision's reason in the exception message.
        if (decision.Kind == MobileAccessRevocationDecisionKind.Conflict)
        {
            throw new MobileTeamAccessException(
                "identity_conflict",
                "The selected local user cannot be matched safely to one mobile member (" + decision.Reason + ").");
        }
        // No active grant is a normal result, not an error.
        if (decision.Kind == MobileAccessRevocationDecisionKind.NoActiveGrant)
            return null;

        var resolvedMemberId = decision.MemberId;
        // The member must be enabled and match both the decided id and the user's PublicId. No
        // match throws identity_conflict; two or more matches make SingleOrDefault throw
        // InvalidOperationException, which callers report with the generic message.
        return memberArray.SingleOrDefault(member =>
            member.IsEnabled
            && string.Equals(member.Id.Trim(), resolvedMemberId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(member.LocalUserReference?.Trim(), user.PublicId.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new MobileTeamAccessException(
                "identity_conflict",
                "The selected local user cannot be matched safely to the returned mobile member.");
    }

    private static void EnsurePairingMatchesSelectedUser(
        MobilePairingChallenge challenge,
        User user,
        string? expectedMemberId)
    {
        // expectedMemberId is null on the create path and the renewed member's id otherwise.
        if (!MobileAccessLifecyclePolicy.IsPairingIdentityMatch(user, challenge.Member, expectedMemberId))
        {
            throw new MobileTeamAccessException(
                "identity_conflict",
                "Wellalia returned a pairing challenge for a different local user account.");
        }
    }

    /// <summary>
    /// Three base labels are always present; payments are added for admins or users who can manage
    /// payments, and document scanning for users who are not view-only. A view-only non-admin
    /// without payment rights gets three labels.
    /// </summary>
    private string ScopeSummary(User user)
    {
        var labels = new List<string>
        {
            IsArabic ? "جميع المترشحين" : "Tous les candidats",
            IsArabic ? "البرنامج الكامل" : "Programme complet",
            user.IsViewOnly ? (IsArabic ? "بيانات الاتصال للعرض" : "Contacts en lecture") : (IsArabic ? "الاتصال والرسائل" : "Appels et messages")
        };
        if (user.Role == Role.Admin || user.CanManagePayments) labels.Add(IsArabic ? "المدفوعات" : "Paiements");
        if (!user.IsViewOnly) labels.Add(IsArabic ? "مسح الوثائق" : "Numérisation de documents");
        return (IsArabic ? "صلاحيات الهاتف: " : "Accès mobile : ") + string.Join(" · ", labels);
    }

    /// <summary>
    /// Used only for the audit text. Setup-pending scopes are tested before preset detection, and
    /// anything matching no preset against the ceiling gets the custom label.
    /// </summary>
    private string PermissionProfileName(IEnumerable<string> scopes, IEnumerable<string> ceiling)
    {
        var normalizedScopes = scopes.ToArray();
        if (MobileDevicePermissionPolicy.IsSetupPending(normalizedScopes))
            return IsArabic ? "بانتظار تحديد الصلاحيات" : "Droits à définir";

        return MobileDevicePermissionPolicy.DetectPreset(normalizedScopes, ceiling) switch
        {
            MobileDevicePermissionPreset.Full => IsArabic ? "وصول كامل لهذا الحساب" : "Accès complet de ce compte",
            MobileDevicePermissionPreset.Communications => IsArabic ? "المترشحون والاتصال والرسائل" : "Candidats, appels et messages",
            MobileDevicePermissionPreset.Scanner => IsArabic ? "مسح الوثائق فقط" : "Scanner de documents uniquement",
            _ => IsArabic ? "صلاحيات مخصصة" : "Droits personnalisés"
        };
    }

    /// <summary>
    /// Sets direction and the fixed texts once, from the constructor. User-dependent texts are set
    /// in ReloadLocalIdentityAsync, and PairButtonText is overwritten by UpdateState.
    /// </summary>
    private void ApplyLanguage()
    {
        FlowDirection = IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        HeaderAccountEyebrow.Text = IsArabic ? "حساب مستخدم PRIBEVO" : "COMPTE UTILISATEUR PRIBEVO";
        HeaderTitle.Text = IsArabic ? "الوصول عبر الهاتف" : "Accès mobile du compte";
        HeaderCloseButton.ToolTip = IsArabic ? "إغلاق" : "Fermer";
        SelectedAccountLabel.Text = IsArabic ? "حساب PRIBEVO المحدد" : "COMPTE PRIBEVO SÉLECTIONNÉ";
        RefreshButtonText.Text = IsArabic ? "تحديث" : "Actualiser";
        PairingTitle.Text = IsArabic ? "ربط هاتف بهذا الحساب" : "Associer un téléphone à ce compte";
        PairButtonText.Text = IsArabic ? "إنشاء رمز QR" : "Créer le QR";
        DevicesTitle.Text = IsArabic ? "الهواتف وسجل الربط" : "Téléphones et historique de liaison";
        DevicesHint.Text = IsArabic
            ? "يستعمل كل هاتف صلاحيات حساب المستخدم المحدد فقط. تبقى الهواتف المُزالة ظاهرة كسجل سابق دون أي وصول."
            : "Chaque téléphone utilise uniquement les droits du compte sélectionné. Les téléphones retirés restent visibles dans l’historique, sans aucun accès.";
        AccessStateLabel.Text = IsArabic ? "وصول الحساب" : "Accès du compte";
        AuthorizedPhonesLabel.Text = IsArabic ? "الهواتف المصرح بها" : "Téléphones autorisés";
        LastActivityLabel.Text = IsArabic ? "آخر نشاط" : "Dernière activité";
        NoDevicesTitle.Text = IsArabic ? "لا يوجد هاتف مرتبط" : "Aucun téléphone associé";
        NoDevicesHint.Text = IsArabic
            ? "أنشئ رمز QR، ثم امسحه من PribeVo Mobile على هاتف هذا المستخدم."
            : "Créez un QR, puis scannez-le dans PribeVo Mobile sur le téléphone de cet utilisateur.";
        RevokeTitle.Text = IsArabic ? "إلغاء وصول جميع الهواتف" : "Révoquer tous les téléphones";
        RevokeHint.Text = IsArabic ? "يحظر فوراً جميع الهواتف المرتبطة بهذا الحساب." : "Bloque immédiatement tous les téléphones associés à ce compte.";
        RevokeAccessButton.Content = IsArabic ? "إلغاء الكل" : "Tout révoquer";
        PrivacyText.Text = IsArabic
            ? "رمز QR للاستعمال مرة واحدة. لا تتم مشاركة كلمة المرور أو بيانات دخول البوابة."
            : "Le QR est à usage unique : aucun mot de passe ni identifiant du portail n’est partagé.";
        FooterCloseButton.Content = IsArabic ? "إغلاق" : "Fermer";
    }

    private string FriendlyError(Exception exception)
    {
        // Exceptions that are not MobileTeamAccessException get a generic connection message;
        // unknown codes fall to the service-unavailable text.
        if (exception is not MobileTeamAccessException mobileException)
            return IsArabic ? "تعذر تحديث الوصول عبر الهاتف. تحقق من الاتصال ثم أعد المحاولة." : "Impossible de mettre à jour l’accès mobile. Vérifiez la connexion puis réessayez.";
        return mobileException.Code switch
        {
            "not_connected" => IsArabic ? "أعد ربط PribeVo بحساب Wellalia الآمن، ثم أعد المحاولة." : "Reconnectez PribeVo au compte Wellalia sécurisé, puis réessayez.",
            "not_authorized" => IsArabic ? "هذا الحساب أو الترخيص لا يملك صلاحية إدارة الوصول عبر الهاتف." : "Ce compte ou cette licence n’est pas autorisé à gérer l’accès mobile.",
            "unsupported" => IsArabic ? "خدمة ربط الهواتف غير مفعلة على خادم Wellalia الحالي بعد." : "Le service d’association des téléphones n’est pas encore activé sur ce serveur Wellalia.",
            "conflict" => IsArabic ? "تعذر مزامنة صلاحيات هذا الحساب. حدّث القائمة ثم أعد إنشاء رمز QR." : "Les droits de ce compte n’ont pas pu être synchronisés. Actualisez puis recréez le QR.",
            "device_history_requires_unlink" => _language["PhoneDeviceHistoryRequiresUnlink"],
            "device_not_found" => IsArabic
                ? "لم يعد سجل هذا الهاتف تابعاً للحساب المحدد. حدّث القائمة ثم أعد المحاولة."
                : "L’historique de ce téléphone n’appartient plus au compte sélectionné. Actualisez la liste puis réessayez.",
            "busy" => IsArabic ? "تم إرسال طلبات كثيرة. انتظر لحظة ثم أعد المحاولة." : "Trop de demandes ont été envoyées. Patientez un instant puis réessayez.",
            "identity_conflict" => IsArabic ? "تعذر تأكيد أن الوصول يخص حساب المستخدم المحدد. لم يتم تغيير أي هاتف." : "Impossible de confirmer que l’accès appartient au compte sélectionné. Aucun téléphone n’a été modifié.",
            "invalid_response" => IsArabic ? "أعاد خادم Wellalia بيانات هاتف غير مكتملة. حدّث التطبيق ثم أعد المحاولة." : "Le serveur Wellalia a renvoyé des informations de téléphone incomplètes. Actualisez l’application puis réessayez.",
            "permission_confirmation_unsupported" => IsArabic
                ? "لم يؤكد الخادم صلاحيات الهاتف المحددة، لذلك لم يتم عرض رمز QR. حدّث خدمة Wellalia ثم أعد المحاولة."
                : "Le serveur n’a pas confirmé les droits choisis : le QR n’a donc pas été affiché. Mettez à jour le service Wellalia puis réessayez.",
            "permission_mismatch" => IsArabic
                ? "لم تتطابق الصلاحيات المؤكدة مع اختيارك، لذلك تم إيقاف الربط بأمان ولم يظهر رمز QR."
                : "Les droits confirmés ne correspondent pas à votre choix. L’association a été arrêtée en sécurité et aucun QR n’a été affiché.",
            _ => IsArabic ? "خدمة الوصول عبر الهاتف غير متاحة حالياً. لم يتم تغيير أي إعداد." : "Le service d’accès mobile est momentanément indisponible. Aucun réglage n’a été modifié."
        };
    }

    /// <summary>
    /// Takes the first letter of up to two space-separated words, upper-cased: "alpha beta gamma"
    /// gives "AB", and an empty name gives an empty string.
    /// </summary>
    private static string BuildInitials(string value) => string.Concat(value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2).Select(part => char.ToUpperInvariant(part[0])));

    /// <summary>
    /// Trimmed and lower-cased before matching, so " IOS " maps to iPhone; any unlisted value maps
    /// to the generic label.
    /// </summary>
    private static string FriendlyPlatform(string platform) => platform.Trim().ToLowerInvariant() switch
    {
        "ios" => "iPhone",
        "iphone" => "iPhone",
        "android" => "Android",
        "expo" => "Android",
        _ => "Mobile"
    };

    /// <summary>
    /// Each call parses the hex colour string and creates a new brush.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string color) =>
        new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, which this check ensures.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Immutable display model for one device. Every text, brush and visibility is computed once in
    /// the constructor, so RebuildDevices replaces rows rather than updating them.
    /// </summary>
    private sealed class MobileDeviceRow
    {
        public MobileDeviceRow(
            string id,
            string label,
            string platform,
            string? appVersion,
            DateTime? pairedAtUtc,
            DateTime? lastSeenAtUtc,
            MobileAccessDeviceLifecycle lifecycle,
            string shortReference,
            int linkSequence,
            bool isPreferred,
            IReadOnlyList<string> scopes,
            IReadOnlyList<string> ceiling,
            ILanguageService language,
            bool canManage)
        {
            var isArabic = language.IsRightToLeft;
            Id = id;
            Label = label;
            // A leading v or V is trimmed before the prefix is added, so "V2.1" becomes " · v2.1",
            // and a blank version adds nothing.
            var version = string.IsNullOrWhiteSpace(appVersion) ? string.Empty : " · v" + appVersion.Trim().TrimStart('v', 'V');
            var paired = pairedAtUtc is null ? string.Empty : isArabic ? $" · رُبط في {AlgeriaBusinessTime.FromUtc(pairedAtUtc.Value):dd/MM/yyyy}" : $" · associé le {AlgeriaBusinessTime.FromUtc(pairedAtUtc.Value):dd/MM/yyyy}";
            DeviceMetadataText = platform + version + paired;
            // A missing last-seen time gets a no-activity text. The status badge below then
            // follows the lifecycle, with every value other than Active or Expired styled as
            // revoked.
            ActivityText = lastSeenAtUtc is null
                ? (isArabic ? "لم يُسجل أي نشاط من هذا الهاتف بعد" : "Aucune activité reçue de ce téléphone")
                : (isArabic
                    ? $"آخر نشاط: {AlgeriaBusinessTime.FromUtc(lastSeenAtUtc.Value):dd/MM/yyyy · HH:mm}"
                    : $"Dernière activité : {AlgeriaBusinessTime.FromUtc(lastSeenAtUtc.Value):dd/MM/yyyy · HH:mm}");
            (StatusText, StatusBackground, StatusForeground, StatusIcon) = lifecycle switch
            {
                MobileAccessDeviceLifecycle.Active => (isArabic ? "مصرح" : "Autorisé", Brush("#E7F8F1"), Brush("#168567"), PackIconKind.CheckCircle),
                MobileAccessDeviceLifecycle.Expired => (isArabic ? "منتهي" : "Expiré", Brush("#FFF7E8"), Brush("#9A6B25"), PackIconKind.ClockAlertOutline),
                _ => (isArabic ? "ملغى" : "Révoqué", Brush("#FEECEC"), Brush("#B42318"), PackIconKind.CloseCircle)
            };
            // The short reference is inserted into a localized format resource.
            DeviceReferenceText = string.Format(
                language["PhoneDeviceReference"],
                shortReference);
            // A revoked device shows the previously-linked marker. Otherwise a link sequence above
            // 1 shows the relinked text with that number, for example 3; a sequence of 1 or less
            // leaves it empty and hidden.
            HistoryMarkerText = lifecycle == MobileAccessDeviceLifecycle.Revoked
                ? language["PhoneDevicePreviouslyLinked"]
                : linkSequence > 1
                    ? string.Format(language["PhoneDeviceRelinked"], linkSequence)
                    : string.Empty;
            HistoryMarkerVisibility = HistoryMarkerText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The preferred badge appears only on an active device. The prefer button appears only
            // on a manageable active device that is not already preferred.
            PreferredVisibility = isPreferred && lifecycle == MobileAccessDeviceLifecycle.Active ? Visibility.Visible : Visibility.Collapsed;
            PreferVisibility = canManage && lifecycle == MobileAccessDeviceLifecycle.Active && !isPreferred ? Visibility.Visible : Visibility.Collapsed;
            PreferredText = isArabic ? "مفضّل" : "Préféré";
            PreferToolTip = isArabic ? "اختيار كهاتف مفضّل" : "Utiliser comme téléphone préféré";
            RevokeActionText = isArabic ? "إزالة الهاتف" : "Retirer le téléphone";
            RevokeToolTip = isArabic ? "يحظر وصول هذا الهاتف فوراً" : "Bloquer immédiatement l’accès de ce téléphone";
            // Copied into a new array that is handed to the permission dialog as its starting
            // selection.
            Scopes = scopes.ToArray();
            var preset = MobileDevicePermissionPolicy.DetectPreset(Scopes, ceiling);
            PermissionSummaryText = preset switch
            {
                MobileDevicePermissionPreset.Full => isArabic ? "وصول كامل للحساب" : "Accès complet du compte",
                MobileDevicePermissionPreset.Communications => isArabic ? "اتصالات ورسائل" : "Communications",
                MobileDevicePermissionPreset.Scanner => isArabic ? "مسح الوثائق فقط" : "Scanner uniquement",
                _ => CustomPermissionSummary(Scopes, isArabic)
            };
            PermissionSummaryToolTip = PermissionSummaryText;
            EditPermissionActionText = isArabic ? "تعديل الصلاحيات" : "Modifier les droits";
            // An active device still awaiting setup overrides the badge and summary, relabels the
            // edit action, and hides the prefer button.
            if (MobileDevicePermissionPolicy.IsSetupPending(Scopes)
                && lifecycle == MobileAccessDeviceLifecycle.Active)
            {
                StatusText = isArabic ? "بانتظار الموافقة" : "À autoriser";
                StatusBackground = Brush("#FFF7E8");
                StatusForeground = Brush("#9A6B25");
                StatusIcon = PackIconKind.ClockAlertOutline;
                PermissionSummaryText = isArabic
                    ? "لا وصول قبل تحديد الصلاحيات"
                    : "Aucun accès avant votre autorisation";
                PermissionSummaryToolTip = PermissionSummaryText;
                EditPermissionActionText = isArabic ? "تحديد الصلاحيات" : "Définir les droits";
                PreferVisibility = Visibility.Collapsed;
            }
            else if (lifecycle == MobileAccessDeviceLifecycle.Revoked)
            {
                // A revoked device's summary is replaced by a no-access resource, whatever preset
                // its scopes matched.
                PermissionSummaryText = language["PhoneDeviceNoCurrentAccess"];
                PermissionSummaryToolTip = PermissionSummaryText;
            }
            EditPermissionToolTip = isArabic ? "تحديد ما يمكن لهذا الهاتف القيام به" : "Choisir ce que ce téléphone peut faire";
            // Editing rights needs an active device. Management actions also show for expired
            // devices and are hidden only for revoked ones.
            EditPermissionVisibility = lifecycle == MobileAccessDeviceLifecycle.Active && canManage
                ? Visibility.Visible : Visibility.Collapsed;
            ManagementActionsVisibility = canManage && lifecycle != MobileAccessDeviceLifecycle.Revoked
                ? Visibility.Visible : Visibility.Collapsed;
            DeleteHistoryActionText = language["PhoneDeviceDeleteHistoryAction"];
            DeleteHistoryToolTip = language["PhoneDeviceDeleteHistoryToolTip"];
            // Deletion visibility uses the same lifecycle rule that
            // RequireDisconnectedDeviceForTarget enforces.
            DeleteHistoryVisibility = canManage && MobileAccessPresentationPolicy.CanPermanentlyDeleteHistory(lifecycle)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public string Id { get; }
        public string Label { get; }
        public string DeviceMetadataText { get; }
        public string DeviceReferenceText { get; }
        public string ActivityText { get; }
        public string StatusText { get; }
        public System.Windows.Media.Brush StatusBackground { get; }
        public System.Windows.Media.Brush StatusForeground { get; }
        public PackIconKind StatusIcon { get; }
        public string HistoryMarkerText { get; }
        public Visibility HistoryMarkerVisibility { get; }
        public Visibility PreferredVisibility { get; }
        public Visibility PreferVisibility { get; }
        public string PreferredText { get; }
        public string PreferToolTip { get; }
        public string RevokeActionText { get; }
        public string RevokeToolTip { get; }
        public IReadOnlyList<string> Scopes { get; }
        public string PermissionSummaryText { get; }
        public string PermissionSummaryToolTip { get; }
        public string EditPermissionActionText { get; }
        public string EditPermissionToolTip { get; }
        public Visibility EditPermissionVisibility { get; }
        public Visibility ManagementActionsVisibility { get; }
        public string DeleteHistoryActionText { get; }
        public string DeleteHistoryToolTip { get; }
        public Visibility DeleteHistoryVisibility { get; }

        // Profil non reconnu (mélange inhabituel de modules) – résumé affichage.
        private static string CustomPermissionSummary(IEnumerable<string> scopes, bool isArabic)
        {
            // Matching is ordinal and exact, and modules are listed in a fixed order. For example,
            // a set holding only schedule.read and finance.read yields the custom prefix followed
            // by the schedule and payments labels; no match yields the overview label.
            var normalized = scopes.ToHashSet(StringComparer.Ordinal);
            var modules = new List<string>();
            if (normalized.Contains("candidate.all.read")) modules.Add(isArabic ? "المترشحون" : "candidats");
            if (normalized.Contains("candidate.contact.execute")) modules.Add(isArabic ? "الاتصالات" : "communications");
            if (normalized.Contains("schedule.read")) modules.Add(isArabic ? "المواعيد" : "agenda");
            if (normalized.Contains("finance.read")) modules.Add(isArabic ? "المدفوعات" : "paiements");
            if (normalized.Contains("document.capture.create")) modules.Add(isArabic ? "الماسح" : "scanner");
            if (modules.Count == 0) modules.Add(isArabic ? "نظرة عامة" : "aperçu");
            return (isArabic ? "مخصص · " : "Personnalisé · ")
                + string.Join(isArabic ? "، " : " · ", modules);
        }
    }
}
