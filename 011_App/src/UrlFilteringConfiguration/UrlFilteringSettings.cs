/*
 * Adds no members; it reuses the three URL properties and JSON keys of EndpointUrls.
 */
using EndpointConfiguration;
using Newtonsoft.Json;

namespace UrlFilteringConfiguration;

public class UrlFilteringSettings : EndpointUrls
{
}
