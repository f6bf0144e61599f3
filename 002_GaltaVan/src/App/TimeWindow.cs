/*
 * Holds three tick counts (a base, a start and an end), set once by the constructor and afterwards
 * only read.
 */
namespace App
{
    class TimeWindow
    {
        long startTicks;
        long endTicks;
        long baseTicks;

        /// <summary>
        /// The base comes first here, ahead of start and end.
        /// </summary>
        internal TimeWindow(long baseTicks, long startTicks, long endTicks)
        {
            this.baseTicks = baseTicks;
            this.startTicks = startTicks;
            this.endTicks = endTicks;
        }

        internal long StartTicks { get { return startTicks; } }
        internal long EndTicks { get { return endTicks; } }
        internal long BaseTicks { get { return baseTicks; } }
    }
}
