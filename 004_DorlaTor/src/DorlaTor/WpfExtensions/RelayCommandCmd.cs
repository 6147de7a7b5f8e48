using System;

namespace DorlaTor.WpfExtensions
{
    /// <summary>
    /// A command with a parameter whose CanExecute WPF asks again whenever it re-queries commands
    /// (MVVM Light's WPF RelayCommand).
    /// </summary>
    public class RelayCommandCmd<T> : GalaSoft.MvvmLight.CommandWpf.RelayCommand<T>
    {
        public RelayCommandCmd(Action<T> execute, Func<T, bool> canExecute)
            : base(execute, canExecute)
        {
        }
    }
}
