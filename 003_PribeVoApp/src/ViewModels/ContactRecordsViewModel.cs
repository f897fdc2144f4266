using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

/// <summary>
/// The contact-records module: every logged call and message, newest first, flat and grouped by
/// candidate. Calls and messages imported from a phone show where they came from.
/// </summary>
public sealed partial class ContactRecordsViewModel : ObservableObject
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly Action<AppOperation> _demandOperation;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private ContactRecordItem? selectedRecord;

    [ObservableProperty]
    private bool isBusy;

    public ContactRecordsViewModel(
        IAppDbContextFactory dbContextFactory,
        ILanguageService language,
        Action<AppOperation> demandOperation)
    {
        _dbContextFactory = dbContextFactory;
        Language = language;
        _demandOperation = demandOperation;
    }

    public ILanguageService Language { get; }
    public ObservableCollection<ContactRecordItem> Records { get; } = [];
    public ObservableCollection<ContactCandidateGroup> Groups { get; } = [];
    public bool HasRecords => Records.Count > 0;

    /// <summary>
    /// Asks the phone inbox to fetch new actions now; its import reloads this list when done.
    /// </summary>
    public Action? RequestMobileRefresh { get; set; }

    /// <summary>
    /// Opening the module reads the database at once and asks the phone inbox for anything newer.
    /// </summary>
    public Task LoadAsync()
    {
        RequestMobileRefresh?.Invoke();
        return ReloadFromDatabaseAsync();
    }

    /// <summary>
    /// Keeps the selected record selected when it is still stored.
    /// </summary>
    public async Task ReloadFromDatabaseAsync()
    {
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var rows = await (from log in db.CandidateCallLogs.AsNoTracking()
                              join student in db.Students.AsNoTracking() on log.StudentId equals student.Id
                              join receipt in db.MobileContactActionReceipts.AsNoTracking()
                                  on (int?)log.Id equals receipt.CandidateCallLogId into receipts
                              from receipt in receipts.DefaultIfEmpty()
                              orderby log.CalledAt descending, log.Id descending
                              select new { Log = log, student.FullName, student.RegistrationNumber, Receipt = receipt })
                .ToListAsync();

            var selectedId = SelectedRecord?.Id;
            Records.Clear();
            foreach (var row in rows)
            {
                var channel = CandidateCommunicationRoutePolicy.StoredMessageChannel(row.Log.ContactType);
                Records.Add(new ContactRecordItem
                {
                    Log = row.Log,
                    StudentName = row.FullName,
                    RegistrationNumber = row.RegistrationNumber,
                    DisplayResult = CommunicationOutcomePresentation.Label(Language, row.Log.Result),
                    DisplayContactType = channel is { } messageChannel
                        ? CandidateCommunicationRoutePolicy.MessageRecordLabel(messageChannel)
                        : Language["CallLogged"],
                    SourceLabel = row.Receipt is null
                        ? string.Empty
                        : string.Join(" · ", new[] { row.Receipt.ActorDisplayName, row.Receipt.SourceDeviceLabel }
                            .Where(part => !string.IsNullOrWhiteSpace(part))),
                    PortalAccountReference = row.Receipt?.PortalAccountReference ?? string.Empty,
                    FollowUpOnUtc = row.Receipt?.FollowUpOnUtc
                });
            }

            Groups.Clear();
            foreach (var group in Records.GroupBy(item => item.Log.StudentId))
            {
                var interactions = group.ToList();
                Groups.Add(new ContactCandidateGroup
                {
                    StudentId = group.Key,
                    StudentName = interactions[0].StudentName,
                    RegistrationNumber = interactions[0].RegistrationNumber,
                    Interactions = interactions
                });
            }

            SelectedRecord = Records.FirstOrDefault(item => item.Id == selectedId);
            OnPropertyChanged(nameof(HasRecords));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanDelete() => SelectedRecord is not null && AppPermissionService.CanDeleteRecords;

    /// <summary>
    /// Deletes the selected record; a phone receipt pointing at it stays, unlinked, so the same
    /// phone action is not imported again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        if (SelectedRecord is not { } record) return;
        _demandOperation(AppOperation.Delete);
        await using (var db = _dbContextFactory.CreateDbContext())
        {
            var stored = await db.CandidateCallLogs.SingleOrDefaultAsync(log => log.Id == record.Id);
            if (stored is not null)
            {
                db.CandidateCallLogs.Remove(stored);
                await db.SaveChangesAsync();
                await AuditLogService.RecordAsync(
                    _dbContextFactory,
                    "contact_record_deleted",
                    "contactrecords",
                    $"{record.StudentName} ({record.RegistrationNumber})",
                    record.Id,
                    $"{record.DisplayContactType} {record.CalledAt:yyyy-MM-dd HH:mm}");
            }
        }

        SelectedRecord = null;
        await ReloadFromDatabaseAsync();
    }
}
