/*
 * Looks up localized message strings by key from the resources tied to this type.
 */
using System.Resources;

namespace com.branovik.agent.framework.util
{
    public static class NLocalMsg
    {
        private static readonly ResourceManager s_resources = new ResourceManager(typeof(NLocalMsg));

        public static string Get_Exception_String(string strKey)
        {
            return s_resources.GetString(strKey);
        }
    }
}
