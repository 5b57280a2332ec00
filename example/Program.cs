// Does the host agent's part: fires one interface-discovery task at the module.
// Usage: <device URI> <SNMP community> <SNMP port> <SNMP version>
using System.Collections;

using com.branovik.agent.framework;
using com.branovik.agent.framework.rpc;
using com.branovik.agent.module.intface;

Hashtable paras = new Hashtable();
paras[Keys.INTERFACE_JOB_ID]     = 1;
paras[Keys.Customer_ID]          = 1;
paras[Keys.APPLIANCE_ID]         = 1;
paras[Keys.INTERFACE_DEVICE_ID]  = 1;
paras[Keys.INTERFACE_DEVICE_URI] = args[0];
paras[Keys.SNMP_COMMUNITY]       = args[1];
paras[Keys.SNMP_PORT]            = args[2];
paras[Keys.SNMP_VERSION]         = args[3];
paras[Keys.INTERFACE_JOB_STATE]  = "Scheduled";
paras[Keys.INTERFACE_JOB_EXPIRY] = "2099-12-31";
paras[Keys.INTERFACE_UNPID]      = 0;

new NAInterfaceDiscovery().Execute(new DTORequest(1, paras));
