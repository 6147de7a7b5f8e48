/*
 * Declares shared enumerations for policy actions, products, product families, protection types
 * and severities. Each number is the serialized value, each OriginalName string is the text form,
 * and 0 is the unset default ending in Unspecified. Nothing here links a CommonProduct to a
 * CommonProductFamily, so any such pairing is not enforced by these types.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Com.EVBEZO.Yarkon.Common {
  /// <summary>
  /// Both the OriginalName strings and the C# member names carry the ACTION_ prefix, so ActionBlock
  /// maps to ACTION_BLOCK, and code matching on the text form must use the full prefixed string.
  /// </summary>
  public enum CommonAction {
    [global::Google.Protobuf.Reflection.OriginalName("ACTION_UNSPECIFIED")] ActionUnspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalName("ACTION_BLOCK")] ActionBlock = 1,
    [global::Google.Protobuf.Reflection.OriginalName("ACTION_ACCEPT")] ActionAccept = 2,
    [global::Google.Protobuf.Reflection.OriginalName("ACTION_DETECT")] ActionDetect = 3,
    [global::Google.Protobuf.Reflection.OriginalName("ACTION_SKIP")] ActionSkip = 4,
    [global::Google.Protobuf.Reflection.OriginalName("ACTION_EXTRACT")] ActionExtract = 5,
  }

  /// <summary>
  /// Numbers 1 to 17 are contiguous with no catch-all member, so a value such as 18 has no name and
  /// Enum.IsDefined returns false for it.
  /// </summary>
  public enum CommonProduct {
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_UNSPECIFIED")] ProductUnspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_URL_FILTERING")] ProductUrlFiltering = 1,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_APPLICATION_CONTROL")] ProductApplicationControl = 2,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_MATCHER_ANY")] ProductMatcherAny = 3,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_HTTPS_INSPECTION")] ProductHttpsInspection = 4,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_TENANT_RESTRICTION")] ProductTenantRestriction = 5,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_HOST_FIREWALL_POLICY")] ProductHostFirewallPolicy = 6,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_ZERO_PHISHING")] ProductZeroPhishing = 7,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_ANTI_BOT")] ProductAntiBot = 8,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_THREAT_EXTRACTION")] ProductThreatExtraction = 9,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_THREAT_EMULATION")] ProductThreatEmulation = 10,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_ANTI_VIRUS")] ProductAntiVirus = 11,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_ANTI_VIRUS_CLOUD")] ProductAntiVirusCloud = 12,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_IPS")] ProductIps = 13,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_MALWARE_PROTECTION")] ProductMalwareProtection = 14,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_THREAT_PREVENTION")] ProductThreatPrevention = 15,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_DLP")] ProductDlp = 16,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_ANTI_TAMPERING")] ProductAntiTampering = 17,
  }

  /// <summary>
  /// Four families are numbered 1 to 4; any product that falls outside them has no member to
  /// express that.
  /// </summary>
  public enum CommonProductFamily {
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_FAMILY_UNSPECIFIED")] ProductFamilyUnspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_FAMILY_THREAT_PREVENTION")] ProductFamilyThreatPrevention = 1,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_FAMILY_NETWORK")] ProductFamilyNetwork = 2,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_FAMILY_ACCESS")] ProductFamilyAccess = 3,
    [global::Google.Protobuf.Reflection.OriginalName("PRODUCT_FAMILY_ANTI_TAMPERING")] ProductFamilyAntiTampering = 4,
  }

  /// <summary>
  /// With Behavioral as the only defined value, a set field is 1, and 0 means no protection type
  /// was given.
  /// </summary>
  public enum CommonProtectionType {
    [global::Google.Protobuf.Reflection.OriginalName("PROTECTION_TYPE_UNSPECIFIED")] ProtectionTypeUnspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalName("PROTECTION_TYPE_BEHAVIORAL")] ProtectionTypeBehavioral = 1,
  }

  /// <summary>
  /// Severities rise with their numbers, so plain integer comparison orders them. For example,
  /// SeverityHigh (4) &gt; SeverityMedium (3), and an unset SeverityUnspecified (0) sorts below
  /// SeverityInformational (1).
  /// </summary>
  public enum CommonSeverity {
    [global::Google.Protobuf.Reflection.OriginalName("SEVERITY_UNSPECIFIED")] SeverityUnspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalName("SEVERITY_INFORMATIONAL")] SeverityInformational = 1,
    [global::Google.Protobuf.Reflection.OriginalName("SEVERITY_LOW")] SeverityLow = 2,
    [global::Google.Protobuf.Reflection.OriginalName("SEVERITY_MEDIUM")] SeverityMedium = 3,
    [global::Google.Protobuf.Reflection.OriginalName("SEVERITY_HIGH")] SeverityHigh = 4,
    [global::Google.Protobuf.Reflection.OriginalName("SEVERITY_CRITICAL")] SeverityCritical = 5,
  }

}
#endregion
