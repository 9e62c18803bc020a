/*
 * Seven desktop-object poses; an unset value defaults to None, value zero.
 */
namespace MiriTro
{
    /// <summary>A desktop-object action or layout.</summary>
    internal enum TopologyPose
    {
        None,
        Walk,
        Perch,
        Sit,
        Peek,
        Corner,
        MaximizedPeek
    }
}
