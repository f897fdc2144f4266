/*
 * Handles selection, keyboard and mouse input on the main window's entity lists and side
 * navigation. It updates status text when the selection changes, copies phone numbers on Ctrl+C,
 * runs delete or archive on the Delete key, and opens entity context menus. Context menus open
 * from the Menu key or Shift+F10, a right-click, or a row's action button. Each of these paths
 * finds the clicked entity, checks that it belongs to the current module, settles the list
 * selection, builds a menu and opens it. At most one menu is tracked at a time, in
 * _activeEntityContextMenu, and opening a new one closes the old.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.App.ViewModels;
using PribeVo.App.Views;

namespace PribeVo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// With more than one row selected, the status shows the localized summary formatted with the
    /// count, so 3 rows give the "ContextSelectionSummary" text with 3. With zero or one row
    /// selected, it shows the list's total and a lower-cased label, such as "12 students". Lists
    /// whose DataContext is none of these four view models keep their status unchanged.
    /// </summary>
    private void EntityTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListView table) return;

        var selection = table.SelectedItems.Count;
        switch (table.DataContext)
        {
            case StudentsViewModel students:
                students.StatusMessage = selection > 1
                    ? string.Format(students.Language["ContextSelectionSummary"], selection)
                    : $"{students.Students.Count} {students.Language["Students"].ToLowerInvariant()}";
                break;
            case InstructorsViewModel instructors:
                instructors.StatusMessage = selection > 1
                    ? string.Format(instructors.Language["ContextSelectionSummary"], selection)
                    : $"{instructors.Instructors.Count} {instructors.Language["Instructors"].ToLowerInvariant()}";
                break;
            case LessonsViewModel lessons:
                lessons.StatusMessage = selection > 1
                    ? string.Format(lessons.Language["ContextSelectionSummary"], selection)
                    : $"{lessons.Lessons.Count} {lessons.Language["Lessons"].ToLowerInvariant()}";
                break;
            case ExamsViewModel exams:
                exams.StatusMessage = selection > 1
                    ? string.Format(exams.Language["ContextSelectionSummary"], selection)
                    : $"{exams.Exams.Count} {exams.Language["Exams"].ToLowerInvariant()}";
                break;
        }
    }

    private async void EntityTable_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ListView table || DataContext is not MainViewModel { Shell: { } shell })
            return;

        // Only objects that IsContextEntity recognises count here. With none selected, the key is
        // left unhandled, including Delete, so the list's default handling runs.
        var selectedContacts = table.SelectedItems.Cast<object>().Where(IsContextEntity).ToArray();
        if (selectedContacts.Length == 0)
            return;

        // WPF reports F10 and Alt combinations as Key.System and puts the real key in SystemKey,
        // so without this Shift+F10 would never match below.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;

        // Modifiers must equal Control exactly, so Ctrl+Shift+C does not match.
        if (key == Key.C && modifiers == ModifierKeys.Control)
        {
            // When exporting is not permitted, the key is still marked handled, so the list's own
            // copy does not run either.
            if (!shell.CanExportRecords)
            {
                e.Handled = true;
                return;
            }

            // Numbers are collected only when every selected item is a Student, or every one is an
            // Instructor. A mixed selection gives an empty sequence, so the key stays unhandled.
            var phoneNumbers = selectedContacts.All(item => item is Student)
                ? selectedContacts.Cast<Student>().Select(item => item.Phone)
                : selectedContacts.All(item => item is Instructor)
                    ? selectedContacts.Cast<Instructor>().Select(item => item.Phone)
                    : Enumerable.Empty<string>();
            // The copy runs when at least one number is non-blank. The whole sequence is passed
            // on, blank entries included.
            if (phoneNumbers.Any(value => !string.IsNullOrWhiteSpace(value)))
            {
                e.Handled = true;
                await CopyPhoneNumbersAsync(phoneNumbers);
            }
            return;
        }

        // The menu is built around the list's primary SelectedItem, with every selected entity as
        // the group, and is centred on the list.
        if ((key == Key.Apps && modifiers == ModifierKeys.None) || (key == Key.F10 && modifiers == ModifierKeys.Shift))
        {
            // If the primary item does not belong to the current module, any menu still open is
            // closed and the key is left unhandled.
            if (!IsContextEntityAvailableInModule(shell.CurrentModuleKey, table.SelectedItem))
            {
                CloseActiveEntityContextMenu();
                return;
            }

            var menu = BuildEntityContextMenu(shell, table.SelectedItem, selectedContacts, table);
            if (menu.Items.Count > 0)
            {
                e.Handled = true;
                OpenEntityContextMenu(menu, table, PlacementMode.Center);
            }
            return;
        }

        if (key != Key.Delete)
            return;

        // Delete is marked handled before the type switch, so in lists with other view models the
        // key is swallowed and nothing runs.
        e.Handled = true;
        switch (table.DataContext)
        {
            case StudentsViewModel students:
                // Several selected rows go to the bulk method; students are archived rather than
                // deleted. A single row goes through the view model's DeleteCommand, and only when
                // it can execute.
                if (selectedContacts.Length > 1)
                {
                    await students.ArchiveManyAsync(selectedContacts.Cast<Student>().ToArray());
                }
                else if (students.DeleteCommand.CanExecute(null))
                {
                    await students.DeleteCommand.ExecuteAsync(null);
                }
                break;
            case InstructorsViewModel instructors:
                if (selectedContacts.Length > 1)
                {
                    await instructors.DeleteManyAsync(selectedContacts.Cast<Instructor>().ToArray());
                }
                else if (instructors.DeleteCommand.CanExecute(null))
                {
                    await instructors.DeleteCommand.ExecuteAsync(null);
                }
                break;
            case LessonsViewModel lessons:
                if (selectedContacts.Length > 1)
                {
                    await lessons.DeleteManyAsync(selectedContacts.Cast<LessonListItem>().ToArray());
                }
                else if (lessons.DeleteCommand.CanExecute(null))
                {
                    await lessons.DeleteCommand.ExecuteAsync(null);
                }
                break;
            case ExamsViewModel exams:
                if (selectedContacts.Length > 1)
                {
                    await exams.DeleteManyAsync(selectedContacts.Cast<ExamListItem>().ToArray());
                }
                else if (exams.DeleteCommand.CanExecute(null))
                {
                    await exams.DeleteCommand.ExecuteAsync(null);
                }
                break;
        }
    }

    private void NavigationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While this flag is set, selection changes do not trigger navigation.
        if (_syncingNavigationSelection) return;

        // The module key comes from the selected ListBoxItem's Tag. The shell is the list's own
        // DataContext when that is a ShellViewModel, otherwise the main view model's Shell.
        if (sender is ListBox { SelectedItem: ListBoxItem { Tag: string key } }
            && ((sender as FrameworkElement)?.DataContext as ShellViewModel
                ?? (DataContext as MainViewModel)?.Shell) is { } shell)
        {
            shell.NavigateTo(key);
        }
    }

    // ── Administration sub-navigation ─────────────────────────────────
    private void AdministrationNavigationItem_Click(object sender, MouseButtonEventArgs e)
    {
        // Navigation happens only when another module is current. When administration is already
        // open, the click is left unhandled and reaches the list as usual.
        if ((DataContext as MainViewModel)?.Shell is { } shell
            && shell.CurrentModuleKey != "administration")
        {
            shell.NavigateTo("administration");
            e.Handled = true;
        }
    }

    private void AdministrationSection_Click(object sender, RoutedEventArgs e)
    {
        // The section's module key comes from the button's CommandParameter.
        if (sender is Button { CommandParameter: string key } && (DataContext as MainViewModel)?.Shell is { } shell)
        {
            shell.NavigateTo(key);
        }
    }

    private void AdministrationBack_Click(object sender, RoutedEventArgs e)
    {
        // Going back happens only while an administration child section is selected.
        if ((DataContext as MainViewModel)?.Shell is { IsAdministrationChildSelected: true } shell)
        {
            shell.NavigateTo("administration");
        }
    }

    private void ArabicKeyboard_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the name of the target TextBox, which FindName resolves in this
        // window.
        if (sender is not Button { Tag: string targetName }
            || FindName(targetName) is not TextBox target
            || (DataContext as MainViewModel)?.Shell is not { } shell)
        {
            return;
        }

        // ShowDialog blocks, so the write-back below runs only after the keyboard window has
        // closed.
        new ArabicKeyboardWindow(target, shell.Language.IsRightToLeft) { Owner = this }.ShowDialog();
        // The field's binding writes back when the field loses focus, which typing through the
        // keyboard window does not cause, so the typed text is written back here.
        target.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    /// <summary>
    /// The Phones page opens the mobile access window of the account chosen in its list, and
    /// lists the account's devices again once it closes.
    /// </summary>
    private void PhoneManagementMobileAccess_Click(object sender, RoutedEventArgs e)
    {
        if ((DataContext as MainViewModel)?.Shell is { SelectedUserAccount: { } account } shell)
        {
            // ShowDialog blocks, so the device list is refreshed only after the window closes. The
            // window gets a callback that demands the ManageAdministration operation; when that
            // callback is invoked is up to the window.
            new MobileAccessWindow(account.Id, shell.DbContextFactory, shell.MobileTeamAccessService, shell.Language,
                () => shell.DemandOperation(AppOperation.ManageAdministration)) { Owner = this }.ShowDialog();
            shell.RefreshPhoneManagementCommand.Execute(null);
        }
    }

    /// <summary>
    /// The preview event tunnels, so this runs before the list handles the right-click. The event
    /// is marked handled only when a menu with items opens; otherwise default handling continues.
    /// </summary>
    private void MainWindow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel { Shell: { } shell })
            return;

        if (e.OriginalSource is not DependencyObject source || FindEntityContextTarget(source) is not { } target)
            return;

        var list = FindAncestor<ListBox>(source);
        if (!IsContextEntityAvailableInModule(shell.CurrentModuleKey, target.DataContext))
        {
            CloseActiveEntityContextMenu();
            return;
        }

        // Right-clicking a row that is not selected replaces the selection with that row, while
        // right-clicking a selected row keeps the group. For example, with A and B selected,
        // right-clicking B acts on both, but right-clicking C acts on C alone.
        var selectedContacts = PrepareContextSelection(list, target.DataContext);
        if (selectedContacts.Count <= 1)
            SelectContextEntity(shell, target.DataContext);

        var menu = BuildEntityContextMenu(shell, target.DataContext, selectedContacts, list);
        if (menu.Items.Count == 0)
            return;
        e.Handled = true;
        OpenEntityContextMenu(menu, target, PlacementMode.MousePoint);
    }

    /// <summary>
    /// Uses the same path as any other entity row's action button.
    /// </summary>
    private void CandidateRowActions_Click(object sender, RoutedEventArgs e)
    {
        EntityRowActions_Click(sender, e);
    }

    private void EntityRowActions_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button
            || (DataContext as MainViewModel)?.Shell is not { } shell
            || button.DataContext is not { } item)
            return;

        // Unlike the right-click path, a row button outside any ListBox opens no menu.
        var list = FindAncestor<ListBox>(button);
        if (list is null || !IsContextEntityAvailableInModule(shell.CurrentModuleKey, item))
            return;

        var selectedContacts = PrepareContextSelection(list, item);
        if (selectedContacts.Count <= 1)
            SelectContextEntity(shell, item);

        var menu = BuildEntityContextMenu(shell, item, selectedContacts, list);
        if (menu.Items.Count == 0)
            return;

        e.Handled = true;
        OpenEntityContextMenu(menu, button, PlacementMode.Bottom);
    }

    /// <summary>
    /// The previous menu is closed first, so only one stays open. The Closed subscription clears
    /// the field when the user dismisses this menu.
    /// </summary>
    private void OpenEntityContextMenu(ContextMenu menu, FrameworkElement placementTarget, PlacementMode placement)
    {
        CloseActiveEntityContextMenu();
        _activeEntityContextMenu = menu;
        menu.Closed += ActiveEntityContextMenu_Closed;
        menu.PlacementTarget = placementTarget;
        menu.Placement = placement;
        menu.IsOpen = true;
    }

    private void ActiveEntityContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
            return;

        // The field is cleared only if this menu is still the active one, so a newer menu stays
        // tracked.
        menu.Closed -= ActiveEntityContextMenu_Closed;
        if (ReferenceEquals(_activeEntityContextMenu, menu))
            _activeEntityContextMenu = null;
    }

    private void CloseActiveEntityContextMenu()
    {
        // The field is cleared and the handler removed before IsOpen is set to false, so closing
        // does not run ActiveEntityContextMenu_Closed for this menu.
        var menu = _activeEntityContextMenu;
        _activeEntityContextMenu = null;
        if (menu is null)
            return;

        menu.Closed -= ActiveEntityContextMenu_Closed;
        menu.IsOpen = false;
    }

    /// <summary>
    /// The walk starts with source itself and climbs through GetParent, so it also crosses content
    /// elements such as text runs, not only visuals.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is T result)
                return result;
        }

        return null;
    }

    /// <summary>
    /// A null item gives an empty list. With no list, the clicked item alone is returned without
    /// the IsContextEntity filter.
    /// </summary>
    private static IReadOnlyList<object> PrepareContextSelection(ListBox? list, object? clickedItem)
    {
        if (clickedItem is null)
            return Array.Empty<object>();
        if (list is null)
            return new[] { clickedItem };

        // ContainerFromItem returns null when no row container exists for the item, for example
        // one scrolled out of a virtualised list. In that case the item is selected through
        // SelectedItem instead.
        var container = list.ItemContainerGenerator.ContainerFromItem(clickedItem) as ListBoxItem;
        if (container is null || !container.IsSelected)
        {
            list.UnselectAll();
            if (container is not null)
                container.IsSelected = true;
            else
                list.SelectedItem = clickedItem;
        }

        // Anything in the selection that is not a recognised entity type is dropped.
        return list.SelectedItems.Cast<object>().Where(IsContextEntity).ToArray();
    }

    private static FrameworkElement? FindEntityContextTarget(DependencyObject source)
    {
        // The search returns the nearest ancestor, or source itself, whose DataContext is an
        // entity and which is a row container or ContentPresenter, or whose Tag is the very same
        // object as its DataContext.
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is not FrameworkElement element || !IsContextEntity(element.DataContext))
                continue;
            if (element is ListViewItem or ListBoxItem or ContentPresenter || ReferenceEquals(element.Tag, element.DataContext))
                return element;
        }

        return null;
    }

    private static DependencyObject? GetParent(DependencyObject current)
    {
        // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other element kinds are
        // routed first. A FrameworkContentElement uses its logical Parent, falling back to
        // TemplatedParent. Other content elements go through ContentOperations, and everything
        // else through the logical tree.
        return current switch
        {
            System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D => System.Windows.Media.VisualTreeHelper.GetParent(current),
            FrameworkContentElement content => content.Parent ?? content.TemplatedParent,
            ContentElement content => ContentOperations.GetParent(content),
            _ => LogicalTreeHelper.GetParent(current)
        };
    }

    private static bool IsContextEntity(object? item)
    {
        // These are the types that may get a context menu or take part in a context selection.
        return item is Student or DossierItem or Instructor or Vehicle or LessonListItem or ExamListItem
            or ExpenseListItem or PaymentProfileItem or ContactRecordItem or UserPermissionItem or Core.Models.PermitType;
    }

    private static bool IsContextEntityAvailableInModule(string moduleKey, object? item)
    {
        // Each module key accepts one entity type, and both "permissions" and "phones" accept
        // UserPermissionItem. An unknown key gives false, so no menu opens.
        return moduleKey switch
        {
            "students" => item is Student,
            "dossiers" => item is DossierItem,
            "instructors" => item is Instructor,
            "vehicles" => item is Vehicle,
            "lessons" => item is LessonListItem,
            "payments" => item is PaymentProfileItem,
            "expenses" => item is ExpenseListItem,
            "exams" => item is ExamListItem,
            "permits" => item is Core.Models.PermitType,
            "contactrecords" => item is ContactRecordItem,
            "permissions" => item is UserPermissionItem,
            "phones" => item is UserPermissionItem,
            _ => false
        };
    }

    /// <summary>
    /// Pushes a single clicked entity into its view model's selection, so commands reached from the
    /// menu act on it.
    /// </summary>
    private static void SelectContextEntity(ShellViewModel shell, object item)
    {
        switch (item)
        {
            case Student student:
                shell.Students.SelectedStudent = student;
                break;
            case DossierItem dossier:
                // A dossier also selects its student, keeping the students view model in step with
                // it.
                shell.Dossiers.SelectedDossier = dossier;
                shell.Students.SelectedStudent = dossier.Student;
                break;
            case Instructor instructor:
                shell.Instructors.SelectedInstructor = instructor;
                break;
            case Vehicle vehicle:
                shell.Vehicles.SelectedVehicle = vehicle;
                break;
            case LessonListItem lesson:
                shell.Lessons.SelectedLesson = lesson;
                break;
            case ExamListItem exam:
                shell.Exams.SelectedExam = exam;
                break;
            case ExpenseListItem expense:
                shell.Expenses.SelectedExpense = expense;
                break;
            case PaymentProfileItem payment:
                shell.Payments.SelectedProfile = payment;
                break;
            case ContactRecordItem record:
                shell.ContactRecords.SelectedRecord = record;
                break;
            case UserPermissionItem account:
                // The account goes to the shell itself, which is where the Phones page's mobile
                // access button reads it.
                shell.SelectedUserAccount = account;
                break;
            case Core.Models.PermitType permitType:
                shell.PermitTypes.SelectedPermitType = permitType;
                break;
        }
    }
}
