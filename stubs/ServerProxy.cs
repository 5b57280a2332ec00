// Stand-in for the agent's link to the device management server, a server that commands agents
// and can't be had here: it prints each entry of a submitted response and keeps the responses.
using System;
using System.Collections.Generic;

using com.branovik.agent.framework.rpc;

namespace com.branovik.agent.framework.serverproxy
{
    public class ServerProxy
    {
        public static readonly ServerProxy Instance = new ServerProxy();

        public List<DTOResponse> Received = new List<DTOResponse>();

        public void SubmitResult(DTOResponse response)
        {
            Received.Add(response);
            foreach (T_InterfaceData entry in (T_InterfaceData[])response.Data)
            {
                Console.WriteLine(entry.ErrorMessage == null
                    ? String.Format("job {0}: index {1}, descr {2}, type {3}", entry.InterfaceJobID, entry.ifIndex, entry.ifDescr, entry.ifType)
                    : String.Format("job {0}: {1}", entry.InterfaceJobID, entry.ErrorMessage));
            }
        }
    }
}
