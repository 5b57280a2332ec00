/*
 * Holds one discovered interface or one error entry for a job.
 */
namespace com.branovik.agent.framework.serverproxy
{
    public class T_InterfaceData
    {
        public int InterfaceJobID;
        public string ifDescr;
        public string ifIndex;
        public int ifType;
        public string JobState;
        /// <summary>
        /// This is null for a found interface and holds the error text otherwise.
        /// </summary>
        public string ErrorMessage;
    }
}
