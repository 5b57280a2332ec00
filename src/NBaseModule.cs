/*
 * Base class for agent modules: each one runs a task request and returns a response.
 */
using com.branovik.agent.framework.rpc;

namespace com.branovik.agent.framework
{
    public abstract class NBaseModule
    {
        protected string moduleName;

        public abstract DTOResponse Execute(DTORequest taskParameters);
    }
}
