/*
 * Lists user roles with their protobuf names via OriginalName; Unspecified is zero, the value an
 * unset field takes.
 */
using Grpc.Core;
using Google.Protobuf.Reflection;

namespace Com.EVBEZO.Yarkon.Agent.Common
{
    public enum UserType
    {
        [OriginalName("UNSPECIFIED_USER_TYPE")]
        Unspecified = 0,

        [OriginalName("ADMIN")]
        Admin = 1,

        [OriginalName("MANAGER")]
        Manager = 2,

        [OriginalName("MEMBER")]
        Member = 3
    }
}
