/*
 * Eleven resource cue kinds; None is zero, so an unset cue reads as None.
 */
namespace MiriTro
{
    /// <summary>Typed cues used for coalescing and priority decisions.</summary>
    internal enum ResourceCue
    {
        None,
        Cpu,
        Memory,
        Battery,
        Network,
        Download,
        Build,
        Render,
        Finished,
        VolumeUp,
        VolumeDown
    }
}
