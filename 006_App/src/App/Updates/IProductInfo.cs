using System.Collections.Generic;
using DorlaTor.Core.Updater;

namespace App.Updates
{
    /// <summary>
    /// Supplies the updater's parameters, the file names an uninstall keeps and the full product name.
    /// </summary>
    public interface IProductInfo
    {
        public UpdaterParams GetUpdaterParams();
        public IReadOnlySet<string> GetProtectedNames();
        public string ProductFullName { get; }
    }
}
