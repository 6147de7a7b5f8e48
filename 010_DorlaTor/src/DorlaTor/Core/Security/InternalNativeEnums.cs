/*
 * Enums whose explicit integer values carry their meaning, so renumbering or reordering members
 * changes what each passed or stored value stands for.
 */
namespace DorlaTor.Core.Security
{
    internal enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    }

    internal enum RevocationCheckFlags
    {
        None = 0,
        WholeChain = 1
    }

    internal enum StateAction
    {
        Ignore = 0,
        Verify = 1,
        Close = 2,
        AutoCache = 3,
        AutoCacheFlush = 4
    }

    internal enum UIContext
    {
        Execute = 0,
        Install = 1
    }

    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no member; UnionChoice does the same.
    /// </summary>
    internal enum UiChoice
    {
        All = 1,
        NoUI = 2,
        NoBad = 3,
        NoGood = 4
    }

    internal enum UnionChoice
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Cert = 5
    }
}
