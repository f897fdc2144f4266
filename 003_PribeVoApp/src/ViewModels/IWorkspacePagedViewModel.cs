namespace PribeVo.App.ViewModels;

/// <summary>
/// A workspace list shown a page at a time; the main window sets the page size from the height
/// the list has on screen.
/// </summary>
public interface IWorkspacePagedViewModel
{
    void SetPageSize(int value);
}
