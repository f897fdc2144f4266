/*
 * Sets each paged list's page size from its rendered height, floored height over 39 with a minimum
 * of one; the students list is handled first and skipped until it has height.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PribeVo.App.ViewModels;

namespace PribeVo.App;

public partial class MainWindow : Window
{
    private void ResizeTableColumns(ListView listView)
    {
        // Cette méthode ne gère que la taille des pages paginées en fonction
        // de la hauteur réellement disponible.
        if (ReferenceEquals(listView, StudentsListView))
        {
            // A 400-unit height gives floor(400 / 39) = 10 rows per page.
            if (listView.DataContext is StudentsViewModel studentsViewModel && listView.ActualHeight > 0)
                studentsViewModel.SetPageSize(Math.Max(1, (int)Math.Floor(listView.ActualHeight / 39.0)));
            return;
        }

        // Other views are sized even at zero height, which Math.Max turns into one.
        if (listView.DataContext is IWorkspacePagedViewModel viewModel)
            viewModel.SetPageSize(Math.Max(1, (int)Math.Floor(listView.ActualHeight / 39.0)));
    }

    private void ApplyStudentFinancialColumnAccess(ShellViewModel shell)
    {
        StudentsListView?.InvalidateMeasure();
    }
}
