/*
 * Holds the result of one task: a payload, the task ID, a success flag and a message.
 */
namespace com.branovik.agent.framework.rpc
{
    public class DTOResponse
    {
        /// <summary>
        /// Leaves every property at its default (null, 0, false, null), because only the other
        /// constructor sets them.
        /// </summary>
        public DTOResponse()
        {
        }

        public DTOResponse(object oData, int iTaskID, bool bSuccess, string strMessage)
        {
            Data = oData;
            TaskID = iTaskID;
            Success = bSuccess;
            Message = strMessage;
        }

        public object Data { get; private set; }

        public int TaskID { get; private set; }

        public bool Success { get; private set; }

        public string Message { get; private set; }
    }
}
