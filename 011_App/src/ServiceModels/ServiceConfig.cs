/*
 * Adds no members; it exposes FireflySettings from StartRequestModels under another name.
 */
using StartRequestModels;

namespace ServiceModels;

public class ServiceConfig : FireflySettings
{
}
