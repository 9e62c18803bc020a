/*
 * Contract for a source that takes one resource sample on demand.
 */
namespace MiriTro
{
    internal interface IResourceProbe
    {
        ResourceSample Sample(ResourceOptions options, bool reduced);
    }
}
