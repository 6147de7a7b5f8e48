/*
 * Environment kinds, with Unknown at -1 and Production at zero.
 */
namespace EnvironmentModels
{
    public enum EnvironmentKind
    {
        Unknown = -1,
        Production = 0,
        Staging = 1,
        Integration = 2,
    }
}
