/*
 * Holds one user's account and permission settings as a bindable row for an editing screen.
 * FromUser copies a stored User into the row and then records a baseline, and HasPendingChanges
 * compares the current editable state against that baseline. The observable fields raise
 * notifications for the values derived from them, such as the display name, the localization keys
 * for the access summaries and the pending-change flag. Changing Role cascades into the view-only
 * and action flags through OnRoleChanged. The protected admin (user name exactly "admin") and the
 * signed-in user are locked out of role, user-name and active-state edits.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PribeVo.Core.Models;

namespace PribeVo.App.ViewModels;

public sealed partial class UserPermissionItem : ObservableObject
{
    public int Id { get; init; }

    public string PublicId { get; init; } = string.Empty;

    public bool IsCurrentUser { get; init; }

    public bool IsProtectedAdmin { get; init; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    [NotifyPropertyChangedFor(nameof(Initials))]
    [NotifyPropertyChangedFor(nameof(HasPendingChanges))]
    private string fullName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    [NotifyPropertyChangedFor(nameof(Initials))]
    [NotifyPropertyChangedFor(nameof(HasPendingChanges))]
    private string userName = string.Empty;

    /// <summary>
    /// Falls back to UserName when FullName is empty or whitespace only.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(FullName) ? UserName : FullName;

    /// <summary>
    /// Takes the first letter of at most two words, uppercased. For example, "ana maria lopez"
    /// gives "AM". A blank display name gives an empty string, and removing empty entries means
    /// part[0] is never read on an empty part.
    /// </summary>
    public string Initials => string.Concat(DisplayName
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2)
        .Select(part => char.ToUpperInvariant(part[0])));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoleKey))]
    [NotifyPropertyChangedFor(nameof(RoleValue))]
    [NotifyPropertyChangedFor(nameof(CanToggleViewOnly))]
    [NotifyPropertyChangedFor(nameof(CanEditPermissions))]
    [NotifyPropertyChangedFor(nameof(IsAdministrator))]
    [NotifyPropertyChangedFor(nameof(EffectiveAccessTitleKey))]
    [NotifyPropertyChangedFor(nameof(EffectiveAccessDescriptionKey))]
    [NotifyPropertyChangedFor(nameof(ActionPermissionSummaryKey))]
    [NotifyPropertyChangedFor(nameof(HasPendingChanges))]
    private Role role;

    public string RoleKey => Role == Role.Admin ? "RoleAdmin" : "RoleUser";

    public string RoleValue
    {
        get => Role == Role.Admin ? "Admin" : "User";
        // Writes are ignored while the role is locked. Any text other than "Admin" or "User"
        // (case-insensitive) also leaves Role unchanged, so the binding falls back to the current
        // value.
        set
        {
            if (!CanChangeRole)
            {
                return;
            }

            if (string.Equals(value, "Admin", StringComparison.OrdinalIgnoreCase))
            {
                Role = Role.Admin;
            }
            else if (string.Equals(value, "User", StringComparison.OrdinalIgnoreCase))
            {
                Role = Role.User;
            }
        }
    }

    /// <summary>
    /// CanChangeRole, CanEditUserName and CanToggleActive share one rule built only from init-only
    /// values, so they never change after construction and raise no notifications.
    /// </summary>
    public bool CanChangeRole => !IsProtectedAdmin && !IsCurrentUser;

    public bool CanEditUserName => !IsProtectedAdmin && !IsCurrentUser;

    public bool HasLoginIdentifierRestriction => !CanEditUserName;

    /// <summary>
    /// When both locks apply, the protected-admin message takes precedence.
    /// </summary>
    public string LoginIdentifierRestrictionKey => IsProtectedAdmin
        ? "ProtectedAdminLoginIdentifierLocked"
        : "CurrentUserLoginIdentifierLocked";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveAccessTitleKey))]
    [NotifyPropertyChangedFor(nameof(EffectiveAccessDescriptionKey))]
    [NotifyPropertyChangedFor(nameof(HasPendingChanges))]
    private bool isActive;

    public bool CanToggleActive => !IsProtectedAdmin && !IsCurrentUser;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveAccessTitleKey))]
    [NotifyPropertyChangedFor(nameof(EffectiveAccessDescriptionKey))]
    [NotifyPropertyChangedFor(nameof(ActionPermissionSummaryKey))]
    [NotifyPropertyChangedFor(nameof(HasPendingChanges))]
    private bool isViewOnly;

    /// <summary>
    /// Depends on Role, which is why role changes notify it. Administrators cannot be made
    /// read-only, and users cannot toggle their own read-only state.
    /// </summary>
    public bool CanToggleViewOnly => !IsCurrentUser && Role != Role.Admin;

    public bool CanEditPermissions => Role != Role.Admin;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionPermissionSummaryKey))]
    [NotifyPropertyChangedFor(nameof(HasPendingChanges))]
    private bool canManagePayments;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionPermissionSummaryKey))]
    [NotifyPropertyChangedFor(nameof(HasPendingChanges))]
    private bool canManageExpenses;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionPermissionSummaryKey))]
    [NotifyPropertyChangedFor(nameof(HasPendingChanges))]
    private bool canDeleteRecords;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionPermissionSummaryKey))]
    [NotifyPropertyChangedFor(nameof(HasPendingChanges))]
    private bool canManageBackups;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionPermissionSummaryKey))]
    [NotifyPropertyChangedFor(nameof(HasPendingChanges))]
    private bool canViewAuditLog;

    public string MobileTeamMemberId { get; init; } = string.Empty;

    public string PreferredMobileSessionId { get; init; } = string.Empty;

    /// <summary>
    /// The phone counts, the phone-association flag and NewPassword are not in the snapshot, so
    /// editing them never marks the row as changed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAuthorizedPhones))]
    private int authorizedPhoneCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAssociatedPhones))]
    private int associatedPhoneCount;

    [ObservableProperty]
    private bool isPhoneAssociationKnown;

    public bool HasMobileMapping => !string.IsNullOrWhiteSpace(MobileTeamMemberId);

    public bool HasAuthorizedPhones => AuthorizedPhoneCount > 0;

    public bool HasAssociatedPhones => AssociatedPhoneCount > 0;

    [ObservableProperty]
    private string newPassword = string.Empty;

    public bool IsAdministrator => Role == Role.Admin;

    public bool HasAccountProtectionNotice => IsProtectedAdmin || IsCurrentUser;

    public string AccountProtectionNoticeKey => IsProtectedAdmin
        ? "ProtectedAdministratorSafetyNotice"
        : "CurrentAccountSafetyNotice";

    /// <summary>
    /// Precedence is inactive, then administrator, then read-only, then custom. For example, an
    /// inactive admin shows the disabled title.
    /// </summary>
    public string EffectiveAccessTitleKey => !IsActive
        ? "EffectiveAccessDisabledTitle"
        : IsAdministrator
            ? "EffectiveAccessAdministratorTitle"
            : IsViewOnly
                ? "EffectiveAccessReadOnlyTitle"
                : "EffectiveAccessCustomTitle";

    public string EffectiveAccessDescriptionKey => !IsActive
        ? "EffectiveAccessDisabledDescription"
        : IsAdministrator
            ? "EffectiveAccessAdministratorDescription"
            : IsViewOnly
                ? "EffectiveAccessReadOnlyDescription"
                : "EffectiveAccessCustomDescription";

    /// <summary>
    /// Administrator comes first and read-only overrides the flags. After that, all five flags give
    /// "All", at least one gives "Selected" and none gives "No". For example, payments alone gives
    /// "SelectedSensitiveActionsAllowed".
    /// </summary>
    public string ActionPermissionSummaryKey => IsAdministrator
        ? "AdministratorPermissionsManagedAutomatically"
        : IsViewOnly
            ? "ReadOnlyOverridesActionPermissions"
            : CanManagePayments && CanManageExpenses && CanDeleteRecords && CanManageBackups && CanViewAuditLog
                ? "AllSensitiveActionsAllowed"
                : CanManagePayments || CanManageExpenses || CanDeleteRecords || CanManageBackups || CanViewAuditLog
                    ? "SelectedSensitiveActionsAllowed"
                    : "NoSensitiveActionsAllowed";

    private UserPermissionSnapshot _baseline;

    /// <summary>
    /// Without this guard, the notifications fired during FromUser's object initializer would
    /// compare against a default snapshot and report changes that do not exist.
    /// </summary>
    private bool _hasBaseline;

    public bool HasPendingChanges => _hasBaseline && CurrentSnapshot() != _baseline;

    public static UserPermissionItem FromUser(User user, int currentUserId)
    {
        // Role is assigned before the permission flags, so the explicit values below overwrite
        // anything OnRoleChanged set. Admins are given every flag and are never read-only here.
        // IsProtectedAdmin uses an ordinal, case-sensitive match.
        var item = new UserPermissionItem
        {
            Id = user.Id,
            PublicId = user.PublicId,
            FullName = user.FullName,
            UserName = user.UserName,
            IsCurrentUser = user.Id == currentUserId,
            IsProtectedAdmin = user.UserName.Equals("admin", StringComparison.Ordinal),
            Role = user.Role,
            IsActive = user.IsActive,
            IsViewOnly = user.Role != Role.Admin && user.IsViewOnly,
            CanManagePayments = user.Role == Role.Admin || user.CanManagePayments,
            CanManageExpenses = user.Role == Role.Admin || user.CanManageExpenses,
            CanDeleteRecords = user.Role == Role.Admin || user.CanDeleteRecords,
            CanManageBackups = user.Role == Role.Admin || user.CanManageBackups,
            CanViewAuditLog = user.Role == Role.Admin || user.CanViewAuditLog,
            MobileTeamMemberId = user.MobileTeamMemberId,
            PreferredMobileSessionId = user.PreferredMobileSessionId
        };
        // The baseline is taken after every property is assigned, so a freshly loaded row reports
        // no pending changes.
        item.CaptureBaseline();
        return item;
    }

    /// <summary>
    /// Records the persisted account state as the dialog's pending-change baseline.
    /// </summary>
    private void CaptureBaseline()
    {
        _baseline = CurrentSnapshot();
        _hasBaseline = true;
        // _hasBaseline and _baseline are plain fields, so the change to HasPendingChanges has to
        // be announced by hand.
        OnPropertyChanged(nameof(HasPendingChanges));
    }

    /// <summary>
    /// The names are trimmed, so adding or removing only leading or trailing spaces does not count
    /// as a pending change.
    /// </summary>
    private UserPermissionSnapshot CurrentSnapshot() => new(
        FullName.Trim(),
        UserName.Trim(),
        Role,
        IsActive,
        IsViewOnly,
        CanManagePayments,
        CanManageExpenses,
        CanDeleteRecords,
        CanManageBackups,
        CanViewAuditLog);

    /// <summary>
    /// Runs after Role has changed. Promoting to Admin clears view-only and grants every action
    /// flag. Demoting from Admin clears every action flag and leaves IsViewOnly false. A change
    /// between other roles leaves the flags alone. Each assignment raises its own notifications,
    /// including HasPendingChanges.
    /// </summary>
    partial void OnRoleChanged(Role oldValue, Role newValue)
    {
        if (newValue == Role.Admin)
        {
            IsViewOnly = false;
            CanManagePayments = true;
            CanManageExpenses = true;
            CanDeleteRecords = true;
            CanManageBackups = true;
            CanViewAuditLog = true;
        }
        else if (oldValue == Role.Admin)
        {
            CanManagePayments = false;
            CanManageExpenses = false;
            CanDeleteRecords = false;
            CanManageBackups = false;
            CanViewAuditLog = false;
        }
    }

    /// <summary>
    /// Immutable user state compared against the baseline to detect pending changes.
    /// </summary>
    private readonly record struct UserPermissionSnapshot(
        string FullName,
        string UserName,
        Role Role,
        bool IsActive,
        bool IsViewOnly,
        bool CanManagePayments,
        bool CanManageExpenses,
        bool CanDeleteRecords,
        bool CanManageBackups,
        bool CanViewAuditLog);
}
