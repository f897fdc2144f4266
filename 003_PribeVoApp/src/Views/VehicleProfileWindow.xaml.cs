/*
 * Code-behind for the vehicle profile window: it binds the given view model, sets flow direction
 * from the language's right-to-left flag, and starts the view model's load once the window has
 * loaded.
 */
using PribeVo.App.ViewModels;

namespace PribeVo.App.Views;

public partial class VehicleProfileWindow
{
    private readonly VehicleProfileViewModel _viewModel;
    public VehicleProfileWindow(VehicleProfileViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        FlowDirection = viewModel.Language.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        Loaded += VehicleProfileWindow_Loaded;
    }

    private async void VehicleProfileWindow_Loaded(object sender, System.Windows.RoutedEventArgs e) => await _viewModel.LoadAsync();
    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
