/*
 * Loads its XAML markup once from the component resource, and the flag stops a repeated
 * InitializeComponent call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DorlaTor.Views.LoginPageControls
{
    public class LoadingSquaresControl : UserControl
    {
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            Uri resourceLocator = new Uri("/Zenrora;component/views/loginpagecontrols/loadingsquarescontrol.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        public LoadingSquaresControl()
        {
            this.InitializeComponent();
        }
    }
}
