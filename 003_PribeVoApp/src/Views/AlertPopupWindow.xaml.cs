/*
 * Shows a small popup listing dashboard alerts. It is placed at a saved position or near the owner
 * window or work area, slides in, and starts closing after seven seconds unless hovered or
 * focused. Every close path, including an outside Close call, goes through one slide-out animation
 * guarded by two flags. OnClosing cancels the close until that animation completes, and the
 * animation then calls Close again. Button and row handlers await optional callbacks set by the
 * caller before closing. Clicking a row animates it out and removes it, and the popup closes once
 * none remain.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

public partial class AlertPopupWindow : Window
{
    /// <summary>
    /// Shared by the slide-in and slide-out, so both take 300 ms.
    /// </summary>
    private static readonly TimeSpan AnimationDuration = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Vertical slide distance in pixels; it also sets the top margin when the popup is placed
    /// against the work area.
    /// </summary>
    private const double SlideOffset = 76;
    private readonly DispatcherTimer _autoCloseTimer;
    /// <summary>
    /// Set when slide-out begins; it blocks a second start and keeps the timer from being re-armed.
    /// </summary>
    private bool _isClosingAnimationStarted;
    /// <summary>
    /// Set only in the slide-out Completed handler; until then OnClosing cancels every close
    /// request.
    /// </summary>
    private bool _isClosingAnimationComplete;

    public AlertPopupWindow(
        ILanguageService language,
        IReadOnlyList<DashboardAlertItem> alerts)
    {
        LanguageService = language;
        // The list is copied into a new collection, so rows can be removed without touching the
        // caller's list.
        Alerts = new ObservableCollection<DashboardAlertItem>(alerts);
        InitializeComponent();
        FlowDirection = language.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

        _autoCloseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(7)
        };
        // The timer never calls Close directly; BeginCloseAnimation stops the timer, so it fires
        // only once.
        _autoCloseTimer.Tick += (_, _) => BeginCloseAnimation();
        // Hovering or focusing pauses auto-close, and leaving resumes it through ResumeAutoClose.
        MouseEnter += (_, _) => _autoCloseTimer.Stop();
        MouseLeave += (_, _) => ResumeAutoClose();
        GotKeyboardFocus += (_, _) => _autoCloseTimer.Stop();
        LostKeyboardFocus += (_, _) => ResumeAutoClose();
    }

    public ILanguageService LanguageService { get; }

    public ObservableCollection<DashboardAlertItem> Alerts { get; }

    /// <summary>
    /// Null when the alert list is empty.
    /// </summary>
    public DashboardAlertItem? PrimaryAlert => Alerts.FirstOrDefault();

    /// <summary>
    /// The alert count is passed as the first format argument of the localized summary string.
    /// </summary>
    public string SummaryText => string.Format(
        LanguageService["UrgentAlertsSummary"],
        Alerts.Count);

    public Func<DashboardAlertItem, Task>? AlertSelectedCallback { get; set; }

    public Func<Task>? ViewAllCallback { get; set; }

    public Func<Task>? RemindLaterCallback { get; set; }

    public Func<Task>? HideTodayCallback { get; set; }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Runs after rendering so ActualWidth and ActualHeight are known for both restoring and
        // placement.
        if (AlertPopupPlacementService.TryRestore(ActualWidth, ActualHeight, out var position))
        {
            Left = position.X;
            Top = position.Y;
        }
        else
        {
            PositionNearTaskbar();
        }

        BeginShowAnimation();
        _autoCloseTimer.Start();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_isClosingAnimationComplete)
        {
            // The first close request is cancelled and becomes the animation; its Completed
            // handler sets the flag and closes for real.
            e.Cancel = true;
            BeginCloseAnimation();
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopped so a pending tick cannot start an animation on a closed window.
        _autoCloseTimer.Stop();
        base.OnClosed(e);
    }

    private void PositionNearTaskbar()
    {
        var mainWindow = Owner;
        if (mainWindow is not null &&
            mainWindow.IsVisible &&
            mainWindow.ActualWidth > 0)
        {
            // Example: owner at Left 100 and width 1200, popup width 360, gives 100 + 1200 - 360 -
            // 24 = 916; right-to-left layout gives 124.
            Left = FlowDirection == FlowDirection.RightToLeft
                ? mainWindow.Left + 24
                : mainWindow.Left + mainWindow.ActualWidth - ActualWidth - 24;
            Top = mainWindow.Top + 72;
            return;
        }

        var workArea = SystemParameters.WorkArea;
        Left = FlowDirection == FlowDirection.RightToLeft
            ? workArea.Left + 24
            : workArea.Right - ActualWidth - 24;
        Top = workArea.Top + SlideOffset;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => BeginCloseAnimation();

    private void DragSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that land inside a button are ignored so the button's own click still works.
        if (e.LeftButton != MouseButtonState.Pressed ||
            FindAncestor<Button>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        _autoCloseTimer.Stop();
        try
        {
            // DragMove throws InvalidOperationException when the left button is no longer down.
            // That exception is swallowed, and the position is then not saved.
            DragMove();
            AlertPopupPlacementService.Save(Left, Top);
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            // Resumes the timer whether or not the drag succeeded.
            ResumeAutoClose();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree, starting with the source itself, and returns the first element of
    /// type T.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null)
        {
            if (source is T match)
            {
                return match;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }

    private async void ViewAll_Click(object sender, RoutedEventArgs e)
    {
        if (ViewAllCallback is not null)
        {
            // Closing starts only after the callback's task completes.
            await ViewAllCallback();
        }

        BeginCloseAnimation();
    }

    private async void RemindLater_Click(object sender, RoutedEventArgs e)
    {
        if (RemindLaterCallback is not null)
        {
            await RemindLaterCallback();
        }

        BeginCloseAnimation();
    }

    private async void HideToday_Click(object sender, RoutedEventArgs e)
    {
        if (HideTodayCallback is not null)
        {
            await HideTodayCallback();
        }

        BeginCloseAnimation();
    }

    private void ResumeAutoClose()
    {
        // Once closing has started, mouse or focus changes no longer re-arm the timer.
        if (!_isClosingAnimationStarted && !_isClosingAnimationComplete)
        {
            _autoCloseTimer.Start();
        }
    }

    private async void AlertItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DashboardAlertItem item } row)
        {
            return;
        }

        // Blocks further clicks on the row while it is being removed.
        row.IsHitTestVisible = false;
        // The animation starts before the callback and is awaited after it, so the two run at the
        // same time.
        var removeAnimation = AnimateAlertRowOutAsync(row);
        if (AlertSelectedCallback is not null)
        {
            await AlertSelectedCallback(item);
        }

        await removeAnimation;
        // The item leaves the collection only after its row has finished animating out.
        Alerts.Remove(item);
        if (Alerts.Count == 0)
        {
            BeginCloseAnimation();
        }
        e.Handled = true;
    }

    private Task AnimateAlertRowOutAsync(FrameworkElement row)
    {
        // Completed by the 190 ms move animation, which outlasts the 180 ms fade, so awaiting it
        // covers both.
        var completion = new TaskCompletionSource();
        var transform = row.RenderTransform as TranslateTransform;
        if (transform is null)
        {
            transform = new TranslateTransform();
            row.RenderTransform = transform;
        }

        // The row slides toward the right in left-to-right layout and toward the left in
        // right-to-left layout.
        var slide = FlowDirection == FlowDirection.RightToLeft ? -46 : 46;
        var easing = new CubicEase { EasingMode = EasingMode.EaseIn };
        var fade = new DoubleAnimation(row.Opacity, 0, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = easing
        };
        var move = new DoubleAnimation(0, slide, TimeSpan.FromMilliseconds(190))
        {
            EasingFunction = easing
        };
        move.Completed += (_, _) => completion.TrySetResult();
        row.BeginAnimation(UIElement.OpacityProperty, fade);
        transform.BeginAnimation(TranslateTransform.XProperty, move);
        return completion.Task;
    }

    private void BeginShowAnimation()
    {
        _isClosingAnimationStarted = false;
        // Passing null removes held animations so the local values set below take effect.
        RootCard.BeginAnimation(UIElement.OpacityProperty, null);
        PopupTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        PopupTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        RootCard.Opacity = 0;
        PopupTranslate.X = 0;
        // The card starts SlideOffset pixels down at zero opacity, then rises to 0 while fading
        // in.
        PopupTranslate.Y = SlideOffset;

        RootCard.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, AnimationDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        PopupTranslate.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(SlideOffset, 0, AnimationDuration)
            {
                EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseOut }
            });
    }

    private void BeginCloseAnimation()
    {
        // Repeated close requests while closing are ignored.
        if (_isClosingAnimationComplete || _isClosingAnimationStarted)
        {
            return;
        }

        _isClosingAnimationStarted = true;
        _autoCloseTimer.Stop();

        // Read the real current state before clearing animation holds; otherwise WPF
        // can restart a clocked animation from its base value.
        var currentOpacity = RootCard.Opacity;
        var currentOffset = PopupTranslate.Y;
        RootCard.BeginAnimation(UIElement.OpacityProperty, null);
        PopupTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        PopupTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        RootCard.Opacity = currentOpacity;
        PopupTranslate.X = 0;
        PopupTranslate.Y = currentOffset;

        // Both animations start from the current values, so closing during the slide-in reverses
        // smoothly instead of jumping.
        var fade = new DoubleAnimation(currentOpacity, 0, AnimationDuration)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        var slide = new DoubleAnimation(currentOffset, SlideOffset, AnimationDuration)
        {
            EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseIn }
        };
        slide.Completed += (_, _) =>
        {
            // The flag is set before Close so OnClosing lets this call through.
            _isClosingAnimationComplete = true;
            Close();
        };

        RootCard.BeginAnimation(UIElement.OpacityProperty, fade);
        PopupTranslate.BeginAnimation(TranslateTransform.YProperty, slide);
    }
}
