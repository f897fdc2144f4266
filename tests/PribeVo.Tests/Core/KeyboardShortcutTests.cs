/*
 * Checks the shortcut gesture policy and the rebinding profile. Normalize produces one canonical
 * spelling or an empty string for input it rejects. IsAllowed limits which gestures may be bound.
 * The profile refuses rebinds with a specific error code and applies saved overrides in catalog
 * order.
 */
using PribeVo.Core.Services;

namespace PribeVo.Tests.Core;

public sealed class KeyboardShortcutTests
{
    [Theory]
    [InlineData(" shift + ctrl + s ", "Ctrl+Shift+S")]
    [InlineData("f05", "F5")]
    [InlineData("ctrl+shift+plus", "Ctrl+Plus")]
    [InlineData("alt+comma", "Alt+Comma")]
    [InlineData("Cmd+S", "")]
    [InlineData("Ctrl+Ctrl+S", "")]
    public void Gestures_normalize_to_one_canonical_spelling(string gesture, string expected)
    {
        // Modifiers come out as Ctrl then Shift, and leading zeros are dropped from F-keys. Shift
        // is dropped with Plus. An unknown modifier such as Cmd, or a repeated modifier, gives an
        // empty string.
        Assert.Equal(expected, KeyboardShortcutGesturePolicy.Normalize(gesture));
    }

    [Theory]
    [InlineData("Shift+S", true)]
    [InlineData("F5", true)]
    [InlineData("ctrl+minus", true)]
    [InlineData("S", false)]
    [InlineData("F1", false)]
    [InlineData("Ctrl+Alt+S", false)]
    [InlineData("ctrl+c", false)]
    [InlineData("Shift+F10", false)]
    [InlineData("Ctrl+Home", false)]
    public void Only_safe_gestures_may_be_bound(string gesture, bool allowed)
    {
        // A bare letter, F1, Ctrl+Alt, Ctrl+C, Shift+F10 and Ctrl+Home are refused, while Shift
        // with a letter is allowed.
        Assert.Equal(allowed, KeyboardShortcutGesturePolicy.IsAllowed(gesture));
    }

    [Theory]
    [InlineData("missing", "Ctrl+J", "unknown_action")]
    [InlineData("search", "Ctrl+J", "fixed_action")]
    [InlineData("new", "J", "invalid_gesture")]
    [InlineData("new", "Alt+3", "gesture_conflict")]
    [InlineData("NEW", "ctrl+j", "")]
    public void Rebinding_refuses_unknown_fixed_invalid_or_taken_gestures(string actionId, string gesture, string error)
    {
        var profile = new KeyboardShortcutProfile();

        // The error code is empty exactly when the rebind succeeds. "NEW" also succeeds, so action
        // ids match regardless of case.
        Assert.Equal(error.Length == 0, profile.TryRebind(actionId, gesture, out var actual));
        Assert.Equal(error, actual);
        // Ctrl+J resolves to "new" only after a successful rebind; every refused attempt leaves it
        // unbound.
        Assert.Equal(error.Length == 0 ? "new" : null, profile.Resolve("Ctrl+J"));
    }

    [Fact]
    public void Reset_waits_until_the_default_is_free()
    {
        var profile = new KeyboardShortcutProfile();
        profile.TryRebind("new", "Ctrl+J", out _);
        profile.TryRebind("refresh", "Ctrl+N", out _);

        // "refresh" now holds Ctrl+N, the default of "new", so resetting "new" alone is refused.
        Assert.False(profile.TryReset("new", out var error));
        Assert.Equal("gesture_conflict", error);
        // ResetAll restores every default at once, so the swap it resolves does not conflict.
        profile.ResetAll();
        Assert.Equal("new", profile.Resolve("ctrl+n"));
        Assert.Equal("refresh", profile.Resolve("F5"));
    }

    [Fact]
    public void Saved_overrides_apply_in_catalog_order_and_drop_conflicts()
    {
        var profile = KeyboardShortcutProfile.FromOverrides(new Dictionary<string, string>
        {
            ["new"] = "F5", ["refresh"] = "Ctrl+J", ["search"] = "Ctrl+L", ["navigate.dashboard"] = "Alt+D"
        });

        // "new" is applied first, while "refresh" still holds F5, so its override is dropped.
        // "search" keeps Ctrl+K, apparently because it cannot be rebound, as the rebinding test
        // shows.
        Assert.Equal("Ctrl+N", profile.GetGesture("new"));
        Assert.Equal("Ctrl+J", profile.GetGesture("refresh"));
        Assert.Equal("Ctrl+K", profile.GetGesture("search"));
        Assert.Equal("Alt+D", profile.GetGesture("navigate.dashboard"));
    }
}
