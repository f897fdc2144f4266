namespace PribeVo.App.ViewModels;

/// <summary>
/// Tier of an action-centre item; it alone decides the item's score, label and colours.
/// </summary>
public enum ActionUrgency
{
    Urgent,
    Attention,
    Ready
}
