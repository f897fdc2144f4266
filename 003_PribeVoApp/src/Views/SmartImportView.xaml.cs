/*
 * Accepts files dragged onto a drop surface. During drag-over it shows a copy cursor only when the
 * drag holds an existing file with a CSV, TSV or Excel extension. On drop it passes the first such
 * path to the DataContext's HandleDroppedFileAsync.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace PribeVo.App.Views;

public partial class SmartImportView : UserControl
{
    private static readonly string[] SupportedExtensions = { ".csv", ".tsv", ".xlsx", ".xls" };

    public SmartImportView()
    {
        InitializeComponent();
    }

    private void DropSurface_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = TryGetSupportedFile(e.Data, out _) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void DropSurface_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (DataContext is null || !TryGetSupportedFile(e.Data, out var filePath))
        {
            return;
        }

        // The call is late-bound through dynamic, so it works with any DataContext type that has
        // this method; otherwise the binder throws at run time.
        await ((dynamic)DataContext).HandleDroppedFileAsync(filePath);
    }

    private static bool TryGetSupportedFile(IDataObject data, out string filePath)
    {
        filePath = string.Empty;
        if (!data.GetDataPresent(DataFormats.FileDrop) || data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return false;
        }

        // With several dropped paths, the first one that exists and has a listed extension wins;
        // the extension match ignores case, so "Data.XLSX" is accepted.
        var candidate = paths.FirstOrDefault(path => File.Exists(path) &&
            SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        filePath = candidate;
        return true;
    }
}
