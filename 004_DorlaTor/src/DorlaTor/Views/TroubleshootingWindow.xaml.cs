/*
 * Window that builds a TroubleshootingWindowVm from the InternalDependenciesManager in the service
 * container, starts its Run once the window has loaded, and exposes the view model's Error to
 * callers. Creation and closing are logged with the current window-state description.
 */
using NLog;
using DorlaTor.ViewModel;
using DorlaTor.ViewModel.DependenciesManagers;
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using WindowDiagnostics;

namespace DorlaTor.Views
{
    public partial class TroubleshootingWindow : Window
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public TroubleshootingWindow()
        {
            InitializeComponent();
            // GetRequiredService throws if the manager is not registered, so construction fails at
            // this point.
            this.DataContext = new TroubleshootingWindowVm(WpfApplication.GetServiceProvider().GetRequiredService<InternalDependenciesManager>());
            this.Loaded += this.TroubleshootingWindow_Loaded;
            _logger.Info($"Troubleshooting window created. {WindowStateReader.DescribeWindowState()}");
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _logger.Info($"Troubleshooting window closed. {WindowStateReader.DescribeWindowState()}");
        }

        /// <summary>
        /// Reads straight from the data context, so it reflects whatever the view model recorded
        /// during Run.
        /// </summary>
        public Exception Error => ((TroubleshootingWindowVm)this.DataContext).Error;

        private void TroubleshootingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ((TroubleshootingWindowVm)this.DataContext).Run();
        }
    }
}
