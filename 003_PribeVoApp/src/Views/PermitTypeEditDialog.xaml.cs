/*
 * Backs a modal editor whose DataContext is a PermitTypeEditViewModel, and keeps the window, its
 * input fields and a saved-permit picker in step with that view model. The constructor hooks three
 * sources of change: picker selection, language changes and every text edit. The Closed handler
 * sets _closed and unhooks the first two. A new picker selection is queued on the dispatcher,
 * offered to the view model, which may ask to discard edits, and then the fields re-read their
 * bound values. Text edits and language changes both re-run ApplyInputPresentation, which picks
 * direction, alignment and font from whether text contains Arabic-script characters. Save checks
 * conversion errors first, then the view model's own rules, before closing with true.
 */
using PribeVo.App.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PribeVo.App.Controls;
using PribeVo.App.Services;
using System.Windows.Input;
using System.Windows.Media;
using PribeVo.Core.Services;
using System.Windows.Threading;

namespace PribeVo.App.Views;

public partial class PermitTypeEditDialog
{
    /// <summary>
    /// Lets the dialog observe SelectedValue changes on the picker, which has no routed event for
    /// them; it is kept so Closed can remove the same handler.
    /// </summary>
    private readonly DependencyPropertyDescriptor? _savedPermitSelectionDescriptor;
    /// <summary>
    /// Set while the dialog pushes values back into the picker itself, so the value changes this
    /// causes are not read as a new user choice.
    /// </summary>
    private bool _synchronizingSavedPermit;
    /// <summary>
    /// Set on Closed; callbacks already queued on the dispatcher check it and do nothing.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Replaces the discard prompt when set; when null, ConfirmDiscardSavedPermitChanges shows the
    /// message window.
    /// </summary>
    internal Func<bool>? ConfirmDiscardChanges { get; set; }

    public PermitTypeEditDialog(PermitTypeEditViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        _savedPermitSelectionDescriptor = DependencyPropertyDescriptor.FromProperty(
            SearchPicker.SelectedValueProperty,
            typeof(SearchPicker));
        // Must follow InitializeComponent, since SavedPermitPicker exists only after it.
        _savedPermitSelectionDescriptor.AddValueChanged(SavedPermitPicker, SavedPermitSelection_Changed);

        FlowDirection = viewModel.Language.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        FormDisplayScaleController.Attach(this);

        Loaded += (_, _) =>
        {
            // Runs after load, when bindings have filled the fields and the picker, because
            // presentation depends on their current text.
            ApplyInputPresentation();
            BasePriceTextBox.Focus();
        };

        viewModel.Language.PropertyChanged += Language_PropertyChanged;
        Closed += (_, _) =>
        {
            _closed = true;
            // Removes the handlers added here so later language or picker changes no longer reach
            // the closed window.
            viewModel.Language.PropertyChanged -= Language_PropertyChanged;
            _savedPermitSelectionDescriptor.RemoveValueChanged(SavedPermitPicker, SavedPermitSelection_Changed);
        };

        // handledEventsToo makes text edits in any descendant TextBox reach FormInput_Changed,
        // even when a control has already marked the event handled.
        AddHandler(
            TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler(FormInput_Changed),
            handledEventsToo: true);
    }

    private void SavedPermitSelection_Changed(object? sender, EventArgs e)
    {
        // Skips changes made by its own synchronization, changes after closing, and the initial
        // binding before the window is loaded.
        if (_synchronizingSavedPermit || _closed || !IsLoaded)
        {
            return;
        }

        // Deferred to DataBind priority so pending binding updates settle before the picker value
        // is compared with the view model.
        Dispatcher.BeginInvoke(
            DispatcherPriority.DataBind,
            () =>
            {
                // Rechecked because state can change while queued; also skips a null or non-int
                // value and the permit already loaded, e.g. choosing permit 5 again while 5 is
                // selected.
                if (_synchronizingSavedPermit
                    || _closed
                    || DataContext is not PermitTypeEditViewModel viewModel
                    || SavedPermitPicker.SelectedValue is not int permitId
                    || permitId == viewModel.SelectedSavedPermitId)
                {
                    return;
                }

                _synchronizingSavedPermit = true;
                try
                {
                    // The third argument tells TrySelectSavedPermit whether any field currently
                    // holds text that failed to convert.
                    if (viewModel.TrySelectSavedPermit(
                        permitId,
                        ConfirmDiscardChanges ?? ConfirmDiscardSavedPermitChanges,
                        HasBindingErrors(this)))
                    {
                        // Only after a successful switch do the fields and the active toggle
                        // re-read the newly loaded values from the view model.
                        foreach (TextBox input in new[]
                        {
                            BasePriceTextBox, TrainingPeriodTextBox, FrenchNameTextBox,
                            ArabicNameTextBox, CircuitAddressTextBox, CircuitMapUrlTextBox, PermitNotesTextBox
                        })
                        {
                            input.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                        }

                        ActiveToggle.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
                    }

                    // Runs in both cases so the picker shows the view model's selection whether or
                    // not the switch was accepted.
                    SavedPermitPicker.GetBindingExpression(SearchPicker.SelectedValueProperty)?.UpdateTarget();
                    ApplyInputPresentation();
                }
                finally
                {
                    _synchronizingSavedPermit = false;
                }
            });
    }

    private bool ConfirmDiscardSavedPermitChanges()
    {
        var confirmation = CreateDiscardChangesConfirmation();
        confirmation.ShowDialog();
        // Closing the box in any way other than OK counts as keeping the edits.
        return confirmation.Result == MessageBoxResult.OK;
    }

    internal PribeVoMessageBoxWindow CreateDiscardChangesConfirmation()
    {
        var language = ((PermitTypeEditViewModel)DataContext).Language;
        // Owner is set only once this window is loaded, because WPF rejects an owner window that
        // has not been shown.
        var confirmation = new PribeVoMessageBoxWindow(
            language["PermitEditorDiscardMessage"],
            language["PermitEditorDiscardTitle"],
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning)
        {
            Owner = IsLoaded ? this : null,
            FlowDirection = FlowDirection,
            Width = 640
        };
        confirmation.CaptionText.MaxWidth = 370;
        confirmation.PrimaryButton.Content = language["PermitEditorDiscardChanges"];
        confirmation.SecondaryButton.Content = language["PermitEditorKeepEditing"];
        // Enter and initial focus land on keep editing, so discarding needs a deliberate click.
        confirmation.PrimaryButton.IsDefault = false;
        confirmation.SecondaryButton.IsDefault = true;
        confirmation.Loaded += (_, _) => confirmation.SecondaryButton.Focus();
        return confirmation;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = (PermitTypeEditViewModel)DataContext;
        // Forces the two numeric fields to convert their latest text now, so the checks below see
        // current values.
        BasePriceTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        TrainingPeriodTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Conversion errors come first: when text fails to convert, the view model still holds the
        // earlier value and IsValid would judge stale data.
        if (HasBindingErrors(this))
        {
            viewModel.ShowInputValidationError(viewModel.Language["FormValuesInvalid"]);
            FocusFirstBindingError();
            return;
        }

        viewModel.ClearInputValidationError();
        if (!viewModel.IsValid)
        {
            FocusFirstInvalidField(viewModel);
            return;
        }

        CloseWithResult(true);
    }

    private void FormInput_Changed(object sender, RoutedEventArgs e)
    {
        // Deferred so validation state from the binding update triggered by this edit is set
        // before it is read.
        Dispatcher.BeginInvoke(
            DispatcherPriority.DataBind,
            () =>
            {
                if (_closed || DataContext is not PermitTypeEditViewModel viewModel)
                {
                    return;
                }

                ApplyInputPresentation();
                if (HasBindingErrors(this))
                {
                    viewModel.ShowInputValidationError(viewModel.Language["FormValuesInvalid"]);
                }
                else
                {
                    viewModel.ClearInputValidationError();
                }
            });
    }

    private void FocusFirstBindingError()
    {
        if (Validation.GetHasError(BasePriceTextBox))
        {
            BasePriceTextBox.Focus();
            BasePriceTextBox.SelectAll();
        }
        else
        {
            TrainingPeriodTextBox.Focus();
            TrainingPeriodTextBox.SelectAll();
        }
    }

    private void FocusFirstInvalidField(PermitTypeEditViewModel viewModel)
    {
        // A base price of zero or below, e.g. 0, focuses that field; otherwise the training period
        // is taken as the failing field.
        var invalidField = viewModel.BasePrice <= 0m ? BasePriceTextBox : TrainingPeriodTextBox;
        invalidField.Focus();
        invalidField.SelectAll();
    }

    /// <summary>
    /// Depth-first search of the visual tree that stops at the first element flagged with a
    /// validation error.
    /// </summary>
    private static bool HasBindingErrors(DependencyObject node)
    {
        if (Validation.GetHasError(node))
        {
            return true;
        }

        var childCount = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < childCount; index++)
        {
            if (HasBindingErrors(VisualTreeHelper.GetChild(node, index)))
            {
                return true;
            }
        }

        return false;
    }

    private void ArabicKeyboard_Click(object sender, RoutedEventArgs e) =>
        new ArabicKeyboardWindow(
            ArabicNameTextBox,
            ((PermitTypeEditViewModel)DataContext).Language.IsRightToLeft) { Owner = this }.ShowDialog();

    private void Cancel_Click(object sender, RoutedEventArgs e) => CloseWithResult(false);

    /// <summary>
    /// Assigning DialogResult throws when the window was not opened with ShowDialog; Close is the
    /// fallback in that case.
    /// </summary>
    private void CloseWithResult(bool result)
    {
        try
        {
            DialogResult = result;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element so clicks on the picker or any button keep their
        // normal behavior instead of starting a drag.
        for (DependencyObject? source = e.OriginalSource as DependencyObject; source is not null; source = VisualTreeHelper.GetParent(source))
        {
            if (source is SearchPicker or ButtonBase)
            {
                return;
            }
        }

        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove is only valid while the left button is held down, hence the check above.
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Marked handled first, so Escape goes no further: the first press closes an open dropdown
        // and returns focus to the picker, and the next press cancels.
        e.Handled = true;
        if (SavedPermitPicker.IsDropDownOpen)
        {
            SavedPermitPicker.SetCurrentValue(SearchPicker.IsDropDownOpenProperty, false);
            SavedPermitPicker.Focus();
            return;
        }

        CloseWithResult(false);
    }

    private void Language_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DataContext is PermitTypeEditViewModel viewModel)
        {
            FlowDirection = viewModel.Language.IsRightToLeft
                ? FlowDirection.RightToLeft
                : FlowDirection.LeftToRight;
            ApplyInputPresentation();
        }
    }

    private void ApplyInputPresentation()
    {
        ApplyDataDirection(CircuitAddressTextBox);
        ApplyDataDirection(PermitNotesTextBox);
        ApplySavedPickerPresentation();
    }

    private void ApplySavedPickerPresentation()
    {
        // Builds the template so FindName finds its parts; a missing part just skips its styling.
        SavedPermitPicker.ApplyTemplate();
        if (SavedPermitPicker.Template.FindName("PART_SearchBox", SavedPermitPicker)
            is TextBox searchBox)
        {
            searchBox.FontSize = 16;
        }

        if (SavedPermitPicker.Template.FindName("PART_List", SavedPermitPicker) is ListBox list)
        {
            // Cleared because WPF does not allow DisplayMemberPath and ItemTemplate to be set
            // together.
            list.DisplayMemberPath = string.Empty;
            list.ItemTemplate = (DataTemplate)FindResource("PermitSavedPickerItemTemplate");
        }

        if (SavedPermitPicker.Template.FindName("PickerButton", SavedPermitPicker) is not ToggleButton pickerButton)
        {
            return;
        }

        pickerButton.ApplyTemplate();
        if (pickerButton.Template.FindName("PickerSurface", pickerButton) is Border pickerSurface)
        {
            pickerSurface.CornerRadius = new CornerRadius(8);
        }

        if (pickerButton.Template.FindName("SelectionText", pickerButton) is not TextBlock selectionText)
        {
            return;
        }

        // Any character in the Arabic-script ranges makes the selection right-to-left in the
        // Arabic font; Latin text in a right-to-left window is the only case aligned right.
        var isArabicSelection = SavedPermitPicker.SelectedDisplayText.Any(character =>
            character is >= '\u0600' and <= '\u06FF' || character is >= '\u0750' and <= '\u077F' or >= '\u08A0' and <= '\u08FF');
        selectionText.FlowDirection = isArabicSelection ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        selectionText.FontSize = 17;
        selectionText.TextAlignment = isArabicSelection || FlowDirection == FlowDirection.LeftToRight
            ? TextAlignment.Left
            : TextAlignment.Right;
        selectionText.FontFamily = (System.Windows.Media.FontFamily)FindResource(isArabicSelection ? "App.FontArabic" : "App.FontLatin");
    }

    private void ApplyDataDirection(TextBox field)
    {
        if (DataContext is not PermitTypeEditViewModel viewModel)
        {
            return;
        }

        // An empty field follows the interface language; otherwise any Arabic-script character
        // makes it right-to-left, e.g. "123 شارع" in a left-to-right window becomes right-to-left.
        var isArabicInput = string.IsNullOrWhiteSpace(field.Text)
            ? viewModel.Language.IsRightToLeft
            : field.Text.Any(character => character is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F' or >= '\u08A0' and <= '\u08FF');
        field.FlowDirection = isArabicInput ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        field.TextAlignment = isArabicInput || !viewModel.Language.IsRightToLeft
            ? TextAlignment.Left
            : TextAlignment.Right;
        field.FontFamily = (System.Windows.Media.FontFamily)FindResource(isArabicInput ? "App.FontArabic" : "App.FontLatin");
    }
}
