/*
 * Five time-of-day bands numbered zero to four; Dawn is the default.
 */
namespace MiriTro
{
    /// <summary>
    /// The time-of-day bands of the companion's biological clock.
    /// </summary>
    internal enum DayPeriod
    {
        Dawn,

        Day,

        Noon,

        Evening,

        Night
    }
}
