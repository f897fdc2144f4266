using PribeVo.Core.Services;

namespace PribeVo.App.Views;

public partial class WorkspacePagerControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Lets a hosting view bind a language service into this pager control through the AppLanguage
    /// property.
    /// </summary>
    public static readonly System.Windows.DependencyProperty AppLanguageProperty =
        System.Windows.DependencyProperty.Register(nameof(AppLanguage), typeof(ILanguageService), typeof(WorkspacePagerControl));

    public WorkspacePagerControl()
    {
        InitializeComponent();
    }

    public ILanguageService AppLanguage
    {
        get => (ILanguageService)GetValue(AppLanguageProperty);
        set => SetValue(AppLanguageProperty, value);
    }
}
