/*
 * Five on-screen scene kinds; an unset value defaults to None.
 */
namespace MiriTro
{
    /// <summary>
    /// The kind of scene currently on screen.
    /// </summary>
    internal enum SceneKind
    {
        None,
        Focus,
        Meeting,
        Fullscreen,
        Game
    }
}
