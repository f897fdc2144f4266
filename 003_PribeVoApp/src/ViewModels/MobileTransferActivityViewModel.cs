/*
 * Tracks document transfers from phones and the upload of school data to phones as a list of at
 * most 100 rows with one selected, and exposes the selected row's text, icon, colour and progress
 * for binding. Update, UpdateSync, SetReading, SetFailure and Finish each rebuild an immutable row
 * and store it through Put, and they set or clear a removal deadline in _dismissAt. Rows past
 * their deadline leave only when RefreshAvailability runs. Ids in _reading are shielded from
 * status updates, and ids in _finished are ignored until Dispose. Each change ends in
 * NotifyPresentation so bindings and the review and retry commands re-evaluate.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using PribeVo.App.Services;
using PribeVo.Core.Services;
namespace PribeVo.App.ViewModels;
public sealed partial class MobileTransferActivityViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Fixed id of the single outbound sync row; Title and UpdateSync match on it.
    /// </summary>
    internal const string OutboundSyncId = "outbound-sync";
    private readonly List<TransferRow> _rows = [];
    /// <summary>
    /// Ids being read after review; Update skips their status, and while any are present, Update
    /// and UpdateSync do not move the selection.
    /// </summary>
    private readonly HashSet<string> _reading = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids that have finished; Update drops later status for them, and entries leave only in
    /// Dispose.
    /// </summary>
    private readonly HashSet<string> _finished = new(StringComparer.Ordinal);
    /// <summary>
    /// Deadline after which RefreshAvailability removes a row; rows with no entry stay until
    /// replaced or removed.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _dismissAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Both callbacks receive the selected row id from the review and retry commands.
    /// </summary>
    private readonly Func<string, Task> _review;
    private readonly Func<string, Task> _retry;
    private string? _selectedId;
    /// <summary>
    /// Clock used for every deadline, so removal timing follows whatever clock is supplied; it
    /// defaults to UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    [ObservableProperty]
    private bool isExpanded;
    [ObservableProperty]
    private bool isBusy;
    public MobileTransferActivityViewModel(
        ILanguageService language,
        Func<string, Task> review,
        Func<string, Task> retry,
        Func<DateTimeOffset>? now = null)
    {
        Language = language;
        _review = review;
        _retry = retry;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Held for the object's lifetime; Dispose unsubscribes.
        Language.PropertyChanged += OnLanguageChanged;
    }

    public ILanguageService Language { get; }
    public FlowDirection FlowDirection =>
        Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// Null when no row has the selected id, as with an empty list; the properties below fall back
    /// to empty text or defaults then.
    /// </summary>
    private TransferRow? Selected =>
        _rows.FirstOrDefault(row => row.Id == _selectedId);
    public bool HasItems => _rows.Count > 0;
    public bool HasMultiple => _rows.Count > 1;
    public int ActiveCount => _rows.Count(row => row.IsActive);
    /// <summary>
    /// The count fills {0} of the localized format, so three active rows give that text with 3.
    /// </summary>
    public string ToolbarText => ActiveCount <= 0
        ? Language["TransfersTitle"]
        : string.Format(Language["TransferActiveCount"], ActiveCount);
    /// <summary>
    /// Example: three rows with the second selected gives "2 / 3"; an unmatched id makes FindIndex
    /// return -1 and shows "0 / 3".
    /// </summary>
    public string Position => !HasItems
        ? "0 / 0"
        : $"{_rows.FindIndex(row => row.Id == _selectedId) + 1} / {_rows.Count}";
    /// <summary>
    /// The sync row always has its own title; document rows pass ItemIndex and ItemCount as {0} and
    /// {1}.
    /// </summary>
    public string Title => Selected is { Id: OutboundSyncId }
        ? Language["TransferSchoolData"]
        : Selected is { } row
            ? string.Format(
                Language["TransferDocumentNumber"],
                row.ItemIndex,
                row.ItemCount)
            : Language["TransferEmpty"];
    public string Device => Selected?.DeviceLabel ?? string.Empty;
    public string Direction => Language[Selected?.IsOutbound == true
        ? "TransferToPhone"
        : "TransferToComputer"];
    /// <summary>
    /// A reviewable part of a batch whose siblings are not all ready shows the batch-part text
    /// instead of its own stage key.
    /// </summary>
    public string StageText => Language[SelectedWaitingForBatch
        ? "TransferBatchPartReady"
        : Selected?.StageKey ?? "TransferEmpty"];
    public string Detail => Language[SelectedWaitingForBatch
        ? "TransferBatchPartReadyHint"
        : Selected?.DetailKey ?? "TransferEmptyHint"];
    /// <summary>
    /// Checked in order: error, reading, complete or received, outbound, then the default icon.
    /// </summary>
    public PackIconKind StageIcon => Selected is { IsError: true }
        ? (PackIconKind)187
        : Selected?.StageKey == "TransferReading"
            ? (PackIconKind)6565
            : Selected is { IsComplete: true } || Selected?.StageKey == "TransferReceived"
                ? (PackIconKind)1669
                : Selected?.IsOutbound == true
                    ? (PackIconKind)6914
                    : (PackIconKind)2507;
    /// <summary>
    /// Error colour wins over completion; anything else gets the neutral colour.
    /// </summary>
    public string StatusColor => Selected is { IsError: true }
        ? "#A85A16"
        : Selected is { IsComplete: true } || Selected?.StageKey == "TransferReceived"
            ? "#167851"
            : "#234B70";
    /// <summary>
    /// Working rows without a percent, that is any stage but Downloading or a download without a
    /// positive total, get a moving bar.
    /// </summary>
    public bool IsIndeterminate => Selected is { IsWorking: true, Percent: null };
    public bool ShowProgress => Selected?.IsWorking == true;
    public double Progress => Selected?.Percent ?? 0;
    /// <summary>
    /// Example: 5,242,880 of 10,485,760 bytes at 50 percent gives "50% · 5.0 / 10.0" with the
    /// localized megabyte unit after each size.
    /// </summary>
    public string ProgressText => Selected is { TotalBytes: > 0, Percent: not null } progress
        ? string.Format(CultureInfo.CurrentCulture, "{0:0}% · {1} / {2}",
            progress.Percent, FormatBytes(progress.BytesTransferred), FormatBytes(progress.TotalBytes!.Value))
        : string.Empty;
    /// <summary>
    /// A batch can be reviewed only when every item is ready: for ItemCount 3, three rows with that
    /// BatchId must have CanReview, and a multi-item row without BatchId never qualifies.
    /// </summary>
    public bool CanReview => !IsBusy && Selected is { CanReview: true } row
        && (row.ItemCount <= 1
            || (!string.IsNullOrEmpty(row.BatchId)
                && _rows.Count(item => item.BatchId == row.BatchId && item.CanReview) == row.ItemCount));
    public bool CanRetry => !IsBusy && Selected?.CanRetry == true;
    /// <summary>
    /// The opposite case for batches: this row is ready but fewer than ItemCount rows of its batch
    /// are.
    /// </summary>
    private bool SelectedWaitingForBatch => Selected is { CanReview: true, ItemCount: > 1 } row
        && !string.IsNullOrEmpty(row.BatchId)
        && _rows.Count(item => item.BatchId == row.BatchId && item.CanReview) < row.ItemCount;

    /// <summary>
    /// The guards run in order; each early return leaves rows, selection and notifications
    /// untouched.
    /// </summary>
    internal void Update(
        MobileDocumentTransferStatus transfer,
        string? replacesId = null)
    {
        if (_finished.Contains(transfer.Id)) return;
        // Imported or existing items finish the id, so the row goes and later reports for that id
        // are ignored.
        if (transfer.Stage is MobileDocumentTransferStage.Imported
            or MobileDocumentTransferStage.ExistingIgnored)
        {
            Finish(new[] { transfer.Id });
            return;
        }
        // The row under the old id is dropped before lookup, and the selection follows it to the
        // new id.
        if (replacesId is not null)
        {
            _rows.RemoveAll(row => row.Id == replacesId);
            if (_selectedId == replacesId) _selectedId = transfer.Id;
        }
        var existing = _rows.FirstOrDefault(row => row.Id == transfer.Id);
        // Receipt-unconfirmed, ready, completed or failed reports for ids without a row create
        // nothing; they only update rows already shown.
        if (existing is null && transfer.ErrorCode == "receipt_unconfirmed")
            return;
        if (existing is null && transfer.Stage
            is MobileDocumentTransferStage.ReadyToDownload
            or MobileDocumentTransferStage.Completed
            or MobileDocumentTransferStage.Failed)
            return;
        // Cancelled or expired transfers vanish at once rather than after a delay.
        if (transfer.Stage is MobileDocumentTransferStage.Cancelled
            or MobileDocumentTransferStage.Expired)
        {
            _rows.RemoveAll(row => row.Id == transfer.Id);
            RefreshAvailability();
            return;
        }
        // A row being read keeps its reading stage until EndReading, Finish or SetFailure releases
        // it.
        if (_reading.Contains(transfer.Id)) return;
        var row = FromTransfer(transfer);
        Put(row);
        // Completed rows leave after 4 seconds and inactive errors after 8; TryAdd keeps the first
        // deadline, so repeated reports do not postpone removal, and a row back in progress loses
        // its deadline.
        if (row.IsComplete || (row.IsError && !row.IsActive))
            _dismissAt.TryAdd(row.Id, _now().AddSeconds(row.IsError ? 8 : 4));
        else _dismissAt.Remove(row.Id);
        // The selection jumps here only when nothing is being read and the row is new, nothing is
        // selected, the stage is uploading, downloading or validating, or the row has just entered
        // an error stage.
        if (_reading.Count == 0 && (existing is null || _selectedId is null
            || transfer.Stage is
                MobileDocumentTransferStage.PhoneUploading or
                MobileDocumentTransferStage.Downloading or
                MobileDocumentTransferStage.Validating || (row.IsError && existing?.StageKey != row.StageKey)))
            _selectedId = row.Id;
        // The panel opens for a new row or when an error stage changes.
        if ((existing is null && transfer.Stage != MobileDocumentTransferStage.Completed)
            || (row.IsError && existing?.StageKey != row.StageKey))
            IsExpanded = true;
        NotifyPresentation();
    }
    /// <summary>
    /// Shows the upload of school data to the phones as one outbound row. Waiting and Disabled
    /// leave no row. A finished upload goes after 4 seconds and an interrupted one after 8, as
    /// for documents; an interruption opens the panel with its reason and a retry.
    /// </summary>
    internal void UpdateSync(MobileOperationalSyncState state)
    {
        if (state is MobileOperationalSyncState.Waiting or MobileOperationalSyncState.Disabled)
        {
            _rows.RemoveAll(row => row.Id == OutboundSyncId);
            _dismissAt.Remove(OutboundSyncId);
            RefreshAvailability();
            return;
        }
        // Any state other than Syncing and Synchronized counts as interrupted, which makes the row
        // an error with retry.
        var sending = state == MobileOperationalSyncState.Syncing;
        var done = state == MobileOperationalSyncState.Synchronized;
        var detail = state switch
        {
            MobileOperationalSyncState.Syncing => "TransferSyncSendingHint",
            MobileOperationalSyncState.Synchronized => "TransferSyncAvailableHint",
            MobileOperationalSyncState.NotConnected => "TransferSyncReconnectHint",
            MobileOperationalSyncState.PayloadTooLarge => "TransferSyncTooLargeHint",
            MobileOperationalSyncState.Rejected => "TransferSyncRejectedHint",
            _ => "TransferSyncInterruptedHint"
        };
        var previous = _rows.FirstOrDefault(row => row.Id == OutboundSyncId);
        // Positional values: no batch, no device, item 1 of 1, outbound, active and working only
        // while sending, never reviewable, and no byte counts, so progress is indeterminate.
        var row = new TransferRow(OutboundSyncId, null, string.Empty, 1, 1, true,
            sending ? "TransferSyncSending" : done ? "TransferSyncAvailable" : "TransferSyncInterrupted",
            detail, sending, sending, !sending && !done, done, false, !sending && !done, 0, null, null);
        Put(row);
        // Assignment, unlike TryAdd in Update, resets the deadline on every report, so repeated
        // Synchronized reports push removal later.
        if (sending) _dismissAt.Remove(OutboundSyncId);
        else _dismissAt[OutboundSyncId] = _now().AddSeconds(done ? 4 : 8);
        // Only a changed interruption reason selects the row and reopens the panel, so a repeat of
        // the same state does not undo a dismiss.
        if (row.IsError && previous?.DetailKey != row.DetailKey && _reading.Count == 0)
        {
            _selectedId = OutboundSyncId;
            IsExpanded = true;
        }
        NotifyPresentation();
    }
    /// <summary>
    /// Ids without a row are skipped and not added to _reading; a failed read gets retry and an
    /// 8-second deadline, and the last matching id ends up selected.
    /// </summary>
    internal void SetReading(IEnumerable<string> captureIds, bool failed = false)
    {
        foreach (var id in captureIds)
            if (_rows.FirstOrDefault(item => item.Id == id) is { } row)
            {
                if (failed) _reading.Remove(id);
                else _reading.Add(id);
                _selectedId = id;
                if (failed) _dismissAt[id] = _now().AddSeconds(8);
                else _dismissAt.Remove(id);
                Put(row with {
                    StageKey = failed ? "TransferReadingFailed" : "TransferReading",
                    DetailKey = failed
                        ? "TransferReadingFailedHint"
                        : "TransferReadingHint",
                    IsWorking = !failed,
                    IsActive = !failed,
                    IsError = failed,
                    IsComplete = false,
                    CanReview = false,
                    CanRetry = failed,
                    Percent = null
                });
            }
        // Opens whenever any row exists, even if no id matched.
        IsExpanded = HasItems;
        NotifyPresentation();
    }
    /// <summary>
    /// Only lifts the shield; the row keeps its reading stage until the next Update for that id
    /// replaces it.
    /// </summary>
    internal void EndReading(IEnumerable<string> captureIds)
    {
        foreach (var id in captureIds) _reading.Remove(id);
    }
    internal void Finish(IEnumerable<string> captureIds)
    {
        // Materialized once so the ids are enumerated a single time; ids without a row are still
        // marked finished.
        var ids = captureIds.ToArray();
        foreach (var id in ids)
        {
            _reading.Remove(id);
            _dismissAt.Remove(id);
            _rows.RemoveAll(row => row.Id == id);
            _finished.Add(id);
        }
        RefreshAvailability();
    }
    /// <summary>
    /// Every id gets an 8-second deadline even without a row; RefreshAvailability later clears that
    /// entry.
    /// </summary>
    internal void SetFailure(IEnumerable<string> captureIds)
    {
        foreach (var id in captureIds)
        {
            _reading.Remove(id);
            _dismissAt[id] = _now().AddSeconds(8);
            if (_rows.FirstOrDefault(item => item.Id == id) is { } row)
                Put(row with {
                    StageKey = "TransferFailed",
                    DetailKey = "TransferFailedHint",
                    IsActive = false,
                    IsWorking = false,
                    IsError = true,
                    IsComplete = false,
                    CanReview = false,
                    CanRetry = true,
                    Percent = null
                });
        }
        IsExpanded = HasItems;
        NotifyPresentation();
    }
    internal void RefreshAvailability()
    {
        // A deadline equal to now counts as expired.
        var expired = _dismissAt.Where(pair => pair.Value <= _now())
            .Select(pair => pair.Key).ToArray();
        foreach (var id in expired)
        {
            _rows.RemoveAll(row => row.Id == id);
            _dismissAt.Remove(id);
        }
        EnsureSelection();
        // An empty list cannot stay open.
        if (!HasItems) IsExpanded = false;
        NotifyPresentation();
    }
    [RelayCommand]
    private void Toggle() => IsExpanded = HasItems && !IsExpanded;
    [RelayCommand]
    private void Dismiss() => IsExpanded = false;
    [RelayCommand]
    private void Previous() => SelectRelative(-1);
    [RelayCommand]
    private void Next() => SelectRelative(1);
    [RelayCommand(CanExecute = nameof(CanReview))]
    private async Task ReviewAsync()
    {
        if (_selectedId is null) return;
        IsBusy = true; NotifyPresentation();
        try { await _review(_selectedId); }
        finally { IsBusy = false; NotifyPresentation(); }
    }
    [RelayCommand(CanExecute = nameof(CanRetry))]
    private async Task RetryAsync()
    {
        if (_selectedId is null) return;
        IsBusy = true; NotifyPresentation();
        try { await _retry(_selectedId); }
        finally { IsBusy = false; NotifyPresentation(); }
    }
    /// <summary>
    /// Wraps around: with three rows, index 0 and offset -1 give (0 - 1 + 3) % 3 = 2, the last row;
    /// an unmatched selection (-1) moving forward lands on row 0.
    /// </summary>
    private void SelectRelative(int offset)
    {
        if (_rows.Count == 0) return;
        var index = _rows.FindIndex(row => row.Id == _selectedId);
        _selectedId = _rows[(index + offset + _rows.Count) % _rows.Count].Id;
        NotifyPresentation();
    }
    /// <summary>
    /// New rows go to the front. Above 100 rows the oldest inactive unselected row is removed, or
    /// the last row when none qualifies.
    /// </summary>
    private void Put(TransferRow row)
    {
        var index = _rows.FindIndex(item => item.Id == row.Id);
        if (index >= 0) _rows[index] = row;
        else _rows.Insert(0, row);
        while (_rows.Count > 100)
        {
            var removeIndex = _rows.FindLastIndex(item => !item.IsActive && item.Id != _selectedId);
            _rows.RemoveAt(removeIndex >= 0 ? removeIndex : _rows.Count - 1);
        }
        EnsureSelection();
    }
    /// <summary>
    /// Falls back to the newest row, or null when the list is empty.
    /// </summary>
    private void EnsureSelection()
    {
        if (_rows.All(row => row.Id != _selectedId))
            _selectedId = _rows.FirstOrDefault()?.Id;
    }
    /// <summary>
    /// Below 1 MiB sizes are whole kilobytes, so 1536 bytes rounds 1.5 to "2"; larger sizes keep
    /// one decimal, so 3,145,728 bytes gives "3.0".
    /// </summary>
    private string FormatBytes(long bytes) => bytes < (1L << 20)
        ? $"{bytes / 1024.0:0} {Language["TransferKilobytes"]}"
        : $"{bytes / 1048576.0:0.0} {Language["TransferMegabytes"]}";
    /// <summary>
    /// The stage key is "Transfer" plus the stage name, such as TransferDownloading, with "Hint"
    /// added for the detail; receipt_unconfirmed overrides both. Percent exists only while
    /// downloading with a positive total and is clamped, so 150 of 100 bytes gives 100. Only
    /// ReadyToDownload allows review; ReceiptPending, Verifying and Failed allow retry.
    /// </summary>
    private static TransferRow FromTransfer(MobileDocumentTransferStatus transfer)
    {
        var stage = transfer.Stage;
        var request = transfer.Id.StartsWith("request:", StringComparison.Ordinal)
            || stage is MobileDocumentTransferStage.Cancelled or MobileDocumentTransferStage.Expired;
        var complete = transfer.Stage is MobileDocumentTransferStage.Completed;
        var error = transfer.Stage is MobileDocumentTransferStage.Failed
            or MobileDocumentTransferStage.Imported or MobileDocumentTransferStage.ExistingIgnored;
        var receiptUnconfirmed = transfer.ErrorCode == "receipt_unconfirmed";
        var key = receiptUnconfirmed ? "TransferReceiptUnconfirmed" : $"Transfer{transfer.Stage}";
        var active = transfer.Stage is MobileDocumentTransferStage.Requesting
            or MobileDocumentTransferStage.PhoneUploading
            or MobileDocumentTransferStage.Downloading
            or MobileDocumentTransferStage.Validating;
        double? percent = transfer.Stage == MobileDocumentTransferStage.Downloading
            && transfer.TotalBytes is > 0
            ? Math.Clamp(transfer.BytesTransferred * 100.0 / transfer.TotalBytes.Value, 0, 100)
            : null;
        return new TransferRow(transfer.Id, transfer.BatchId,
            transfer.DeviceLabel, transfer.ItemIndex, transfer.ItemCount, request,
            key, $"{key}Hint", !complete && !error && !receiptUnconfirmed, active,
            error || receiptUnconfirmed || transfer.Stage == MobileDocumentTransferStage.Retrying,
            complete, transfer.Stage == MobileDocumentTransferStage.ReadyToDownload,
            transfer.Stage == MobileDocumentTransferStage.ReceiptPending
            || transfer.Stage is MobileDocumentTransferStage.Verifying or MobileDocumentTransferStage.Failed,
            transfer.BytesTransferred, transfer.TotalBytes, percent);
    }
    /// <summary>
    /// "Item[]" is the name WPF bindings use for indexer changes, so new translations refresh all
    /// text.
    /// </summary>
    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "CurrentCulture" or "Item[]") NotifyPresentation();
    }
    /// <summary>
    /// An empty property name tells bindings that every property changed, so all computed values
    /// are read again.
    /// </summary>
    private void NotifyPresentation()
    {
        OnPropertyChanged(string.Empty);
        ReviewCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Clearing _finished means ids finished earlier would be accepted again if updates still
    /// arrived.
    /// </summary>
    public void Dispose()
    {
        Language.PropertyChanged -= OnLanguageChanged;
        _rows.Clear();
        _reading.Clear();
        _finished.Clear();
        _dismissAt.Clear();
        IsExpanded = false;
    }
    /// <summary>
    /// Immutable; changes replace the stored row with a copy through Put.
    /// </summary>
    private sealed record TransferRow(string Id, string? BatchId, string DeviceLabel,
        int ItemIndex, int ItemCount, bool IsOutbound, string StageKey,
        string DetailKey, bool IsActive, bool IsWorking, bool IsError,
        bool IsComplete, bool CanReview, bool CanRetry,
        long BytesTransferred, long? TotalBytes, double? Percent);
}
