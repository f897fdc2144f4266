/*
 * Code-behind for a modal expense edit dialog. It takes the view model's reading direction and
 * restyles the notes box and date picker after load and on every language change. Edits in any
 * text box or the date picker are checked after bindings settle, which sets or clears an inline
 * error on the view model. Save pushes the amount and date bindings, rejects conversion errors
 * first and then the view model's own validity, focusing the first bad field, and only then closes
 * with a true result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PribeVo.App.ViewModels;

namespace PribeVo.App.Views;

public partial class ExpenseEditDialog : Window
{
    public ExpenseEditDialog(ExpenseEditViewModel viewModel)
    {
        // DataContext is set before InitializeComponent, so bindings created while the XAML loads
        // resolve against the view model straight away.
        DataContext = viewModel;
        InitializeComponent();
        FlowDirection = viewModel.Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Services.FormDisplayScaleController.Attach(this, 1.00);

        // Runs once the visual tree exists. If the model is invalid when the dialog opens, focus
        // goes to its first bad field.
        Loaded += (_, _) =>
        {
            ApplyNotesPresentation();
            ApplyPickerPresentation();
            if (!viewModel.IsValid)
            {
                FocusFirstInvalidField(viewModel);
            }
        };
        // The language object can outlive this window, so the handler is removed on Closed.
        // Without that, the closed dialog would stay referenced and keep reacting.
        viewModel.Language.PropertyChanged += Language_PropertyChanged;
        Closed += (_, _) =>
        {
            viewModel.Language.PropertyChanged -= Language_PropertyChanged;
        };
        NotesTextBox.TextChanged += (_, _) => ApplyNotesPresentation();
        // With handledEventsToo set to true, TextChanged from every text box in the window reaches
        // this handler, even if a control already marked the event handled.
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(FormInput_Changed), true);
        ExpenseDatePicker.SelectedDateChanged += FormInput_Changed;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = (ExpenseEditViewModel)DataContext;
        // Pending input is pushed into the view model explicitly, in case the bindings only update
        // on focus loss. Without this, Save would validate stale values.
        AmountTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        ExpenseDatePicker.GetBindingExpression(DatePicker.SelectedDateProperty)?.UpdateSource();
        // Conversion errors are checked before IsValid because a failed conversion leaves the view
        // model holding its previous value, so IsValid alone could pass.
        if (Validation.GetHasError(AmountTextBox))
        {
            viewModel.ShowInputValidationError(viewModel.Language["ExpenseAmountPositive"]);
            AmountTextBox.Focus();
            AmountTextBox.SelectAll();
            return;
        }

        if (!ExpenseDatePicker.SelectedDate.HasValue || Validation.GetHasError(ExpenseDatePicker))
        {
            viewModel.ShowInputValidationError(viewModel.ExpenseDateValidationMessage);
            ExpenseDatePicker.Focus();
            return;
        }

        if (!viewModel.IsValid)
        {
            // The inline message covers only conversion problems. The remaining problems come from
            // the view model's own validation, so the message is cleared before focus moves.
            viewModel.ClearInputValidationError();
            FocusFirstInvalidField(viewModel);
            return;
        }

        viewModel.ClearInputValidationError();
        CloseWithResult(true);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
        => CloseWithResult(false);

    private void CloseWithResult(bool result)
    {
        try
        {
            // Setting DialogResult throws InvalidOperationException when the window was not shown
            // with ShowDialog. In that case the dialog falls back to a plain Close.
            DialogResult = result;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape is always marked handled. A first press with the calendar open only closes the
        // popup, and the next press cancels the dialog.
        e.Handled = true;
        if (ExpenseDatePicker.IsDropDownOpen)
        {
            ExpenseDatePicker.IsDropDownOpen = false;
            return;
        }

        CloseWithResult(false);
    }

    private void Language_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (DataContext is not ExpenseEditViewModel viewModel)
        {
            return;
        }

        FlowDirection = viewModel.Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        ApplyNotesPresentation();
        ApplyPickerPresentation();
    }

    private void ApplyNotesPresentation()
    {
        // Empty notes follow the window's direction. Otherwise, any character in the Arabic,
        // Arabic Supplement or Arabic Extended-A blocks makes the box right-to-left. For example,
        // "Taxi" in a right-to-left window gives left-to-right flow, Left alignment and the Latin
        // font.
        var containsArabic = string.IsNullOrWhiteSpace(NotesTextBox.Text)
            ? FlowDirection == FlowDirection.RightToLeft
            : NotesTextBox.Text.Any(character => character is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F' or >= '\u08A0' and <= '\u08FF');
        NotesTextBox.FlowDirection = containsArabic
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        // Alignment is Right only for non-Arabic text in a right-to-left window. Every other case
        // gets Left.
        NotesTextBox.TextAlignment = containsArabic || FlowDirection == FlowDirection.LeftToRight
            ? TextAlignment.Left
            : TextAlignment.Right;
        NotesTextBox.FontFamily = (System.Windows.Media.FontFamily)FindResource(containsArabic ? "App.FontArabic" : "App.FontLatin");
    }

    private void ApplyPickerPresentation()
    {
        // Applying the template first makes its named parts findable. If no Button named
        // PART_Button exists, nothing is resized.
        ExpenseDatePicker.ApplyTemplate();
        if (ExpenseDatePicker.Template.FindName("PART_Button", ExpenseDatePicker) is not Button toggle)
        {
            return;
        }

        toggle.Width = 44;
        toggle.Height = 42;
        toggle.ApplyTemplate();
        if (VisualTreeHelper.GetParent(toggle) is Grid popupLayout)
        {
            // Widens the second column of the grid that holds the toggle so the 44-wide button
            // fits. This indexing needs that grid to have at least two columns.
            popupLayout.ColumnDefinitions[1].Width = new GridLength(46);
        }

        var calendarIcon = FindTemplateElement<MaterialDesignThemes.Wpf.PackIcon>(
            toggle,
            "CalendarGlyph");
        if (calendarIcon is not null)
        {
            calendarIcon.Width = calendarIcon.Height = 24;
        }

        var separator = FindTemplateElement<Border>(toggle, "CalendarSeparator");
        if (separator is not null)
        {
            separator.Height = 28;
        }
    }

    /// <summary>
    /// Searches the visual tree depth-first, testing each child before descending into it. Returns
    /// the first element matching both type and Name, or null.
    /// </summary>
    private static T? FindTemplateElement<T>(DependencyObject root, string name)
        where T : FrameworkElement
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T element && element.Name == name)
            {
                return element;
            }

            if (FindTemplateElement<T>(child, name) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }

    private void FormInput_Changed(object sender, RoutedEventArgs e)
    {
        // Deferred to DataBind priority so the check runs after the binding engine has processed
        // the change and updated the validation errors. Run synchronously, it could see the
        // previous state.
        Dispatcher.BeginInvoke(() =>
        {
            if (DataContext is not ExpenseEditViewModel viewModel)
            {
                return;
            }

            if (Validation.GetHasError(AmountTextBox))
            {
                viewModel.ShowInputValidationError(viewModel.Language["ExpenseAmountPositive"]);
                return;
            }

            if (!ExpenseDatePicker.SelectedDate.HasValue || Validation.GetHasError(ExpenseDatePicker))
            {
                viewModel.ShowInputValidationError(viewModel.ExpenseDateValidationMessage);
                return;
            }

            viewModel.ClearInputValidationError();
        }, System.Windows.Threading.DispatcherPriority.DataBind);
    }

    /// <summary>
    /// Fields are tried in order: description, date, amount, category, method. Only the first
    /// failing one gets focus. A choice is invalid when no option's Value equals the current
    /// selection, so an empty option list also counts as invalid.
    /// </summary>
    private void FocusFirstInvalidField(ExpenseEditViewModel viewModel)
    {
        if (string.IsNullOrWhiteSpace(viewModel.Description))
        {
            DescriptionTextBox.Focus();
            DescriptionTextBox.SelectAll();
        }
        else if (!ExpenseDatePicker.SelectedDate.HasValue || Validation.GetHasError(ExpenseDatePicker))
        {
            ExpenseDatePicker.Focus();
        }
        else if (viewModel.Amount <= 0 || Validation.GetHasError(AmountTextBox))
        {
            AmountTextBox.Focus();
            AmountTextBox.SelectAll();
        }
        else if (viewModel.CategoryOptions.All(option => option.Value != viewModel.Category))
        {
            CategoryChoiceList.Focus();
        }
        else if (viewModel.MethodOptions.All(option => option.Value != viewModel.Method))
        {
            MethodChoiceList.Focus();
        }
    }
}
