namespace com.branovik.agent.framework
{
    public abstract class NBaseModule
    {
        protected string moduleName;

        public abstract com.branovik.agent.framework.rpc.DTOResponse Execute(com.branovik.agent.framework.rpc.DTORequest taskParameters);
    }
}
