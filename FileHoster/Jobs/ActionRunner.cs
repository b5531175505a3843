/*
 * Runs named background jobs on System.Timers timers and stops them all together. Each timer fires
 * once, runs its job and is then started again, so runs of one job never overlap and the interval
 * is measured from the end of one run to the next firing. Exceptions from a job are logged and
 * swallowed so that rescheduling still happens. Started timers are kept in a static list, which
 * StopTimedJobs stops, disposes and clears.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using FileHoster.Services;
using FileHoster.Services.Logging;
using log4net;

namespace FileHoster.Jobs
{
    public static class ActionRunner
    {
        private static readonly ILog SLog = LogManager.GetLogger(nameof(ActionRunner));

        /// <summary>
        /// Holds every scheduled timer so that StopTimedJobs can reach them; the list is not
        /// locked.
        /// </summary>
        private static readonly List<NamedTimer> SActiveTimers = new List<NamedTimer>();

        public static void StartTimedJob(string name, double intervalInMilliseconds, Action action)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            // A zero or negative interval disables the job instead of throwing, and nothing is
            // added to the list.
            if (intervalInMilliseconds <= 0)
            {
                SLog.Info(string.Format("Job '{0}': not scheduled (disabled)", name));
                return;
            }

            SLog.Info(string.Format("Job '{0}': scheduling with interval '{1}' ms", name, intervalInMilliseconds));

            // With AutoReset false, the timer fires once per Start, and the Elapsed handler below
            // restarts it after the job has finished.
            var timer = new NamedTimer
            {
                Interval = intervalInMilliseconds,
                Enabled = true,
                AutoReset = false,
                Name = name
            };

            // The handler runs on a thread-pool thread. Because RunJob catches job exceptions,
            // ScheduleJobExecution is reached after both success and failure.
            timer.Elapsed += delegate(object sender, ElapsedEventArgs eventArgs)
            {
                RunJob(name, action);
                var namedTimer = (NamedTimer)sender;
                ScheduleJobExecution(namedTimer);
            };

            ScheduleJobExecution(timer);
            SActiveTimers.Add(timer);
        }

        public static void StopTimedJobs()
        {
            var informationService = ServiceRegistry<IBaseService>.Get<IInformationService>();
            SLog.Info(String.Format(@"{0} v{1} is stopping jobs...", informationService.ApplicationName, informationService.Version));
            try
            {
                // Each timer is stopped and disposed inside its own try, so one failure does not
                // keep the rest from being stopped.
                SActiveTimers.ForEach(timer =>
                {
                    SLog.Debug(String.Format("Job '{0}': cancel scheduling", timer.Name));
                    try
                    {
                        timer.Stop();
                        timer.Dispose();
                    }
                    catch (Exception ex)
                    {
                        SLog.Error(String.Format("Failed to stop/dispose Timer '{0}'", timer.Name), ex);
                    }
                });
                SActiveTimers.Clear();
                SLog.Info(String.Format(@"{0} service stopped successfully.", informationService.ApplicationName));
            }
            catch (Exception ex)
            {
                SLog.Fatal(String.Format(@"{0} service failed to stop.", informationService.ApplicationName), ex);
            }
        }

        /// <summary>
        /// The logged time is the local clock plus the interval, so an interval of 60000 ms logs a
        /// time about one minute from now.
        /// </summary>
        private static void ScheduleJobExecution(NamedTimer timer)
        {
            SLog.Info(String.Format("Job '{0}': next execution at about {1}", timer.Name, DateTime.Now.AddMilliseconds(timer.Interval)));
            timer.Start();
        }

        private static void RunJob(string name, Action action)
        {
            try
            {
                SLog.Info(String.Format(@"Job '{0}': {1}", name, LogUtils.LogStart));
                action();
                SLog.Info(String.Format(@"Job '{0}': {1}", name, LogUtils.LogEnd));
            }
            catch (Exception exception)
            {
                SLog.Error(String.Format(@"Job '{0}': {1}", name, LogUtils.LogError), exception);
            }
        }

        private class NamedTimer : Timer
        {
            public string Name { get; set; }
        }
    }
}
