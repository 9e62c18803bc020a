/*
 * Four rhythm presets; unset templates default to Standard, value zero.
 */
namespace MiriTro
{
    /// <summary>Named rhythm defaults.</summary>
    internal enum RhythmTemplate
    {
        Standard,
        EarlyBird,
        NightOwl,
        Custom
    }
}
