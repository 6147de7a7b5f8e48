/*
 * Declares one boolean group-membership check for a given SecurityIdentifier.
 */
using System.Security.Principal;

namespace SidAccess
{
    public interface ISidChecker
    {
        bool IsMemberOfGroup(SecurityIdentifier sid);
    }
}
