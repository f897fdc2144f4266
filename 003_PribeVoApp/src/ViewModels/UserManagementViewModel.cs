/*
 * Holds the two user-role choices for a picker, each with a fixed value and a translation key.
 * RefreshLabels looks up every key in the language service and updates the shown label, so labels
 * stay empty until it is first called.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed class UserRoleOptions : ObservableCollection<UserRoleOption>
{
    public UserRoleOptions()
    {
        Add(new UserRoleOption("Admin", "RoleAdmin"));
        Add(new UserRoleOption("User", "RoleUser"));
    }

    public void RefreshLabels(ILanguageService language)
    {
        foreach (var option in this)
            option.RefreshLabel(language);
    }
}

public sealed class UserRoleOption : ObservableObject
{
    private string labelKey;
    private string _label;

    public UserRoleOption(string value, string labelKey)
    {
        this.labelKey = labelKey;
        _label = string.Empty;
        Value = value;
    }

    public string Value { get; }

    public string Label => _label;

    /// <summary>
    /// SetProperty raises change notification for Label only when the looked-up text differs from
    /// the current one.
    /// </summary>
    internal void RefreshLabel(ILanguageService language)
        => SetProperty(ref _label, language[labelKey], nameof(Label));
}
