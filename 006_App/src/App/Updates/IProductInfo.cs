using System.Collections.Generic;
using DorlaTor.Core.Updater;

namespace App.Updates
{
    /// <summary>
    /// Supplies the updater's parameters, product tags and full product name.
    /// </summary>
    public interface IProductInfo
    {
        public UpdaterParams GetUpdaterParams();
        public IReadOnlySet<string> GetProtectedNames();
        public string ProductFullName { get; }
    }
}
