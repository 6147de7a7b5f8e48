/*
 * Enumerates six device-flow stages; no values are assigned, so Start is zero and Error is five.
 */
namespace DeviceFlowStates
{
    public enum DeviceFlowStage
    {
        Start,
        Stop,
        ClientIdReceived,
        DeviceCodeReceived,
        PollingSucceeded,
        Error
    }
}
