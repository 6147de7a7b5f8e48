/*
 * Anything implementing this reports its group name as a string.
 */
namespace MetadataLabels;

public interface ILabeled
{
    string GetGroupName();
}
