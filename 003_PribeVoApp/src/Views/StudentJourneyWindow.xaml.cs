/*
 * Shows a student's journey in one of three views (cutaway, map or storyboard), remembers the
 * chosen view in a per-user text file under the local application data folder, and animates view
 * changes and a candidate avatar. On Loaded, the saved view is applied without animation or
 * saving, and then the avatar arrival runs. Later radio button clicks apply the new view and
 * persist it. The motion toggle starts from the system client-area animation setting, and its
 * state is mirrored into the IsJourneyMotionEnabled dependency property. All animations here check
 * the toggle or that property first.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PribeVo.App.ViewModels;

namespace PribeVo.App.Views;

public partial class StudentJourneyWindow : Window
{
    /// <summary>
    /// Fallback for any unknown, missing or unreadable mode.
    /// </summary>
    private const string DefaultView = "cutaway";
    private readonly StudentDetailsViewModel _viewModel;
    private readonly string _preferencePath;
    /// <summary>
    /// True while ApplyView sets the radio buttons' IsChecked, so JourneyView_Click ignores
    /// anything raised during that update instead of re-entering ApplyView.
    /// </summary>
    private bool _isApplyingView;
    /// <summary>
    /// The view made visible most recently, used for the fade when motion is switched back on; null
    /// until the first ApplyView.
    /// </summary>
    private FrameworkElement? _activeView;

    /// <summary>
    /// Defaults to true, but the constructor immediately overwrites it from the toggle.
    /// </summary>
    public static readonly DependencyProperty IsJourneyMotionEnabledProperty =
        DependencyProperty.Register(nameof(IsJourneyMotionEnabled), typeof(bool), typeof(StudentJourneyWindow), new PropertyMetadata(true));

    public bool IsJourneyMotionEnabled
    {
        get => (bool)GetValue(IsJourneyMotionEnabledProperty);
        set => SetValue(IsJourneyMotionEnabledProperty, value);
    }

    public StudentJourneyWindow(StudentDetailsViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        FlowDirection = viewModel.Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Users who turned off Windows client-area animation start with motion off.
        MotionToggle.IsChecked = SystemParameters.ClientAreaAnimation;
        IsJourneyMotionEnabled = MotionToggle.IsChecked == true;
        _preferencePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "candidate-journey-view.txt");
        Loaded += StudentJourneyWindow_Loaded;
    }

    private void StudentJourneyWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Restoring the saved view neither animates nor writes the same value back.
        ApplyView(LoadPreferredView(), animate: false, persist: false);
        AnimateCandidateArrival();
    }

    private void JourneyView_Click(object sender, RoutedEventArgs e)
    {
        // The mode comes from the clicked RadioButton's string Tag; other senders or non-string
        // tags are ignored.
        if (_isApplyingView || sender is not RadioButton { Tag: string mode })
            return;

        ApplyView(mode, MotionToggle.IsChecked == true, persist: true);
    }

    private void ApplyView(string mode, bool animate, bool persist)
    {
        // Unknown modes become the default, for example "grid", or "Map" since this comparison is
        // case-sensitive.
        mode = mode is "map" or "storyboard" ? mode : DefaultView;
        var selectedView = mode switch
        {
            "map" => MapView,
            "storyboard" => StoryboardView,
            _ => CutawayView
        };

        _isApplyingView = true;
        CutawayChoice.IsChecked = mode == DefaultView;
        MapChoice.IsChecked = mode == "map";
        StoryboardChoice.IsChecked = mode == "storyboard";
        _isApplyingView = false;

        // The other two views are collapsed and their local opacity is set back to 1.
        foreach (var view in new[] { CutawayView, MapView, StoryboardView })
        {
            if (view == selectedView)
                continue;

            view.Visibility = Visibility.Collapsed;
            view.Opacity = 1;
        }

        selectedView.Visibility = Visibility.Visible;
        _activeView = selectedView;

        if (animate)
        {
            // Entry effect: a 230 ms fade in plus a slide up from 10 px below over 260 ms, both
            // easing out, on a fresh transform each time.
            selectedView.Opacity = 0;
            selectedView.RenderTransform = new TranslateTransform(0, 10);
            selectedView.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(230))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
            ((TranslateTransform)selectedView.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }

        // Only user clicks persist, so loading never rewrites the file.
        if (persist)
            SavePreferredView(mode);
    }

    private string LoadPreferredView()
    {
        try
        {
            // A missing file yields the default, and the contents are trimmed and lowercased, so "
            // MAP\n" reads as "map".
            var rememberedMode = File.Exists(_preferencePath) ? File.ReadAllText(_preferencePath).Trim().ToLowerInvariant() : DefaultView;
            return rememberedMode is DefaultView or "map" or "storyboard" ? rememberedMode : DefaultView;
        }
        catch
        {
            // Read errors fall back to the default view.
            return DefaultView;
        }
    }

    private void SavePreferredView(string mode)
    {
        try
        {
            var folder = Path.GetDirectoryName(_preferencePath);
            // Creates the PribeVo folder on first save.
            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);

            File.WriteAllText(_preferencePath, mode);
        }
        catch
        {
            // A missing preference should never block the candidate journey.
        }
    }

    private void AnimateCandidateArrival()
    {
        // Passing null removes any running opacity animation, so every run starts from a clean
        // state.
        CandidateAvatar.BeginAnimation(OpacityProperty, null);
        CandidateAvatar.RenderTransform = Transform.Identity;

        if (MotionToggle.IsChecked != true)
        {
            CandidateAvatar.Opacity = 1;
            return;
        }

        // The avatar starts hidden 34 px to the left, fades in over 320 ms and slides into place
        // over 650 ms, so it is fully opaque before it stops moving.
        CandidateAvatar.Opacity = 0;
        CandidateAvatar.RenderTransform = new TranslateTransform(-34, 0);
        CandidateAvatar.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)));
        ((TranslateTransform)CandidateAvatar.RenderTransform).BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-34, 0, TimeSpan.FromMilliseconds(650))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    private void MotionToggle_Changed(object sender, RoutedEventArgs e)
    {
        // The constructor sets IsChecked before the window loads, and that state is already copied
        // there, so early events are skipped.
        if (!IsLoaded)
            return;

        IsJourneyMotionEnabled = MotionToggle.IsChecked == true;
        if (IsJourneyMotionEnabled)
        {
            if (_activeView is not null)
                _activeView.BeginAnimation(OpacityProperty, new DoubleAnimation(0.82, 1, TimeSpan.FromMilliseconds(180)));
            AnimateCandidateArrival();
            return;
        }

        // Turning motion off stops the avatar animation and shows it in its final place at once.
        CandidateAvatar.BeginAnimation(OpacityProperty, null);
        CandidateAvatar.RenderTransform = Transform.Identity;
        CandidateAvatar.Opacity = 1;
    }

    private void StoryboardStage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only animates while the storyboard view is showing and motion is on.
        if (!IsLoaded || !IsJourneyMotionEnabled || StoryboardView.Visibility != Visibility.Visible)
            return;

        // Clearing the animation and replacing the transform restarts the card at 55% opacity and
        // 9 px lower on every selection change, even mid-animation.
        StoryboardSelectionCard.BeginAnimation(OpacityProperty, null);
        StoryboardSelectionCard.Opacity = 1;
        StoryboardSelectionCard.RenderTransform = new TranslateTransform();
        StoryboardSelectionCard.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 1, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
        ((TranslateTransform)StoryboardSelectionCard.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(9, 0, TimeSpan.FromMilliseconds(230))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
