using Newtonsoft.Json;
using DorlaTor.Core.SwgAlwaysOn;

namespace App.Config.Extras
{
    /// <summary>
    /// SwgAlwaysOn configuration object.
    /// </summary>
    public class GenericConfig : GenericConfigBase
    {
    }
}
