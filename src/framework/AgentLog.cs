/*
 * Wraps a log4net ILog and forwards each level check and log call to it unchanged. The constructor
 * also makes sure log4net has some output: if the repository is still unconfigured, it attaches a
 * console appender once. Later instances find the repository configured and skip this.
 */
using System;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's logger: hands every call on to a log4net logger. When nothing else has
    /// configured log4net, the first AgentLog sends Info and above to the console.
    /// </summary>
    public class AgentLog
    {
        /// <summary>
        /// Static, so that two AgentLogs built at once on different threads cannot both attach a
        /// console appender.
        /// </summary>
        private static readonly object configureLock = new object();
        private readonly ILog log;

        public AgentLog(ILog log)
        {
            lock (configureLock)
            {
                if (!LogManager.GetRepository().Configured)
                {
                    ConsoleAppender appender = new ConsoleAppender();
                    // Prints the time with milliseconds, the thread, the level padded to five
                    // characters and the last dot-separated part of the logger name.
                    appender.Layout = new PatternLayout("%date{HH:mm:ss,fff} [%thread] %-5level %logger{1} - %message%newline");
                    appender.ActivateOptions();
                    // Configure marks the repository configured, which makes later constructors
                    // skip this block. The root level of Info set next drops Debug calls and makes
                    // IsDebugEnabled false.
                    BasicConfigurator.Configure(appender);
                    ((Hierarchy)LogManager.GetRepository()).Root.Level = Level.Info;
                }
            }
            this.log = log;
        }

        public bool IsDebugEnabled
        {
            get { return log.IsDebugEnabled; }
        }

        public bool IsInfoEnabled
        {
            get { return log.IsInfoEnabled; }
        }

        public bool IsWarnEnabled
        {
            get { return log.IsWarnEnabled; }
        }

        public bool IsErrorEnabled
        {
            get { return log.IsErrorEnabled; }
        }

        public void Debug(object message)
        {
            log.Debug(message);
        }

        public void Info(object message)
        {
            log.Info(message);
        }

        public void Warn(object message)
        {
            log.Warn(message);
        }

        public void Warn(object message, Exception exception)
        {
            log.Warn(message, exception);
        }

        public void Error(object message)
        {
            log.Error(message);
        }

        public void Error(object message, Exception exception)
        {
            log.Error(message, exception);
        }

        public void DebugFormat(string format, params object[] args)
        {
            log.DebugFormat(format, args);
        }

        public void InfoFormat(string format, params object[] args)
        {
            log.InfoFormat(format, args);
        }

        public void WarnFormat(string format, params object[] args)
        {
            log.WarnFormat(format, args);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            log.ErrorFormat(format, args);
        }
    }
}
