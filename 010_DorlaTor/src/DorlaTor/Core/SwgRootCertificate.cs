using System;

namespace DorlaTor.Core;

public static class SwgRootCertificate
{
    public const string LEGACY_SUBJECT = "Check Point Harmony SASE";
    public const string REBRANDED_SUBJECT = "Check Point SASE";

    public static string ActiveSubject => GetSubject(DorlaTorProcess.BuiltProductName);

    public static string GetSubject(string builtProductName)
    {
        // Only a build named "Zenrora" (in any letter case) keeps the legacy subject. Every other
        // name, including null, gets the rebranded one.
        if (!string.Equals(builtProductName, "Zenrora", StringComparison.OrdinalIgnoreCase))
        {
            return REBRANDED_SUBJECT;
        }

        return LEGACY_SUBJECT;
    }
}
