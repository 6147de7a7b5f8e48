/*
 * Adds nothing to GeneralProfileSection; it only gives that shape another type name.
 */
using GeneralProfileConfiguration;

namespace GeneralProfileModels;

public class GeneralProfileConfig : GeneralProfileSection
{
}
