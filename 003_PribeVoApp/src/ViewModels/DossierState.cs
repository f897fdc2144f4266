namespace PribeVo.App.ViewModels;

/// <summary>
/// Where a candidate's paper file stands: no document received, some received, or all of them.
/// </summary>
public enum DossierState
{
    Incomplete,
    InProgress,
    Complete
}
