/*
 * One day in minutes: 24 times 60, that is 1440.
 */
namespace M2FHM
{
    public static class DateTimeConstants
    {
        public const int MinutesInDay = 24 * 60;
    }
}
