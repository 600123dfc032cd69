// Stands in for the FluentScheduler package: a set of jobs, each with the days and the local time
// it runs at, handed to JobManager.Initialize.
using System;
using System.Collections.Generic;

namespace FluentScheduler
{
    public class Registry
    {
        internal List<Schedule> Schedules = new List<Schedule>();

        public Schedule Schedule(Action job)
        {
            Schedule schedule = new Schedule(job);
            Schedules.Add(schedule);
            return schedule;
        }
    }

    /// <summary>
    /// A job and when it runs: ToRunEvery(n).Days().At(h, m) runs it every n days at h:m local time.
    /// </summary>
    public class Schedule
    {
        internal Action Job;
        internal int Interval = 1;
        internal int Hour;
        internal int Minute;

        internal Schedule(Action job)
        {
            Job = job;
        }

        public Schedule ToRunEvery(int interval)
        {
            Interval = interval;
            return this;
        }

        public Schedule Days()
        {
            return this;
        }

        public Schedule At(int hours, int minutes)
        {
            Hour = hours;
            Minute = minutes;
            return this;
        }
    }
}
