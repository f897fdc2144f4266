using System;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using MaterialDesignThemes.Wpf;

namespace PribeVo.App.ViewModels;

// Single nav entry. AdminOnly=true hides it from non-Admin users; PermissionKey names the right a
// non-admin entry also needs.
public sealed record ModuleItemViewModel(string Key, string TitleKey, PackIconKind Icon, bool AdminOnly = false, string PermissionKey = "")
{
    /// <summary>
    /// The account's own rights decide, whatever the licence: a read-only licence takes writes
    /// away, not pages. Archives go with the right to delete (archiving is how candidates are
    /// deleted); an inactive administrator counts as no administrator.
    /// </summary>
    public bool IsVisibleFor(User user)
    {
        var rights = AppPermissionMatrix.Evaluate(user, isReadOnly: false);
        if (AdminOnly && user is not { IsActive: true, Role: Role.Admin })
        {
            return false;
        }

        return PermissionKey switch
        {
            "archives" => rights.CanDeleteRecords,
            "payments" => rights.CanManagePayments,
            "expenses" => rights.CanManageExpenses,
            "audit" => rights.CanViewAuditLog,
            "backups" => rights.CanViewBackups,
            _ => true
        };
    }
}
