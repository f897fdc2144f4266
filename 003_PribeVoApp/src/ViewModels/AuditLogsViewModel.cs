using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

/// <summary>
/// The activity journal module: the latest audit entries, newest first, grouped by day and
/// filtered by free text. The journal is append-only, so this view never writes.
/// </summary>
public sealed partial class AuditLogsViewModel : ObservableObject
{
    /// <summary>
    /// Only the newest entries are read; older ones stay in the database.
    /// </summary>
    public const int MaximumEntries = 1000;

    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly IOperationAuthorizationGate _authorizationGate;
    private IReadOnlyList<AuditLogItem> _items = [];
    private bool _loaded;

    public AuditLogsViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language, IOperationAuthorizationGate authorizationGate)
    {
        _dbContextFactory = dbContextFactory;
        Language = language;
        _authorizationGate = authorizationGate;
    }

    public ILanguageService Language { get; }

    public ObservableCollection<AuditLogDayGroup> DayGroups { get; } = [];

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool isLoading;

    public int VisibleCount => DayGroups.Sum(group => group.Count);

    /// <summary>
    /// Loads on the first visit only; RefreshCommand reloads.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (_loaded)
        {
            return;
        }

        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Checked on every load, so a right withdrawn since the last visit empties the journal.
        if (!_authorizationGate.Can(AppPermission.ViewAuditLog))
        {
            _items = [];
            ApplyFilter();
            StatusMessage = Language["PermissionDenied"];
            return;
        }

        IsLoading = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var logs = await db.AuditLogs
                .AsNoTracking()
                .OrderByDescending(log => log.CreatedAt)
                .ThenByDescending(log => log.Id)
                .Take(MaximumEntries)
                .ToListAsync();
            _items = logs.Select(CreateItem).ToArray();
            _loaded = true;
            ApplyFilter();
            StatusMessage = _items.Count == 0
                ? Language["AuditLogsEmpty"]
                : string.Format(CultureInfo.CurrentCulture, Language["AuditLogsLoaded"], _items.Count);
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Matches every word of the search, ignoring case, against the title, description, area and
    /// user of an entry.
    /// </summary>
    private void ApplyFilter()
    {
        var words = SearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var visible = _items.Where(item => words.All(word =>
            item.Title.Contains(word, StringComparison.CurrentCultureIgnoreCase)
            || item.Description.Contains(word, StringComparison.CurrentCultureIgnoreCase)
            || item.Area.Contains(word, StringComparison.CurrentCultureIgnoreCase)
            || item.UserLabel.Contains(word, StringComparison.CurrentCultureIgnoreCase)));

        DayGroups.Clear();
        foreach (var day in visible.GroupBy(item => item.Log.CreatedAt.Date))
        {
            DayGroups.Add(new AuditLogDayGroup { Date = day.Key, Label = DayLabel(day.Key), Items = day.ToArray() });
        }

        OnPropertyChanged(nameof(VisibleCount));
    }

    private string DayLabel(DateTime date)
    {
        var today = AlgeriaBusinessTime.Today;
        return date == today ? Language["Today"]
            : date == today.AddDays(-1) ? Language["Yesterday"]
            : date.ToString("D", Culture);
    }

    private CultureInfo Culture => CultureInfo.GetCultureInfo(Language.CurrentCulture == "ar" ? "ar-DZ" : "fr-DZ");

    private AuditLogItem CreateItem(AuditLog log) => new()
    {
        Log = log,
        Title = ActionTitle(log.ActionKey),
        Description = string.IsNullOrWhiteSpace(log.Details) || log.Details.TrimStart().StartsWith('{')
            ? log.Subject
            : $"{log.Subject} — {log.Details}",
        Area = Language["AuditArea" + PascalCase(log.ModuleKey)],
        UserLabel = !string.IsNullOrWhiteSpace(log.UserDisplayName) ? log.UserDisplayName
            : !string.IsNullOrWhiteSpace(log.UserName) ? log.UserName
            : Language["AuditUserSystem"],
        CreatedDate = log.CreatedAt.ToString("d", Culture),
        CreatedTime = log.CreatedAt.ToString("HH:mm", CultureInfo.InvariantCulture),
        ActionTone = ActionTone(log.ActionKey),
        Icon = ModuleIcon(log.ModuleKey)
    };

    /// <summary>
    /// "exam_result_quick_recorded" reads the entry "AuditActionExamResultQuickRecorded"; an action
    /// without a text shows its own words, "Exam result quick recorded".
    /// </summary>
    private string ActionTitle(string actionKey)
    {
        var key = "AuditAction" + PascalCase(actionKey);
        var title = Language[key];
        if (title != key)
        {
            return title;
        }

        var words = actionKey.Replace('_', ' ').Trim();
        return words.Length == 0 ? key : char.ToUpperInvariant(words[0]) + words[1..];
    }

    private static string PascalCase(string key) => string.Concat(key
        .Split(['_', '-', ' '], StringSplitOptions.RemoveEmptyEntries)
        .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));

    /// <summary>
    /// Removals and refusals read as danger, creations and completions as success, the rest as
    /// information.
    /// </summary>
    private static string ActionTone(string actionKey)
    {
        string[] danger = ["deleted", "cancelled", "revoked", "deactivated", "failed"];
        string[] success = ["created", "added", "completed", "recorded", "login"];
        return danger.Any(word => actionKey.Contains(word, StringComparison.OrdinalIgnoreCase)) ? "danger"
            : success.Any(word => actionKey.Contains(word, StringComparison.OrdinalIgnoreCase)) ? "success"
            : "info";
    }

    private static PackIconKind ModuleIcon(string moduleKey) => moduleKey switch
    {
        "students" => PackIconKind.AccountSchool,
        "payments" => PackIconKind.CashMultiple,
        "expenses" => PackIconKind.CashMinus,
        "lessons" => PackIconKind.CalendarClock,
        "exams" => PackIconKind.ClipboardCheck,
        "instructors" => PackIconKind.AccountTie,
        "vehicles" => PackIconKind.Car,
        "permit_types" => PackIconKind.IdentificationCard,
        "contact_records" => PackIconKind.PhoneOutgoing,
        "smartimport" => PackIconKind.CreationOutline,
        "backup" => PackIconKind.CloudUploadOutline,
        "system" => PackIconKind.ShieldKey,
        _ => PackIconKind.ClipboardTextOutline
    };
}
