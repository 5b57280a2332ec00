/*
 * Tells whether a host string names this machine.
 */
using System;
using System.Net;

namespace com.branovik.agent.framework.util
{
    public static class Utility
    {
        public static bool IsLocalHost(string strHost)
        {
            IPAddress address;
            string strName = strHost.Trim();
            return strName.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || strName.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(strName, out address) && IPAddress.IsLoopback(address));
        }
    }
}
