using SWGCallBack = DorlaTor.Core.SwgAlwaysOn.SdpWindowsServiceWrapper.SWGCallBack;

namespace DorlaTor.Core.SwgAlwaysOn
{
    /// <summary>
    /// The commands of the SWG native module: each takes its JSON parameters and the status
    /// callback the module calls when the command completes.
    /// </summary>
    public interface ISwgModuleApi
    {
        void Connect(string paramsJson, SWGCallBack statusCallback);

        void Disconnect(string paramsJson, SWGCallBack statusCallback);

        void Start(string paramsJson, SWGCallBack statusCallback);

        void Stop(string paramsJson, SWGCallBack statusCallback);

        void Pause(string paramsJson, SWGCallBack statusCallback);
    }
}
