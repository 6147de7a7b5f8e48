/*
 * Adds no members; it exposes TunnelingSettings from TunnelingModels under another name.
 */
using TunnelingModels;

namespace ServiceOptionModels;

public class ServiceSettings2 : TunnelingSettings
{
}
