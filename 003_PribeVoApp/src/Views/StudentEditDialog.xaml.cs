/*
 * Code-behind for a WPF dialog that edits a candidate record bound to a StudentEditViewModel. The
 * constructor sets the view model as DataContext, mirrors its language's text direction, and hooks
 * text and date changes so the validation banner refreshes once bindings settle. Saving pushes key
 * bindings to the view model, searches the visual tree for binding errors, checks the view model's
 * validity and duplicates, and only then sets DialogResult. Focus helpers first switch the view
 * model's selected section, then queue the Focus call on the dispatcher at Input priority so the
 * switch can apply first. Import and phone scanning run through callbacks the owner assigns; if a
 * callback is unset, a localized message is shown instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PribeVo.App.ViewModels;

namespace PribeVo.App.Views;

public partial class StudentEditDialog : Window
{
    /// <summary>
    /// Callback run by the import button; when null, the dock shows an unavailable message instead.
    /// </summary>
    public Func<System.Threading.Tasks.Task>? ImportDocumentRequested { get; set; }
    /// <summary>
    /// Callback for a phone scan request; true means the request was queued, and false or a
    /// cancellation leads to the cancelled message unless the dock text was changed meanwhile.
    /// </summary>
    public Func<System.Threading.Tasks.Task<bool>>? ScanWithPhoneRequested { get; set; }

    public StudentEditDialog(StudentEditViewModel viewModel)
    {
        // Set before InitializeComponent so bindings created while the XAML loads resolve against
        // the view model at once.
        DataContext = viewModel;
        InitializeComponent();
        FlowDirection = viewModel.Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The name field is focused on load only when the identity section is already active,
        // because FocusPrimaryField would otherwise switch away from the section the dialog opened
        // on.
        Loaded += (_, _) => { if (viewModel.IsIdentitySectionActive) FocusPrimaryField(); };
        // handledEventsToo is true, so TextChanged from every text box in the window reaches the
        // handler even when an inner control marks it handled.
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(FormInput_Changed), true);
        RegistrationDatePicker.SelectedDateChanged += FormInput_Changed;
    }

    private void CandidateEditorContent_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip radius is the shell's top-left corner radius minus its left border, floored at
        // 0. For example, a radius of 12 with a border of 1 gives 11, so the content's corners
        // follow the inner edge of the border.
        var clipRadius = Math.Max(0, CandidateEditorShell.CornerRadius.TopLeft - CandidateEditorShell.BorderThickness.Left);
        CandidateEditorContent.Clip = new System.Windows.Media.RectangleGeometry(new Rect(new Point(), e.NewSize), clipRadius, clipRadius);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = (StudentEditViewModel)DataContext;
        // Pending text and date values are pushed to the view model first, so IsValid and the
        // binding-error scan reflect what is on screen.
        UpdateCriticalBindings();
        RegistrationDatePicker.GetBindingExpression(System.Windows.Controls.DatePicker.SelectedDateProperty)?.UpdateSource();
        var hasBindingErrors = HasBindingErrors(this);
        // Three gates are checked: the view model's own validity, a missing registration date, and
        // any WPF binding error, such as text that cannot convert to a number and so never reaches
        // the view model.
        if (!viewModel.IsValid || RegistrationDatePicker.SelectedDate is null || hasBindingErrors)
        {
            // Binding errors and a missing date get the generic localized message, since the view
            // model's ValidationMessage cannot describe them.
            var message = hasBindingErrors || RegistrationDatePicker.SelectedDate is null ? viewModel.Language["FormValuesInvalid"] : viewModel.ValidationMessage;
            viewModel.ShowInputValidationError(message);
            FocusFirstInvalidField(viewModel);
            return;
        }

        viewModel.ClearInputValidationError();
        // An empty or whitespace warning means no duplicate. Choosing Cancel, or anything but OK,
        // keeps the dialog open and returns focus to the name field.
        var duplicateWarning = await viewModel.CheckDuplicateWarningAsync();
        if (!string.IsNullOrWhiteSpace(duplicateWarning)
            && Services.PribeVoMessageBox.Show(this, duplicateWarning, viewModel.Language["DuplicateCandidateTitle"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            FocusPrimaryField();
            return;
        }

        // Setting DialogResult to true closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => CloseWithResult(false);

    /// <summary>
    /// With selectAll, the existing name text is selected so that typing replaces it.
    /// </summary>
    private void FocusPrimaryField(bool selectAll = false)
    {
        if (DataContext is StudentEditViewModel viewModel)
        {
            viewModel.SelectSection(CandidateEditorSection.Identity);
        }
        Dispatcher.BeginInvoke(new Action(() =>
        {
            FullNameTextBox.Focus();
            if (selectAll) FullNameTextBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void FormInput_Changed(object sender, RoutedEventArgs e)
    {
        // The check is queued at DataBind priority so it runs after the binding work already
        // queued for this change, not against the previous values.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (DataContext is not StudentEditViewModel viewModel)
            {
                return;
            }

            // Only the registration date and binding errors are checked here; the view model's
            // IsValid is consulted only on save.
            if (RegistrationDatePicker.SelectedDate is null || HasBindingErrors(this))
            {
                viewModel.ShowInputValidationError(viewModel.Language["FormValuesInvalid"]);
                return;
            }

            viewModel.ClearInputValidationError();
        }), System.Windows.Threading.DispatcherPriority.DataBind);
    }

    /// <summary>
    /// The order of the checks decides which field gets focus: the required name and number, then
    /// the registration date, then the first control with a binding error in visual-tree order,
    /// then negative numbers, and finally the name field.
    /// </summary>
    private void FocusFirstInvalidField(StudentEditViewModel viewModel)
    {
        if (string.IsNullOrWhiteSpace(viewModel.FullName) || string.IsNullOrWhiteSpace(viewModel.RegistrationNumber))
        {
            FocusPrimaryField(selectAll: true);
            return;
        }
        if (RegistrationDatePicker.SelectedDate is null || Validation.GetHasError(RegistrationDatePicker))
        {
            FocusInSection(CandidateEditorSection.Training, RegistrationDatePicker);
            return;
        }
        var invalidBinding = FindFirstBindingError(this);
        if (invalidBinding is not null)
        {
            // Each control is mapped to its section: the three price boxes to Contract, the hours
            // box to Training, and any other control to Identity.
            var section = invalidBinding == BasePriceTextBox || invalidBinding == ReductionAmountTextBox || invalidBinding == FinalPriceTextBox
                ? CandidateEditorSection.Contract
                : invalidBinding == DrivingHoursTextBox ? CandidateEditorSection.Training : CandidateEditorSection.Identity;
            FocusInSection(section, invalidBinding);
            return;
        }
        // These checks catch values that bound without error but are negative, in this order:
        // hours, base price, reduction, final price.
        if (viewModel.DrivingHoursCompleted < 0) { FocusInSection(CandidateEditorSection.Training, DrivingHoursTextBox); return; }
        if (viewModel.BasePrice < 0) { FocusInSection(CandidateEditorSection.Contract, BasePriceTextBox); return; }
        if (viewModel.ReductionAmount < 0) { FocusInSection(CandidateEditorSection.Contract, ReductionAmountTextBox); return; }
        if (viewModel.FinalPrice < 0) { FocusInSection(CandidateEditorSection.Contract, FinalPriceTextBox); return; }
        FocusPrimaryField();
    }

    private async void ImportDocument_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not StudentEditViewModel viewModel)
        {
            return;
        }

        if (ImportDocumentRequested is null)
        {
            viewModel.CommandDockMessage = viewModel.Language["CandidateImportUnavailable"];
            return;
        }

        await ImportDocumentRequested();
    }

    private async void ScanWithPhone_Click(object sender, RoutedEventArgs e)
    {
        // The handler returns silently when OCR cannot start, without showing a message.
        if (DataContext is not StudentEditViewModel viewModel || !viewModel.CanStartOcr)
        {
            return;
        }

        if (ScanWithPhoneRequested is null)
        {
            viewModel.CommandDockMessage = viewModel.Language["PhoneCaptureUnavailable"];
            return;
        }

        // The sending text is kept so later steps can tell whether the dock message was changed
        // while the request ran.
        var sendingMessage = viewModel.Language["CandidatePhoneRequestSending"];
        viewModel.IsPhoneRequestBusy = true;
        viewModel.CommandDockMessage = sendingMessage;
        try
        {
            var requested = await ScanWithPhoneRequested();
            // If the request was queued, the dock shows the queued text. If it was not and the
            // dock still shows the sending text, it shows the cancelled text. Otherwise the newer
            // message is kept.
            viewModel.CommandDockMessage = requested
                ? viewModel.Language["CandidatePhoneRequestQueued"]
                : string.Equals(viewModel.CommandDockMessage, sendingMessage, StringComparison.Ordinal)
                    ? viewModel.Language["CandidatePhoneRequestCancelled"]
                    : viewModel.CommandDockMessage;
        }
        catch (OperationCanceledException)
        {
            // A cancellation is handled like a false result, with the same rule for keeping a
            // newer message, and it is not logged.
            if (string.Equals(viewModel.CommandDockMessage, sendingMessage, StringComparison.Ordinal))
            {
                viewModel.CommandDockMessage = viewModel.Language["CandidatePhoneRequestCancelled"];
            }
        }
        catch (Exception exception)
        {
            // Other exceptions are logged under a fixed tag and reported with a generic failure
            // message.
            App.LogHandledException(exception, "candidate-phone-request-callback");
            viewModel.CommandDockMessage = viewModel.Language["CandidatePhoneRequestFailed"];
        }
        finally
        {
            // The busy flag is cleared on every outcome, including exceptions.
            viewModel.IsPhoneRequestBusy = false;
        }
    }

    private void ManualEntry_Click(object sender, RoutedEventArgs e) => FocusPrimaryField();

    private void RemoveOcrSource_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is StudentEditViewModel viewModel)
        {
            viewModel.ClearOcrSource();
        }
    }

    private void CandidateSectionTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Handling stops for SelectionChanged events that bubble up from nested selectors, such as
        // combo boxes inside the tabs, for events that arrive before the window has loaded, and
        // when the sender is not a TabControl.
        if (e.Source != sender || !IsLoaded || sender is not TabControl tabs)
        {
            return;
        }

        // Any running animation is cleared and opacity and offset are reset first. Rapid tab
        // switches then restart cleanly, and when client-area animation is off, the tabs stay
        // fully opaque with no offset.
        tabs.BeginAnimation(OpacityProperty, null);
        if (tabs.RenderTransform is not System.Windows.Media.TranslateTransform transform)
        {
            transform = new System.Windows.Media.TranslateTransform();
            tabs.RenderTransform = transform;
        }
        transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
        tabs.Opacity = 1;
        transform.X = 0;
        if (!SystemParameters.ClientAreaAnimation)
        {
            return;
        }

        // The sign of the slide follows the flow direction. For left-to-right, the tabs slide from
        // X=10 to 0 while fading from 0.88 to 1 over 180 ms with an ease-out curve.
        var fromX = FlowDirection == FlowDirection.RightToLeft ? -10 : 10;
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        var duration = new Duration(TimeSpan.FromMilliseconds(180));
        tabs.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.88, 1, duration) { EasingFunction = ease });
        transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(fromX, 0, duration) { EasingFunction = ease });
    }

    private void FocusLicenseCategory_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is StudentEditViewModel viewModel)
        {
            viewModel.SelectSection(CandidateEditorSection.Training);
        }
        // The focus call is queued after the section change, as in FocusInSection.
        Dispatcher.BeginInvoke(new Func<bool>(() => LicenseCategoryChoices.Focus()), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ApplyPermitDefaults_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is StudentEditViewModel viewModel)
        {
            // Permit defaults are applied without the price. ApplyTariff passes true and requires
            // CanManagePayments.
            viewModel.ApplyPermitDefaults(applyDefaultPrice: false);
            viewModel.CommandDockMessage = viewModel.Language["CandidatePermitSettingsApplied"];
        }
    }

    private void FocusTraining_Click(object sender, RoutedEventArgs e) => FocusInSection(CandidateEditorSection.Training, DrivingHoursTextBox);

    private void ApplyTariff_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not StudentEditViewModel viewModel || !viewModel.CanManagePayments)
        {
            return;
        }

        viewModel.ApplyPermitDefaults(applyDefaultPrice: true);
        viewModel.CommandDockMessage = viewModel.Language["CandidateTariffApplied"];
    }

    private void FocusContract_Click(object sender, RoutedEventArgs e) => FocusInSection(CandidateEditorSection.Contract, BasePriceTextBox);

    private void ConfirmOcrCorrection_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is StudentEditViewModel viewModel)
        {
            viewModel.ConfirmOcrCorrection();
        }
    }

    private void FocusInSection(CandidateEditorSection section, UIElement element)
    {
        if (DataContext is not StudentEditViewModel viewModel)
        {
            return;
        }

        viewModel.SelectSection(section);
        // Focus is queued at Input priority so the newly selected section has applied before the
        // element takes focus.
        Dispatcher.BeginInvoke(new Func<bool>(element.Focus), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is actually down, which is the state it
        // requires.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not StudentEditViewModel viewModel)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Escape closes the first open dropdown in this fixed order and cancels the dialog
            // only when none is open. SetCurrentValue closes the dropdown without replacing any
            // binding on IsDropDownOpen.
            e.Handled = true;
            if (WilayaPicker.IsDropDownOpen) WilayaPicker.SetCurrentValue(Controls.SearchPicker.IsDropDownOpenProperty, false);
            else if (CommunePicker.IsDropDownOpen) CommunePicker.SetCurrentValue(Controls.SearchPicker.IsDropDownOpenProperty, false);
            else if (LicenseCategoryChoices.IsDropDownOpen) LicenseCategoryChoices.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
            else if (BirthDatePicker.IsDropDownOpen) BirthDatePicker.SetCurrentValue(System.Windows.Controls.DatePicker.IsDropDownOpenProperty, false);
            else if (RegistrationDatePicker.IsDropDownOpen) RegistrationDatePicker.SetCurrentValue(System.Windows.Controls.DatePicker.IsDropDownOpenProperty, false);
            else CloseWithResult(false);
            return;
        }

        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            return;
        }

        // Ctrl with 1 to 4, on either the top row or the keypad, jumps to a section. Without
        // CanManagePayments, 4 maps to null, so the key is left unhandled.
        CandidateEditorSection? section = e.Key switch
        {
            Key.D1 or Key.NumPad1 => CandidateEditorSection.Identity,
            Key.D2 or Key.NumPad2 => CandidateEditorSection.Documents,
            Key.D3 or Key.NumPad3 => CandidateEditorSection.Training,
            Key.D4 or Key.NumPad4 when viewModel.CanManagePayments => CandidateEditorSection.Contract,
            _ => null
        };

        if (section is not null)
        {
            e.Handled = true;
            viewModel.SelectSection(section.Value);
        }
    }

    /// <summary>
    /// Forces source updates for the fields that Save and FocusFirstInvalidField inspect.
    /// </summary>
    private void UpdateCriticalBindings()
    {
        FullNameTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        BirthDatePicker.GetBindingExpression(System.Windows.Controls.DatePicker.SelectedDateProperty)?.UpdateSource();
        RegistrationDatePicker.GetBindingExpression(System.Windows.Controls.DatePicker.SelectedDateProperty)?.UpdateSource();
        DrivingHoursTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        BasePriceTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        ReductionAmountTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    /// <summary>
    /// Setting DialogResult throws InvalidOperationException when the window was not opened with
    /// ShowDialog; in that case it falls back to a plain Close.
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

    private static bool HasBindingErrors(DependencyObject node)
    {
        return FindFirstBindingError(node) is not null;
    }

    /// <summary>
    /// Searches the visual tree depth-first, checking a node before its children, and returns the
    /// first node that has a validation error. A node with an error that is not a UIElement yields
    /// null, and the search skips its children and moves on to its siblings.
    /// </summary>
    private static UIElement? FindFirstBindingError(DependencyObject node)
    {
        if (Validation.GetHasError(node))
        {
            return node as UIElement;
        }
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(node, index);
            var invalid = FindFirstBindingError(child);
            if (invalid is not null) return invalid;
        }
        return null;
    }
}
