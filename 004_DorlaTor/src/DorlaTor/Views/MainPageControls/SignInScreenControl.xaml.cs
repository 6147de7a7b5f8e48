/*
 * Code-behind for the sign-in screen that only loads its XAML and holds no logic.
 */
using System.Windows;
using System.Windows.Controls;

using Zenrora.Helpers;
using ClearSettings.DataAccess;

namespace DorlaTor.Views.MainPageControls
{
    public partial class SignInScreenControl : UserControl
    {

        public SignInScreenControl()
        {
            InitializeComponent();
        }

    }
}
