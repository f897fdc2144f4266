using System.Windows;
using PribeVo.App.Views;

namespace PribeVo.App.Services;

/// <summary>
/// The App's replacement for MessageBox.Show: the same arguments and result, shown in the branded
/// PribeVoMessageBoxWindow. Closing the box without a button returns the window's preset result
/// (No, Cancel or OK).
/// </summary>
public static class PribeVoMessageBox
{
    public static MessageBoxResult Show(
        string message,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage image)
        => Show(null, message, caption, buttons, image);

    /// <summary>
    /// Without an owner, the active window of the application is used, else its main window, so
    /// the box stays above the form that asked.
    /// </summary>
    public static MessageBoxResult Show(
        Window? owner,
        string message,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage image)
    {
        owner ??= Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
            ?? Application.Current?.MainWindow;

        var dialog = new PribeVoMessageBoxWindow(message, caption, buttons, image);
        // A window that is not shown yet cannot own a dialog.
        if (owner is { IsLoaded: true })
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.ShowDialog();
        return dialog.Result;
    }
}
