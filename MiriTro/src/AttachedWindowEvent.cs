/*
 * Two attached-window notice kinds; Move is the zero default value.
 */
namespace MiriTro
{
    /// <summary>Events carried by internal attached-window notifications.</summary>
    internal enum AttachedWindowEvent
    {
        Move,
        Gone
    }
}
