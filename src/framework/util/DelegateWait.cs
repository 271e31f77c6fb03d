using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// A wait that another thread can end early with Completed.
    /// </summary>
    public class DelegateWait
    {
        private readonly ManualResetEvent completed = new ManualResetEvent(false);

        public void Reset()
        {
            completed.Reset();
        }

        /// <summary>
        /// Waits until Completed is called or the time runs out; true when completed.
        /// </summary>
        public bool Wait(int milliseconds)
        {
            return completed.WaitOne(milliseconds);
        }

        public void Completed()
        {
            completed.Set();
        }
    }
}
