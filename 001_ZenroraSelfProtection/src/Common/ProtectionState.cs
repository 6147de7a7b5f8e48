/*
 * Lifecycle states of the self-protection service, exposed through ISelfProtectionService.State.
 */
namespace Zenrora.SelfProtection.Common
{
    public enum ProtectionState
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3,
    }
}
