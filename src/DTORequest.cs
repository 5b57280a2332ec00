/*
 * Carries one task to a module: its numeric ID and a parameter table keyed by the strings in Keys.
 */
using System.Collections;

namespace com.branovik.agent.framework.rpc
{
    public class DTORequest
    {
        private Hashtable m_htTaskParameter;

        public DTORequest(int iTaskID, Hashtable htTaskParameter)
        {
            TaskID = iTaskID;
            // The table reference is kept as given, so later changes the caller makes to it are
            // seen here.
            m_htTaskParameter = htTaskParameter;
        }

        public int TaskID { get; private set; }

        public Hashtable getTaskParameter()
        {
            return m_htTaskParameter;
        }
    }
}
