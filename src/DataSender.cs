/*
 * Sends task results to the server through a single shared queue.
 */
using System.Collections.Generic;

using log4net;
using com.branovik.agent.framework.rpc;
using com.branovik.agent.framework.util;

namespace com.branovik.agent.framework.serverproxy
{
    public class DataSender
    {
        private static readonly DataSender s_instance = new DataSender();
        private Queue<DTOResponse> m_qResponses = new Queue<DTOResponse>();

        public static DataSender getInstance()
        {
            return s_instance;
        }

        /// <summary>
        /// Queues the response and then submits everything waiting, in arrival order, all under the
        /// queue lock so callers are serialised.
        /// </summary>
        public void EnqueueForSubmit(DTOResponse response, int iTaskID)
        {
            lock (m_qResponses)
            {
                m_qResponses.Enqueue(response);
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Queued the result of task {0}, {1} waiting", iTaskID, m_qResponses.Count);
                }

                while (m_qResponses.Count > 0)
                {
                    // Peek comes before Dequeue, so if SubmitResult throws, the response stays
                    // queued and is retried on the next call.
                    ServerProxy.Instance.SubmitResult(m_qResponses.Peek());
                    m_qResponses.Dequeue();
                }
            }
        }

        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(DataSender)));
    }
}
