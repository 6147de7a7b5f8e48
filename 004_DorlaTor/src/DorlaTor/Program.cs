using System;

namespace DorlaTor
{
    /// <summary>
    /// The entry point WPF would generate from an application definition: the application object
    /// loads its resources (App.xaml) and runs through RunWithEmbeddedAssemblies, whose result is
    /// the process exit code.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            var application = new WpfApplication();
            application.InitializeComponent();
            return application.RunWithEmbeddedAssemblies();
        }
    }
}
