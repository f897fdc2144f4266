using System;
using PribeVo.Core.Models;
using MaterialDesignThemes.Wpf;

namespace PribeVo.App.ViewModels;

// Single nav entry. AdminOnly=true hides it from non-Admin users.
public sealed record ModuleItemViewModel(string Key, string TitleKey, PackIconKind Icon, bool AdminOnly = false, string PermissionKey = "")
{
    /// <summary>
    /// PermissionKey is ignored here, so non-admin entries show for every role.
    /// </summary>
    public bool IsVisibleFor(Role role) => !AdminOnly || role == Role.Admin;
}
