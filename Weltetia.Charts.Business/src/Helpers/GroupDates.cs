/*
 * Holds one date split into parts for grouping: year, quarter and month as text, and day, hour and
 * minute as integers. The class has no logic; callers set and read the public fields directly.
 */
namespace Weltetia.Charts.Business.Helpers
{
    internal class GroupDates
    {
        /// <summary>
        /// Year string
        /// </summary>
        public string Year;

        /// <summary>
        /// Quarter string
        /// </summary>
        public string Quarter;

        /// <summary>
        /// Month string
        /// </summary>
        public string Month;

        /// <summary>
        /// day value
        /// </summary>
        public int Day;

        /// <summary>
        /// Hour value
        /// </summary>
        public int Hour;

        /// <summary>
        /// Minute value
        /// </summary>
        public int Minute;
    }
}
