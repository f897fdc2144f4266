/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace PribeVo.App.Views;

public partial class CandidateActionCenterView : UserControl
{
    public CandidateActionCenterView()
    {
        InitializeComponent();
    }
}
