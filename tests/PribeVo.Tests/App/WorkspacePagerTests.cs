/*
 * Checks WorkspacePager paging over a fixed list, with a default page size of ten and a
 * five-button window centred on the current page.
 */
using PribeVo.App.ViewModels;

namespace PribeVo.Tests.App;

public sealed class WorkspacePagerTests
{
    [Fact]
    public void Pages_a_snapshot_with_a_window_of_five_page_buttons()
    {
        var pager = new WorkspacePager<int>();
        // 95 items at ten per page make ten pages, the last holding five.
        pager.SetSource(Enumerable.Range(1, 95));

        pager.SelectPageCommand.Execute(5);

        Assert.Equal(10, pager.TotalPages);
        // Page 5 covers positions 41 to 50.
        Assert.Equal(Enumerable.Range(41, 10), pager.VisibleItems);
        // The window keeps two buttons on each side of page 5.
        Assert.Equal([3, 4, 5, 6, 7], pager.PageOptions.Select(option => option.PageNumber));
        Assert.Equal(5, pager.PageOptions.Single(option => option.IsCurrent).PageNumber);
    }

    [Fact]
    public void A_new_page_size_keeps_the_first_visible_item_on_screen()
    {
        var pager = new WorkspacePager<int>();
        pager.SetSource(Enumerable.Range(1, 23));
        // With ten per page, the last page is page 3, showing items 21 to 23.
        pager.LastPageCommand.Execute(null);

        // With five per page, item 21 falls on page (21 − 1) / 5 + 1 = 5, so the pager moves
        // there. PageStart and PageEnd are 1-based positions.
        pager.SetPageSize(5);

        Assert.Equal(5, pager.CurrentPage);
        Assert.Equal(21, pager.PageStart);
        Assert.Equal(23, pager.PageEnd);
    }
}
