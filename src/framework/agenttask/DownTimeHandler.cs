namespace dradaria.agent.framework.agenttask
{
    /// <summary>
    /// Tells whether the server has put the agent in scheduled downtime.
    /// </summary>
    public class DownTimeHandler
    {
        public const string KEY_SCHEDULED_DOWNTIME_ENABLED = "ScheduledDowntimeEnabled";

        private static readonly DownTimeHandler instance = new DownTimeHandler();

        private DownTimeHandler()
        {
        }

        public static DownTimeHandler Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// True when the config item "ScheduledDowntimeEnabled" is true.
        /// </summary>
        public bool IsDownTimeSet()
        {
            bool downtime;
            return bool.TryParse(ApplianceConfig.Instance.GetItem(KEY_SCHEDULED_DOWNTIME_ENABLED), out downtime) && downtime;
        }
    }
}
