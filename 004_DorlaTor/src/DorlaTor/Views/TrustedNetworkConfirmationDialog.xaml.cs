/*
 * Dialog that creates and owns its own TrustedNetworkConfirmationDialogVm, disposing it when the
 * window closes, and logs creation and closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NLog;
using DorlaTor.ViewModel;
using WindowDiagnostics;

namespace DorlaTor.Views
{
    public partial class TrustedNetworkConfirmationDialog : Window
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly TrustedNetworkConfirmationDialogVm _vm;

        public TrustedNetworkConfirmationDialog()
        {
            InitializeComponent();

            _vm = new TrustedNetworkConfirmationDialogVm();
            DataContext = _vm;

            // base.OnClosed raises Closed, so the view model is disposed before the closing
            // message is logged.
            Closed += (s, e) => _vm.Dispose();

            _logger.Info($"Trusted-network confirmation dialog created. {WindowStateReader.DescribeWindowState()}");
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _logger.Info($"Trusted-network confirmation dialog closed. {WindowStateReader.DescribeWindowState()}");
        }
    }
}
