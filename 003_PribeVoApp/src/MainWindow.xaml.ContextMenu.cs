/*
 * Builds the entries of right-click menus for list views from code and opens those menus over the
 * list. Each item gets a localized label, a Material Design icon and an async action. Destructive
 * items are colored with fixed red hex brushes, and all other items use theme resources. A menu
 * can start with a disabled summary header that shows how many items are selected. Student,
 * instructor and vehicle actions call shell commands with a null parameter, so they act on each
 * page's selected record. Lesson and exam deletes act on the selection list passed in.
 */
using System.Windows.Controls;
using System.Windows.Media;
using PribeVo.App.ViewModels;
using System.Threading.Tasks;
using PribeVo.App.Commands;
using PribeVo.App.Services;
using PribeVo.App.Services.Documents;
using PribeVo.App.Services.Pdf;
using PribeVo.App.Services.Security;
using PribeVo.App.Services.Terra;
using PribeVo.App.ViewModels.Terra;
using PribeVo.App.Views;
using PribeVo.App.Views.Security;
using PribeVo.App.Views.Terra;
using PribeVo.Core.Enums;
using PribeVo.Core.FileManager;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Core.Services.Financial;
using PribeVo.Core.Services.Print;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls.Primitives;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace PribeVo.App;

public partial class MainWindow : Window

{

    private void ShowContextMenu(ListBox list, ContextMenu menu)

    {

        // PlacementTarget is set before IsOpen so the menu is positioned relative to the list.
        menu.PlacementTarget = list;

        menu.IsOpen = true;

    }

    /// <summary>
    /// FindResource throws if a named brush or style is missing from the window's resources.
    /// </summary>
    private static void AddMenuItem(

        MainWindow window,

        ContextMenu menu,

        string label,

        MaterialDesignThemes.Wpf.PackIconKind icon,

        Func<Task> action,

        bool destructive = false)

    {

        var menuItem = new MenuItem

        {

            Header = label,

            Icon = new MaterialDesignThemes.Wpf.PackIcon

            {

                Kind = icon,

                Width = 17,

                Height = 17,

                Foreground = destructive

                    ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#DC2626")!
                    : (System.Windows.Media.Brush)window.FindResource("Brand.PrimaryBrush")

            },

            Style = (Style)window.FindResource("EntityContextMenuItemStyle"),

            Foreground = destructive
                ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#B91C1C")!
                : (System.Windows.Media.Brush)window.FindResource("Text.PrimaryBrush")

        };

        // The async lambda is attached as an event handler, so the click returns at once and the
        // action's task is not observed by the menu.
        menuItem.Click += async (_, _) => await action();

        menu.Items.Add(menuItem);

    }

    /// <summary>
    /// Adds a non-clickable header at the top of the menu, followed by a separator, that summarizes
    /// the current selection.
    /// </summary>
    private static void AddSelectionSummary(MainWindow window, ShellViewModel shell, ContextMenu menu, IReadOnlyList<object> selection)

    {

        var content = new StackPanel
        {
            Margin = new System.Windows.Thickness(2, 3, 2, 4)
        };

        content.Children.Add(new TextBlock

        {

            Text = string.Format(shell.Language["ContextSelectionSummary"], selection.Count),

            FontWeight = FontWeights.SemiBold,

            Foreground = (System.Windows.Media.Brush)window.FindResource("Text.PrimaryBrush")

        });

        content.Children.Add(new TextBlock

        {

            Text = shell.Language["ContextSelectionHint"],

            FontSize = 10.5,

            Margin = new System.Windows.Thickness(0, 2, 0, 0),

            Foreground = (System.Windows.Media.Brush)window.FindResource("Text.TertiaryBrush")

        });

        // The header item is disabled so it cannot be clicked, and Opacity is set to 1 so it stays
        // fully visible.
        menu.Items.Add(new MenuItem { Header = content, IsEnabled = false, Style = (Style)window.FindResource("EntityContextMenuItemStyle"), Opacity = 1 });

        menu.Items.Add(new Separator());

    }

    private static void AddStudentContextActions(MainWindow window, ShellViewModel shell, ContextMenu menu)
    {
        AddMenuSeparator(menu);
        // These commands get null and act on the students page's SelectedStudent, not on the
        // selection list.
        AddMenuItem(window, menu, shell.Language["Edit"], MaterialDesignThemes.Wpf.PackIconKind.Pencil, () => shell.Students.EditCommand.ExecuteAsync(null));
        AddMenuItem(window, menu, shell.Language["PrintStudentFile"], MaterialDesignThemes.Wpf.PackIconKind.FileDocument, () => shell.Students.PrintFileCommand.ExecuteAsync(null));
        AddMenuItem(window, menu, shell.Language["PrintAttestation"], MaterialDesignThemes.Wpf.PackIconKind.CertificateOutline, () => shell.Students.PrintAttestationCommand.ExecuteAsync(null));
        // Delete goes through DeleteStudentFromContextAsync rather than a command.
        AddMenuItem(window, menu, shell.Language["Delete"], MaterialDesignThemes.Wpf.PackIconKind.Delete, () => DeleteStudentFromContextAsync(shell), destructive: true);
    }

    private static void AddInstructorEditActions(MainWindow window, ShellViewModel shell, ContextMenu menu)
    {
        AddMenuSeparator(menu);
        AddMenuItem(window, menu, shell.Language["Edit"], MaterialDesignThemes.Wpf.PackIconKind.Pencil, () => shell.Instructors.EditCommand.ExecuteAsync(null));
        AddMenuItem(window, menu, shell.Language["Delete"], MaterialDesignThemes.Wpf.PackIconKind.Delete, () => shell.Instructors.DeleteCommand.ExecuteAsync(null), destructive: true);
    }

    private static void AddVehicleEditActions(MainWindow window, ShellViewModel shell, ContextMenu menu)
    {
        AddMenuSeparator(menu);
        AddMenuItem(window, menu, shell.Language["Edit"], MaterialDesignThemes.Wpf.PackIconKind.Pencil, () => shell.Vehicles.EditCommand.ExecuteAsync(null));
    }

    private static void AddLessonDeleteAction(MainWindow window, ShellViewModel shell, ContextMenu menu, IReadOnlyList<object> selection)
    {
        // Cast and ToArray run only when the item is clicked, against the selection list as it is
        // at that moment. An element that is not a LessonListItem makes the cast throw.
        AddMenuItem(window, menu, shell.Language["Delete"], MaterialDesignThemes.Wpf.PackIconKind.Delete, () => shell.Lessons.DeleteManyAsync(selection.Cast<LessonListItem>().ToArray()), destructive: true);
    }

    private static void AddExamDeleteAction(MainWindow window, ShellViewModel shell, ContextMenu menu, IReadOnlyList<object> selection)
    {
        // The same rule applies here: each selected element must be an ExamListItem when the item
        // is clicked.
        AddMenuItem(window, menu, shell.Language["Delete"], MaterialDesignThemes.Wpf.PackIconKind.Delete, () => shell.Exams.DeleteManyAsync(selection.Cast<ExamListItem>().ToArray()), destructive: true);
    }
}
