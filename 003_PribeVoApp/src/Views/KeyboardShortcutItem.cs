using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

/// <summary>
/// One titled section of the shortcut manager, in catalog order.
/// </summary>
public sealed class KeyboardShortcutGroup(string title, ObservableCollection<KeyboardShortcutItem> items)
{
    public string Title { get; } = title;

    public ObservableCollection<KeyboardShortcutItem> Items { get; } = items;
}

/// <summary>
/// One row of the shortcut manager: the action, its current gesture as displayed, and the text of
/// its edit button, which shows the recording prompt while the row captures a key.
/// </summary>
public sealed partial class KeyboardShortcutItem : ObservableObject
{
    public KeyboardShortcutItem(KeyboardShortcutDefinition definition, string label, string gesture, string actionText)
    {
        Definition = definition;
        Label = label;
        this.gesture = gesture;
        this.actionText = actionText;
    }

    public KeyboardShortcutDefinition Definition { get; }

    public string Label { get; }

    /// <summary>
    /// Fixed shortcuts are listed for reference only; their buttons stay disabled.
    /// </summary>
    public bool IsEditable => Definition.IsEditable;

    [ObservableProperty]
    private string gesture;

    [ObservableProperty]
    private string actionText;

    [ObservableProperty]
    private bool isCapturing;

    public void BeginCapture(string prompt)
    {
        ActionText = prompt;
        IsCapturing = true;
    }

    public void UpdateGesture(string displayGesture) => Gesture = displayGesture;

    public void StopCapture(string actionText)
    {
        ActionText = actionText;
        IsCapturing = false;
    }
}
