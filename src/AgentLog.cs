/*
 * Wraps a log4net logger and forwards each call to it unchanged. Callers read the Is…Enabled
 * properties first so they can skip building format arguments when that level is off.
 */
using System;

using log4net;

namespace com.branovik.agent.framework.util
{
    public class AgentLog
    {
        private ILog m_log;

        public AgentLog(ILog log)
        {
            m_log = log;
        }

        /// <summary>
        /// This reads the wrapped logger's current setting on every call, so a change to the
        /// log4net configuration takes effect without rebuilding this wrapper.
        /// </summary>
        public bool IsDebugEnabled { get { return m_log.IsDebugEnabled; } }

        public bool IsErrorEnabled { get { return m_log.IsErrorEnabled; } }

        public bool IsFatalEnabled { get { return m_log.IsFatalEnabled; } }

        public void Debug(object message)
        {
            m_log.Debug(message);
        }

        public void DebugFormat(string strFormat, params object[] args)
        {
            m_log.DebugFormat(strFormat, args);
        }

        public void Error(object message)
        {
            m_log.Error(message);
        }

        public void ErrorFormat(string strFormat, params object[] args)
        {
            m_log.ErrorFormat(strFormat, args);
        }

        public void Fatal(object message, Exception exception)
        {
            m_log.Fatal(message, exception);
        }
    }
}
