/*
 * Declares a callback taking a start, an end and an interval.
 */
using AppWithScheduler.Code.Cron;

namespace AppWithScheduler.Code
{
    public delegate void CrontabFieldAccumulator(int start, int end, int interval);
}
