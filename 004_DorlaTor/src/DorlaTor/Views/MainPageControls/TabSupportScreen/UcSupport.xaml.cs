using System.Windows;
using System.Windows.Controls;
using Zenrora.Helpers;

namespace DorlaTor.Views.MainPageControls.TabSupportScreen;

/// <summary>
/// Interaction logic for UcSupport.xaml
/// </summary>
public partial class UcSupport : UserControl
{
    /// <summary>
    /// No logic here; everything shown comes from the XAML and its bindings.
    /// </summary>
    public UcSupport()
    {
        InitializeComponent();
    }
}
