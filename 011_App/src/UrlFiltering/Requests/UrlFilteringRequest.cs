/*
 * Subclass that adds no members, so it serializes with the same properties as its base.
 */
namespace UrlFiltering.Requests
{
    public class UrlFilteringRequest : oaNsvE418CSO5DtdRC6.Hni4fv4ao8kbId8bRmw
    {
    }
}
