// Stands in for the FluentScheduler package: runs the jobs of a Registry on timers, each at its
// next local time of day and then every n days after it. A job that throws keeps its schedule.
using System;
using System.Collections.Generic;
using System.Threading;

namespace FluentScheduler
{
    public static class JobManager
    {
        // Holds the timers so they are not collected while they wait.
        private static readonly List<Timer> timers = new List<Timer>();

        // A timer waits at most this long; a later run is reached by waiting again.
        private const long maxWait = 24L * 60 * 60 * 1000;

        public static void Initialize(Registry registry)
        {
            foreach (Schedule schedule in registry.Schedules)
            {
                int days = Math.Max(schedule.Interval, 1);
                DateTime next = DateTime.Today.AddHours(schedule.Hour).AddMinutes(schedule.Minute);
                if (next <= DateTime.Now)
                    next = next.AddDays(days);

                Timer timer = null;
                timer = new Timer(_ =>
                {
                    if (DateTime.Now >= next)
                    {
                        try
                        {
                            schedule.Job();
                        }
                        catch (Exception)
                        {
                        }
                        while (next <= DateTime.Now)
                            next = next.AddDays(days);
                    }
                    timer.Change(Wait(next), Timeout.Infinite);
                }, null, Timeout.Infinite, Timeout.Infinite);

                lock (timers)
                    timers.Add(timer);
                timer.Change(Wait(next), Timeout.Infinite);
            }
        }

        private static long Wait(DateTime next)
        {
            long ms = (long)Math.Ceiling((next.ToUniversalTime() - DateTime.UtcNow).TotalMilliseconds);
            return Math.Max(0, Math.Min(ms, maxWait));
        }
    }
}
