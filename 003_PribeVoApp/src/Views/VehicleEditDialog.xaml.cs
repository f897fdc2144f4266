/*
 * Code-behind for a modal vehicle form bound to a VehicleEditViewModel, adding what bindings alone
 * do not cover: save-time checks, focus on the first bad field, keyboard and mouse handling for
 * the brand and model suggestion popups, and layout direction. Save first pushes pending binding
 * values, then looks for WPF binding errors across the visual tree, then asks the view model's
 * IsValid, and records brand and model in the suggestion history only after a successful close.
 * Text and date edits re-check the typed binding errors once binding has run, so the form message
 * follows input as it is typed. Window direction and the notes box's font and alignment follow the
 * language and the notes text.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

public partial class VehicleEditDialog : Window
{
    /// <summary>
    /// Set only while ModelTextBox takes focus after a mouse pick, so its GotKeyboardFocus handler
    /// does not reopen the model suggestions just accepted; Focus raises that event synchronously,
    /// so the flag is seen.
    /// </summary>
    private bool _suppressModelSuggestionsOnFocus;

    public VehicleEditDialog(VehicleEditViewModel viewModel)
    {
        // DataContext is set before InitializeComponent so the bindings created by the XAML
        // resolve against the view model from the start.
        DataContext = viewModel;
        InitializeComponent();
        FlowDirection = viewModel.Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Loaded += (_, _) => { ApplyNotesPresentation(); PlateNumberTextBox.Focus(); };
        NotesTextBox.TextChanged += (_, _) => ApplyNotesPresentation();
        // Registered with handledEventsToo so TextChanged from every TextBox in the window reaches
        // FormInput_Changed, even when a control marks the event handled.
        AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(FormInput_Changed), handledEventsToo: true);
        InsuranceExpiryPicker.SelectedDateChanged += FormInput_Changed;
        TechnicalControlExpiryPicker.SelectedDateChanged += FormInput_Changed;
        viewModel.Language.PropertyChanged += Language_PropertyChanged;
        // Unsubscribing on close drops the language object's reference to this window.
        Closed += (_, _) => viewModel.Language.PropertyChanged -= Language_PropertyChanged;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = (VehicleEditViewModel)DataContext;
        // Pushes values their bindings have not yet committed, so conversion errors in the year
        // and dates appear before the checks below.
        YearTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        InsuranceExpiryPicker.GetBindingExpression(DatePicker.SelectedDateProperty)?.UpdateSource();
        TechnicalControlExpiryPicker.GetBindingExpression(DatePicker.SelectedDateProperty)?.UpdateSource();
        // Binding errors come before IsValid because a value that failed conversion never reached
        // the view model. Only year and date errors get the shared message; any other binding
        // error just moves focus.
        if (HasBindingErrors(this))
        {
            if (HasTypedBindingErrors())
                viewModel.ShowInputValidationError(viewModel.Language["FormValuesInvalid"]);
            else
                viewModel.ClearInputValidationError();
            FocusFirstBindingError();
            return;
        }
        viewModel.ClearInputValidationError();

        if (!viewModel.IsValid)
        {
            FocusFirstInvalidField(viewModel);
            return;
        }

        // History is recorded only when DialogResult could be set; otherwise the window is simply
        // closed and nothing is recorded.
        if (CloseWithResult(true))
            VehicleSuggestionHistory.Record(viewModel.Brand, viewModel.Model);
    }

    private void FormInput_Changed(object sender, RoutedEventArgs e)
    {
        // Queued at DataBind priority so the binding has converted the new text and updated
        // Validation.HasError before it is read here.
        Dispatcher.BeginInvoke(() =>
        {
            if (DataContext is not VehicleEditViewModel viewModel) return;
            if (HasTypedBindingErrors())
                viewModel.ShowInputValidationError(viewModel.Language["FormValuesInvalid"]);
            else
                viewModel.ClearInputValidationError();
        }, System.Windows.Threading.DispatcherPriority.DataBind);
    }

    private void FocusFirstBindingError()
    {
        if (Validation.GetHasError(PlateNumberTextBox))
        {
            PlateNumberTextBox.Focus();
            PlateNumberTextBox.SelectAll();
        }
        else if (Validation.GetHasError(YearTextBox))
        {
            YearTextBox.Focus();
            YearTextBox.SelectAll();
        }
        else if (Validation.GetHasError(InsuranceExpiryPicker))
        {
            InsuranceExpiryPicker.Focus();
        }
        else
        {
            // Also reached for an error on any other element, since HasBindingErrors searches the
            // whole tree but only these four controls are tested here.
            TechnicalControlExpiryPicker.Focus();
        }
    }

    /// <summary>
    /// Year and the two dates are the fields whose text must convert to a typed value; only their
    /// errors trigger the FormValuesInvalid message.
    /// </summary>
    private bool HasTypedBindingErrors()
        => Validation.GetHasError(YearTextBox) ||
           Validation.GetHasError(InsuranceExpiryPicker) ||
           Validation.GetHasError(TechnicalControlExpiryPicker);

    /// <summary>
    /// Tests run in form order and focus the first failing field; when every test passes, the
    /// category list gets focus.
    /// </summary>
    private void FocusFirstInvalidField(VehicleEditViewModel viewModel)
    {
        if (string.IsNullOrWhiteSpace(viewModel.PlateNumber))
        {
            PlateNumberTextBox.Focus();
            PlateNumberTextBox.SelectAll();
        }
        else if (viewModel.VehicleKindOptions.All(option => option.Value != viewModel.VehicleKind))
        {
            VehicleKindPicker.Focus();
        }
        else if (string.IsNullOrWhiteSpace(viewModel.Brand) || (string.IsNullOrWhiteSpace(viewModel.Model) && !viewModel.HasSelectedBrand))
        {
            // An empty model also lands here while no brand is selected, so the brand is fixed
            // first; with a selected brand, the next branch focuses the model instead.
            BrandTextBox.Focus();
            BrandTextBox.SelectAll();
        }
        else if (string.IsNullOrWhiteSpace(viewModel.Model))
        {
            ModelTextBox.Focus();
            ModelTextBox.SelectAll();
        }
        else if (viewModel.Year < 1886 || viewModel.Year > AlgeriaBusinessTime.Today.Year + 1)
        {
            // Year must lie from 1886 through the year after AlgeriaBusinessTime.Today.
            YearTextBox.Focus();
            YearTextBox.SelectAll();
        }
        else if (viewModel.StatusOptions.All(option => option.Value != viewModel.Status))
        {
            VehicleStatusChoices.Focus();
        }
        else
        {
            CategoryChoiceList.Focus();
        }
    }

    private static bool HasBindingErrors(DependencyObject node)
    {
        if (Validation.GetHasError(node)) return true;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
            if (HasBindingErrors(VisualTreeHelper.GetChild(node, index))) return true;
        return false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => CloseWithResult(false);

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Escape closes one thing per press, innermost first: open suggestion lists, then the vehicle
    /// kind picker, then each date picker. The dialog is cancelled only when nothing is open, and
    /// Handled is set first so the key goes no further.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        if (ViewModel.IsBrandSuggestionsOpen || ViewModel.IsModelSuggestionsOpen)
        {
            ViewModel.IsBrandSuggestionsOpen = false;
            ViewModel.IsModelSuggestionsOpen = false;
        }
        else if (VehicleKindPicker.IsDropDownOpen)
            VehicleKindPicker.SetCurrentValue(Controls.SearchPicker.IsDropDownOpenProperty, false);
        else if (InsuranceExpiryPicker.IsDropDownOpen)
            InsuranceExpiryPicker.SetCurrentValue(DatePicker.IsDropDownOpenProperty, false);
        else if (TechnicalControlExpiryPicker.IsDropDownOpen)
            TechnicalControlExpiryPicker.SetCurrentValue(DatePicker.IsDropDownOpenProperty, false);
        else
            CloseWithResult(false);
    }

    private void Language_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        FlowDirection = ViewModel.Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        ApplyNotesPresentation();
    }

    private void ApplyNotesPresentation()
    {
        // Empty notes follow the window's direction; otherwise any character in the Arabic, Arabic
        // Supplement or Arabic Extended-A Unicode blocks makes the notes right-to-left.
        var isArabic = string.IsNullOrWhiteSpace(NotesTextBox.Text)
            ? FlowDirection == FlowDirection.RightToLeft
            : NotesTextBox.Text.Any(character => character is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F' or >= '\u08A0' and <= '\u08FF');
        NotesTextBox.FlowDirection = isArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Right alignment is used only for non-Arabic notes inside a right-to-left window.
        NotesTextBox.TextAlignment = isArabic || FlowDirection == FlowDirection.LeftToRight ? TextAlignment.Left : TextAlignment.Right;
        NotesTextBox.FontFamily = (System.Windows.Media.FontFamily)FindResource(isArabic ? "App.FontArabic" : "App.FontLatin");
    }

    /// <summary>
    /// Setting DialogResult throws InvalidOperationException when the window was not opened with
    /// ShowDialog. In that case the window is just closed, and false tells the caller that no
    /// result was delivered.
    /// </summary>
    private bool CloseWithResult(bool result)
    {
        try
        {
            DialogResult = result;
            return true;
        }
        catch (InvalidOperationException)
        {
            Close();
            return false;
        }
    }

    private VehicleEditViewModel ViewModel => (VehicleEditViewModel)DataContext;

    private void BrandTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => ViewModel.BeginBrandInput();

    private void ModelTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!_suppressModelSuggestionsOnFocus) ViewModel.BeginModelInput();
    }

    private void BrandTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) ViewModel.IsBrandSuggestionsOpen = false;
        // True only when a suggestion was accepted, which then moves focus on to the model box.
        if (HandleNavigation(BrandSuggestionList, e, ViewModel.IsBrandSuggestionsOpen,
            item => ViewModel.AcceptBrandSuggestion((VehicleBrandSuggestion)item)))
        {
            FocusModelAfterPopupCloses();
        }
    }

    private void ModelTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) ViewModel.IsModelSuggestionsOpen = false;
        if (HandleNavigation(ModelSuggestionList, e, ViewModel.IsModelSuggestionsOpen,
            item => ViewModel.AcceptModelSuggestion((VehicleModelSuggestion)item)))
        {
            ModelTextBox.CaretIndex = ModelTextBox.Text.Length;
        }
    }

    /// <summary>
    /// Acts only while the list is open and non-empty. Up and Down move the selection, clamped to
    /// the list: from no selection, Down gives index 0 (-1 + 1) and Up also gives 0 (0 - 1,
    /// clamped). Escape clears the selection. Tab or Enter accepts the selected item, or the first
    /// one when none is selected. Enter is consumed, while Tab is left unhandled so focus still
    /// moves on.
    /// </summary>
    private static bool HandleNavigation(ListBox list, KeyEventArgs e, bool isOpen, Action<object> accept)
    {
        if (!isOpen || list.Items.Count == 0) return false;
        switch (e.Key)
        {
            case Key.Up or Key.Down:
                var start = list.SelectedIndex < 0 ? (e.Key == Key.Down ? -1 : 0) : list.SelectedIndex;
                list.SelectedIndex = Math.Clamp(start + (e.Key == Key.Down ? 1 : -1), 0, list.Items.Count - 1);
                list.ScrollIntoView(list.SelectedItem);
                e.Handled = true;
                return false;
            case Key.Escape:
                list.SelectedIndex = -1;
                e.Handled = true;
                return false;
            case Key.Tab or Key.Enter:
                if (list.SelectedIndex < 0) list.SelectedIndex = 0;
                if (list.SelectedItem is null) return false;
                accept(list.SelectedItem);
                e.Handled = e.Key != Key.Tab;
                return true;
            default:
                return false;
        }
    }

    private void BrandSuggestionList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (BrandSuggestionList.SelectedItem is VehicleBrandSuggestion suggestion)
        {
            ViewModel.AcceptBrandSuggestion(suggestion);
            FocusModelAfterPopupCloses();
        }
    }

    /// <summary>
    /// The popups are scaled by hand, so a change of the window's FormDisplayScale.Scale is copied
    /// to both at once, in addition to each popup's Opened handler.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (ReferenceEquals(e.Property, FormDisplayScale.ScaleProperty))
        {
            ApplyPopupScale(BrandPopupScaleRoot, BrandPopupScaleTransform);
            ApplyPopupScale(ModelPopupScaleRoot, ModelPopupScaleTransform);
        }
    }

    private void ModelSuggestionList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ModelSuggestionList.SelectedItem is VehicleModelSuggestion suggestion)
        {
            ViewModel.AcceptModelSuggestion(suggestion);
            _suppressModelSuggestionsOnFocus = true;
            try
            {
                ModelTextBox.Focus();
                ModelTextBox.CaretIndex = ModelTextBox.Text.Length;
            }
            finally
            {
                _suppressModelSuggestionsOnFocus = false;
            }
        }
    }

    private void BrandPopup_Opened(object sender, EventArgs e) => ApplyPopupScale(BrandPopupScaleRoot, BrandPopupScaleTransform);
    private void ModelPopup_Opened(object sender, EventArgs e) => ApplyPopupScale(ModelPopupScaleRoot, ModelPopupScaleTransform);
    private void BrandPopup_Closed(object sender, EventArgs e) => ViewModel.IsBrandSuggestionsOpen = false;
    private void ModelPopup_Closed(object sender, EventArgs e) => ViewModel.IsModelSuggestionsOpen = false;
    /// <summary>
    /// Copies the window's scale onto the popup root's FormDisplayScale value and onto both axes of
    /// its ScaleTransform.
    /// </summary>
    private void ApplyPopupScale(FrameworkElement popupRoot, System.Windows.Media.ScaleTransform transform)
    {
        var scale = FormDisplayScale.GetScale(this);
        FormDisplayScale.SetScale(popupRoot, scale);
        transform.ScaleX = scale;
        transform.ScaleY = scale;
    }
    /// <summary>
    /// Queued at Input priority so the focus move runs after the current key or click handling has
    /// finished, not inside it.
    /// </summary>
    private void FocusModelAfterPopupCloses()
    {
        Dispatcher.BeginInvoke(() =>
        {
            ModelTextBox.Focus();
            ModelTextBox.CaretIndex = ModelTextBox.Text.Length;
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
