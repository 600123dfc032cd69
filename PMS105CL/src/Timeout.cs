/*
 * One-shot timer helpers that run a callback once after a delay on a System.Timers thread. Do arms
 * the timer, Clear cancels it, and Set and SetAsync wrap a parameterised function; SetAsync also
 * moves it onto the thread pool and logs its exceptions.
 */
using System;
using System.Threading.Tasks;

namespace PMS105CL
{
    public class Timeout
    {
        /// <summary>
        /// Replaced by each Do call and set to null after it fires or is cleared.
        /// </summary>
        System.Timers.Timer tmr = new System.Timers.Timer();
        public static Timeout Factory
        {
            get
            {
                return new Timeout();
            }
        }

        Func<int> callback;
        /// <summary>
        /// Stops and releases the timer; if this sets tmr to null before the elapsed handler checks
        /// it, the callback is skipped.
        /// </summary>
        public void Clear()
        {
            tmr?.Stop();
            tmr?.Close();
            tmr = null;
        }

        /// <summary>
        /// AutoReset false makes the timer fire once; the handler then disposes it, so each Timeout
        /// instance serves one delay.
        /// </summary>
        public Timeout Do(int msec, Func<int> func)
        {
            callback = func;
            tmr = new System.Timers.Timer(msec);
            tmr.AutoReset = false;
            tmr.Elapsed += (object source, System.Timers.ElapsedEventArgs arg) =>
            {
                tmr?.Stop();
                if (tmr != null)
                {
                    callback();
                }
                tmr?.Dispose();
                tmr = null;
            };
            tmr.Start();
            return this;
        }

        /// <summary>
        /// The function runs on the timer thread, and its exceptions are not caught here.
        /// </summary>
        public static Timeout Set(int msec, Func<object, int> func, object param)
        {
            return Factory.Do(msec, () =>
            {
                func(param);
                return 0;
            });
        }
        /// <summary>
        /// Hands the function to Task.Run so the timer thread returns at once; failures go to
        /// SimpleLog.
        /// </summary>
        public static Timeout SetAsync(int msec, Func<object, int> func, object param)
        {
            return Factory.Do(msec, () =>
            {
                Task.Run(() =>
                {
                    try { func(param); }
                    catch (Exception ex) { SimpleLog.Log(ex); }
                });
                return 0;
            });
        }
    }
}
