/*
 * Wraps a System.Threading.Timer that starts stopped. Once Enabled is set, it calls every Elapsed
 * handler on a pool thread each interval, logging any exception the handlers raise rather than
 * letting it escape.
 */
using System;
using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// A named timer that raises Elapsed every interval while Enabled.
    /// </summary>
    public class TimerReplacement
    {
        public delegate void ElapsedEventHandler();

        public event ElapsedEventHandler Elapsed;

        private readonly string name;
        private readonly AgentLog logger;
        private readonly int intervalMs;
        private readonly Timer timer;
        private bool enabled;

        public TimerReplacement(string name, AgentLog logger, int intervalMs)
        {
            this.name = name;
            this.logger = logger;
            this.intervalMs = intervalMs;
            // An infinite due time and period create the timer without starting it.
            this.timer = new Timer(OnTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
                // Setting true restarts the count, so the first tick comes one full interval
                // later. Ticks run on pool threads, so a handler slower than the interval can run
                // alongside the next tick.
                timer.Change(value ? intervalMs : Timeout.Infinite, value ? intervalMs : Timeout.Infinite);
            }
        }

        private void OnTick(object state)
        {
            try
            {
                // Copied to a local so that a handler removed on another thread between the null
                // check and the call cannot make it null.
                ElapsedEventHandler handler = Elapsed;
                if (handler != null)
                {
                    handler();
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error(string.Format("Exception caught in timer {0}:", name), ex);
                }
            }
        }
    }
}
