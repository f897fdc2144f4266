/*
 * Binds a display-scale settings view model, built from the language service and user id, as this
 * window's DataContext, and disposes it when the window closes, whether by the button, Escape or
 * any other route.
 */
using PribeVo.App.ViewModels;
using PribeVo.Core.Services;
using System.Windows;
using System.Windows.Input;

namespace PribeVo.App.Views;

public partial class FormDisplayScaleSettingsWindow : Window
{
    private readonly FormDisplayScaleSettingsViewModel _viewModel;

    public FormDisplayScaleSettingsWindow(ILanguageService language, int userId)
    {
        InitializeComponent();
        _viewModel = new FormDisplayScaleSettingsViewModel(language, userId);
        DataContext = _viewModel;
        Closed += Window_Closed;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
        => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        Close();
        e.Handled = true;
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Detaching first makes the handler run only once, and the view model is disposed only
        // after the window is closed.
        Closed -= Window_Closed;
        _viewModel.Dispose();
    }
}
