/*
 * Four scene display effects; an unset value defaults to Hide.
 */
namespace MiriTro
{
    /// <summary>How a scene affects the display of the pet.</summary>
    internal enum SceneDisplay
    {
        Hide,
        Dim,
        Edge,
        Quiet
    }
}
