/*
 * Splits a snapshot of items into fixed-size pages and exposes the current page's items, a window
 * of up to five page numbers, range figures and navigation commands for binding. SetSource and
 * SetPageSize write the page fields directly and then call UpdatePage. UpdatePage rebuilds the
 * visible items and page options and raises change notifications for every derived property and
 * command state. The CurrentPage setter clamps its value and calls UpdatePage only when the page
 * actually changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PribeVo.App.ViewModels;

public sealed class WorkspacePager<T> : ObservableObject
{
    private IReadOnlyList<T> _source = [];
    private ObservableCollection<T> _visibleItems = [];
    private ObservableCollection<CandidatePageOption> _pageOptions = [];
    private int _currentPage = 1;
    /// <summary>
    /// Kept at 1 or more by SetPageSize.
    /// </summary>
    private int _pageSize = 10;

    public WorkspacePager()
    {
        FirstPageCommand = new RelayCommand(() => CurrentPage = 1, () => CurrentPage > 1);
        PreviousPageCommand = new RelayCommand(() => CurrentPage--, () => CurrentPage > 1);
        NextPageCommand = new RelayCommand(() => CurrentPage++, () => CurrentPage < TotalPages);
        // Math.Max keeps the target page at 1 when there are no pages.
        LastPageCommand = new RelayCommand(() => CurrentPage = Math.Max(1, TotalPages), () => CurrentPage < TotalPages);
        SelectPageCommand = new RelayCommand<int>(page =>
        {
            // Out-of-range page numbers are ignored rather than clamped.
            if (page >= 1 && page <= TotalPages)
            {
                CurrentPage = page;
            }
        });
    }

    public ObservableCollection<T> VisibleItems
    {
        get => _visibleItems;
        private set => SetProperty(ref _visibleItems, value);
    }

    public ObservableCollection<CandidatePageOption> PageOptions
    {
        get => _pageOptions;
        private set => SetProperty(ref _pageOptions, value);
    }

    public int CurrentPage
    {
        get => _currentPage;
        private set
        {
            // Example: with 3 pages a value of 7 becomes 3. With no items the page stays 1.
            var normalized = TotalPages == 0 ? 1 : Math.Clamp(value, 1, TotalPages);
            if (SetProperty(ref _currentPage, normalized))
            {
                UpdatePage();
            }
        }
    }

    public int PageSize => _pageSize;

    public int TotalItems => _source.Count;

    /// <summary>
    /// Example: 23 items at a page size of 10 give Ceiling(2.3) = 3 pages.
    /// </summary>
    public int TotalPages => TotalItems == 0 ? 0 : (int)Math.Ceiling(TotalItems / (double)_pageSize);

    /// <summary>
    /// Example: page 3 of 23 items at size 10 gives a start of 21 and an end of Min(30, 23) = 23.
    /// </summary>
    public int PageStart => TotalItems == 0 ? 0 : ((CurrentPage - 1) * _pageSize) + 1;

    public int PageEnd => TotalItems == 0 ? 0 : Math.Min(CurrentPage * _pageSize, TotalItems);

    public bool HasMultiplePages => TotalPages > 1;

    public IRelayCommand FirstPageCommand { get; }

    public IRelayCommand PreviousPageCommand { get; }

    public IRelayCommand NextPageCommand { get; }

    public IRelayCommand LastPageCommand { get; }

    public IRelayCommand<int> SelectPageCommand { get; }

    public void SetSource(IEnumerable<T> source)
    {
        // Copied to an array, so later changes to the passed collection only appear after another
        // SetSource call.
        _source = source.ToArray();
        _currentPage = 1;
        UpdatePage();
    }

    public void SetPageSize(int value)
    {
        var normalized = Math.Max(1, value);
        if (_pageSize == normalized)
        {
            return;
        }

        // Keeps the first visible item on screen. Example: page 3 at size 10 starts at index 20,
        // and at size 25 that index lands on page 20 / 25 + 1 = 1.
        var firstVisibleIndex = Math.Max(0, (CurrentPage - 1) * _pageSize);
        _pageSize = normalized;
        _currentPage = TotalPages == 0 ? 1 : Math.Clamp((firstVisibleIndex / _pageSize) + 1, 1, TotalPages);
        UpdatePage();
    }

    private void UpdatePage()
    {
        var totalPages = TotalPages;
        if (totalPages > 0 && _currentPage > totalPages)
        {
            _currentPage = totalPages;
        }

        VisibleItems = new ObservableCollection<T>(_source
            .Skip((_currentPage - 1) * _pageSize)
            .Take(_pageSize));

        if (totalPages == 0)
        {
            PageOptions = [];
        }
        else
        {
            // Example: page 7 of 10 gives first = Max(1, Min(5, 6)) = 5 and last = 9. Page 10 of
            // 10 gives pages 6 to 10. With only 3 pages the window is 1 to 3.
            var first = Math.Max(1, Math.Min(_currentPage - 2, Math.Max(1, totalPages - 4)));
            var last = Math.Min(totalPages, first + 4);
            PageOptions = new ObservableCollection<CandidatePageOption>(Enumerable
                .Range(first, last - first + 1)
                .Select(page => new CandidatePageOption(page, page == _currentPage)));
        }

        // Raised here for every derived property, because the callers write the backing fields
        // without notifying.
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(PageSize));
        OnPropertyChanged(nameof(TotalItems));
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PageStart));
        OnPropertyChanged(nameof(PageEnd));
        OnPropertyChanged(nameof(HasMultiplePages));
        FirstPageCommand.NotifyCanExecuteChanged();
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        LastPageCommand.NotifyCanExecuteChanged();
    }
}
